/*
 * Runs card-terminal jobs for the ATM controller: registering with the payment connector, then
 * starting payments, refunds, totals queries and transaction reprints, and recording the results.
 * Each Start method queues an empty TransactionState onto StatEntries, logs the request, clears
 * CardJobDone, runs the request's method on a foreground thread named TPV_Loop, and polls every 50
 * ms until CardJobDone is set or HaltRequested. In this file CardJobDone is set to true only by
 * ProcessTransactionResult and ProcessTotalResult, after they queue a result state. The shared
 * terminal flags Test, TotalReq and PrintTrans tell those handlers which kind of job a reply
 * belongs to, so they must be set before the job thread starts.
 */
using System;
using System.Linq;
using System.Threading;
using static TPVConnector;
using QuateLio;

namespace App.Terminal
{
    internal partial class AtmController : IAtmEvents, ILogSink
    {

        /// <summary>
        /// Returns 0 on success or a negative code: -20 when EMV is disabled in configuration, -2
        /// when the terminal has no EMV, and -3 when called without b_hayFirma after the pin pad is
        /// already registered. With b_hayFirma true, PinPadRegistered is left unchanged and
        /// pollTimer is started instead. The method blocks at the end, because StartDateQuery waits
        /// for the connector's reply or a halt.
        /// </summary>
        private int InitializeTerminal(bool b_hayFirma = false)
        {
            if (!TerminalService.CurrentTerminal.enableEmv) return -20; // error configuration emv
            if (!TerminalService.CurrentTerminal.HasEmv) { return -2; }
            // All three guards run before any state changes, so a rejected call leaves
            // PinPadRegistered and pollTimer as they were.
            if (!b_hayFirma && PinPadRegistered) return -3;

            if (!b_hayFirma)
            {
                PinPadRegistered = true;
            }
            else
            {
                pollTimer.Start();
            }

            // Logging of the connection steps is suppressed while PinPadFailed is set, so repeated
            // reconnect attempts do not flood the log.
            if (!PinPadFailed)
            {
                TerminalService.WriteLog(10, "Comando:Connect");
            }

            deviceId = PaymentHelpers.ReadRegistryEntry32("serial");
            // An empty registry value falls back to a fixed id, so register always receives a
            // non-empty serial.
            if (deviceId.Length == 0)
            {
                deviceId = "Saima_payDLL";
            }

            if (!PinPadFailed)
            {
                TerminalService.WriteLog(7, string.Concat("Comando:Register,Serial:", deviceId, StringDecoder.Decode("(ĥɍͧиԡ"), LogFile.RetryCount));
            }

            // Hands the five handlers and the device id to the connector; replies to later jobs
            // arrive through these handlers.
            TPVConnector.register(transOkHandler, totalOkCallback, errorCallback, messageCallback, debugCallback, deviceId);

            if (!PinPadFailed)
            {
                TerminalService.WriteLog(10, "Comando:Register");
            }

            // Test must be true before StartDateQuery runs. StartDateQuery then skips queuing a
            // state and setting TotalReq, and ProcessTotalResult treats the reply as a
            // connectivity check: it sets HasEmv and clears PinPadFailed.
            TerminalService.CurrentTerminal.Test = true;
            StartDateQuery("connect");

            return 0;
        }

        /// <summary>
        /// The amount string is passed to the connector unchanged, while the queued state records
        /// cashAmount and totalAmount as they are when the call is made.
        /// </summary>
        private void StartPayment(string bill_number, string amount, int currency)
        {
            TransactionState resultado;
            BillPaymentRequest send = new BillPaymentRequest();
            send.bill_number = bill_number;
            send.amount = amount;
            send.currency = currency;

            resultado = new TransactionState();
            resultado.status = "";
            resultado.AmountCash = cashAmount;
            resultado.AmountTotal = totalAmount;
            // This empty state is queued before the thread starts, so it comes ahead of the result
            // state that ProcessTransactionResult enqueues.
            TerminalService.CurrentTerminal.StatEntries.Enqueue(resultado);

            String message = "Operation:Send,Ticket:" + send.bill_number
             + ",Amount:" + send.amount
             + ",Currency:" + send.currency
            ;
            TerminalService.WriteLog(3, message);

            // Clearing Test keeps a totals reply during a payment out of the connectivity-check
            // branch of ProcessTotalResult.
            TerminalService.CurrentTerminal.Test = false;
            CardJobDone = false;

            // IsBackground is false, so this thread keeps the process alive until it finishes or
            // is aborted.
            transThread = new System.Threading.Thread(new System.Threading.ThreadStart(send.Pay));
            transThread.Name = "TPV_Loop";
            transThread.IsBackground = false;
            transThread.Start();

            // Blocks the caller. Only a result handler setting CardJobDone, or HaltRequested, ends
            // the wait.
            while (!HaltRequested && !CardJobDone)
            {
                System.Threading.Thread.Sleep(50);
            }

            // On a halt the thread is aborted at once. Otherwise a still-running thread gets up to
            // 2000 ms to finish after the job is done before it is aborted.
            if (HaltRequested)
            {
                transThread.Abort();
            }
            if (transThread.IsAlive)
            {
                if (!transThread.Join(2000))
                {
                    transThread.Abort();
                }
            }
        }

        /// <summary>
        /// Follows the same queue, log, start and wait sequence as StartPayment, but the queued
        /// state carries no amounts and totalAmount is taken from the refund amount.
        /// </summary>
        private void StartRefund(string trans_id, string str_date, string bill_number, string amount, int currency)
        {
            TransactionState resultado;
            RefundRequest send = new RefundRequest();
            send.trans_id = trans_id;
            send.trans_date = str_date;
            send.bill_number = bill_number;
            send.amount = amount;
            send.currency = currency;

            resultado = new TransactionState();
            resultado.status = "";
            TerminalService.CurrentTerminal.StatEntries.Enqueue(resultado);

            String message = "Operation:Send,Operation_id:" + send.trans_id
             + ",Operation_date:" + send.trans_date
             + ",Ticket:" + send.bill_number
             + ",Amount:" + send.amount
             + ",Currency:" + send.currency
            ;
            TerminalService.WriteLog(3, message);

            // totalAmount is overwritten with the parsed refund amount. "1250" gives 1250, but a
            // non-integer such as "12.50" makes TryParse set it to 0, and the value is later
            // written by the save methods.
            int.TryParse(send.amount, out totalAmount);
            TerminalService.CurrentTerminal.Test = false;
            CardJobDone = false;

            // Refund is used when either the original id or the original date is given. Only when
            // both are empty is RefundNoOriginal used. For example, an empty trans_id with a
            // non-empty date still goes to Refund.
            if (send.trans_id.Length != 0 || send.trans_date.Length != 0)
            {
                transThread = new System.Threading.Thread(new System.Threading.ThreadStart(send.Refund));
                transThread.Name = "TPV_Loop";
            }
            else
            {
                transThread = new System.Threading.Thread(new System.Threading.ThreadStart(send.RefundNoOriginal));
                transThread.Name = "TPV_Loop";
            }
            transThread.IsBackground = false;
            transThread.Start();

            while (!HaltRequested && !CardJobDone)
            {
                System.Threading.Thread.Sleep(50);
            }

            if (HaltRequested)
            {
                transThread.Abort();
            }
            if (transThread.IsAlive)
            {
                if (!transThread.Join(2000))
                {
                    transThread.Abort();
                }
            }
        }

        /// <summary>
        /// Serves two roles. When Test is true, it is the connectivity check from
        /// InitializeTerminal. Otherwise it is a totals request, and ProcessTotalResult stores the
        /// reply because TotalReq is set.
        /// </summary>
        private void StartDateQuery(string str_date)
        {
            TransactionState resultado;
            DateRequest arg = new DateRequest();
            arg.trans_date = str_date;

            // In test mode no state is queued and TotalReq stays as it was, so the reply is routed
            // to the Test branch of ProcessTotalResult.
            if (!TerminalService.CurrentTerminal.Test)
            {
                resultado = new TransactionState();
                resultado.status = "";
                TerminalService.CurrentTerminal.StatEntries.Enqueue(resultado);
                if (!PinPadFailed)
                {
                    TerminalService.WriteLog(3, "Comando:TotalReq,fecha_operativa:" + arg.trans_date);
                }
                TerminalService.CurrentTerminal.TotalReq = true;
            }

            CardJobDone = false;
            transThread = new System.Threading.Thread(new System.Threading.ThreadStart(arg.ShowTotal));
            transThread.Name = "TPV_Loop";
            transThread.IsBackground = false;
            transThread.Start();

            while (!HaltRequested && !CardJobDone)
            {
                System.Threading.Thread.Sleep(50);
            }
            // Test is cleared once the wait ends, whether the job completed or a halt was
            // requested.
            TerminalService.CurrentTerminal.Test = false;

            if (HaltRequested)
            {
                transThread.Abort();
            }
            if (transThread.IsAlive)
            {
                if (!transThread.Join(2000))
                {
                    transThread.Abort();
                }
            }
        }

        /// <summary>
        /// PrintTrans is set before the thread starts. ProcessTransactionResult therefore skips
        /// saving an approved transaction again, copies the ticket amounts into the result, clears
        /// the flag and saves an OK status.
        /// </summary>
        private void StartTransactionQuery(string trans_id, string str_date)
        {
            TransactionState resultado;
            PrintRequest arg = new PrintRequest();
            arg.trans_id = trans_id;
            arg.trans_date = str_date;

            TerminalService.CurrentTerminal.PrintTrans = true;
            resultado = new TransactionState();
            resultado.status = "";
            TerminalService.CurrentTerminal.StatEntries.Enqueue(resultado);
            TerminalService.WriteLog(3, "Operation:Print,Operation_id:" + arg.trans_id + ",Operation_date:" + arg.trans_date);

            CardJobDone = false;
            transThread = new System.Threading.Thread(new System.Threading.ThreadStart(arg.PrintTransaction));
            transThread.Name = "TPV_Loop";
            transThread.IsBackground = false;
            transThread.Start();

            while (!HaltRequested && !CardJobDone)
            {
                System.Threading.Thread.Sleep(50);
            }

            if (HaltRequested)
            {
                transThread.Abort();
            }
            if (transThread.IsAlive)
            {
                if (!transThread.Join(2000))
                {
                    transThread.Abort();
                }
            }
        }

        /// <summary>
        /// Builds one values string by joining the transaction fields with decoded separators, and
        /// inserts it into resultados. The returned row id is then written as bill_number into the
        /// record selected by DatabaseId. Insert values are positional, so their order must follow
        /// the column list.
        /// </summary>
        private static void SaveTransactionLog(TPVConnector.trans_details trans_details, int result)
        {
            string sep = StringDecoder.Decode("$ĮȦ");
            string sepNumber = StringDecoder.Decode("%ĭ");
            string sepText = StringDecoder.Decode(".Ħ");

            // The result argument is appended last. ProcessTransactionResult passes 1 on the
            // authorised path and 2 on the other path.
            int id_res = TerminalService.CurrentTerminal.Database.insert("resultados", "T,op_type,ID,amount,amount_total,amount_emv,AID,ARC,AUTH_NUM,BIN,CARD_HOLDER,COMMERCE_BCODE,COMMERCE_CITY,COMMERCE_FUC,COMMERCE_NAME,CONTACTLESS,CURR_CODE,DATE,DDF,ENTRY_MODE,HCP,OP_NUM,PAN,SET,TEXT,TRANS_ID,VERIF_MODE",
                StringDecoder.Decode("*Ħ") + trans_details.AID + "'," + cashAmount
                + sep + trans_details.amount
                + sep + totalAmount
                + sep + trans_details.app_lbl
                + sep + trans_details.ARC
                + sep + trans_details.auth_num
                + sep + trans_details.BIN
                + sep + trans_details.card_holder
                + sep + trans_details.commerce_bcode
                + sep + trans_details.commerce_city
                + sep + trans_details.commerce_fuc
                + sep + trans_details.commerce_name
                + sep + trans_details.contactless
                + sepNumber + trans_details.curr_code
                + sepText + trans_details.date
                + sep + trans_details.DDF
                + sep + trans_details.entry_mode
                + sep + trans_details.HCP
                + sepNumber + trans_details.op_num
                + sepText + trans_details.op_type
                + sep + trans_details.PAN
                + sepNumber + trans_details.set
                + sepText + trans_details.text
                + sep + trans_details.trans_id
                + sep + trans_details.verif_mode
                + sep + result
                + StringDecoder.Decode("%Ĩ"));

            // columns and values are paired by index, so both arrays must change together. id_res
            // links the updated record to the inserted result row.
            string[] columns = { "datetime", "Pending", "amount", "Card", "Cash", "payedCash", "bill_number" };
            string[] values = { TerminalService.CurrentTerminal.Database.dateNow(), 0.ToString(), cashAmount.ToString(), trans_details.amount, totalAmount.ToString(), StringDecoder.Decode("1"), id_res.ToString() };
            UpdateRecord(StringDecoder.Decode("hŬɥͲ"), columns, values, StringDecoder.Decode("lŠȣ̿С") + DatabaseId);
        }

        /// <summary>
        /// Follows the same insert-then-update pattern as SaveTransactionLog, using DispensedCash,
        /// cashAmount, totalAmount and the commerce id instead of card details.
        /// </summary>
        private static void SaveTotalLog(int id_commerce)
        {
            int id_res = TerminalService.CurrentTerminal.Database.insert("resultados", "T,op_type,amount,I",
                StringDecoder.Decode("*Ħ") + DispensedCash
                + StringDecoder.Decode("#įȢ̦") + cashAmount
                + "," + totalAmount
                + StringDecoder.Decode("$ĮȦ") + id_commerce
                + StringDecoder.Decode("%Ĩ"));

            string[] columns = { "datetime", "Pending", "amount", "Card", "Cash", "payedCash", "bill_number" };
            string[] values = { TerminalService.CurrentTerminal.Database.dateNow(), 0.ToString(), cashAmount.ToString(), StringDecoder.Decode("1"), totalAmount.ToString(), DispensedCash.ToString(), id_res.ToString() };
            UpdateRecord(StringDecoder.Decode("hŬɥͲ"), columns, values, StringDecoder.Decode("lŠȣ̿С") + DatabaseId);
        }

        /// <summary>
        /// Treats a transaction as authorised when auth_num is non-empty and differs from a decoded
        /// marker value. Every path ends by queuing a result state and setting CardJobDone.
        /// </summary>
        private static void ProcessTransactionResult(TPVConnector.trans_details trans_details)
        {
            TicketRecord ticket;
            TransactionState status = new TransactionState();
            status.status = "";
            status.AmountTotal = totalAmount;
            status.AmountCash = cashAmount;

            if (trans_details.auth_num.Length != 0 && trans_details.auth_num != StringDecoder.Decode("!"))// no test transaccion
            {
                if (!TerminalService.CurrentTerminal.PrintTrans)
                {
                    SaveTransactionLog(trans_details, 1);
                }

                paymentDone = true;
                ticket = ToCardTransaction(trans_details);
                ticket.State = 1;

                // int.Parse throws on a non-integer amount. The method would then stop before
                // CardJobDone is set, and the waiting Start method would keep polling until a
                // halt.
                status.AmountEmv = int.Parse(trans_details.amount);
                if (TerminalService.CurrentTerminal.OnlyEmv == true)
                {
                    status.status = "";
                }
                else
                {
                    status.status = "";
                }

                TerminalService.CurrentTerminal.ticket = ticket;
                CardPaymentApproved = true;
            }
            else
            { // si test transaccion
                // A non-authorised ticket gets State 2 and zero cash. Its log is saved only when
                // the terminal is EMV-only.
                ticket = ToCardTransaction(trans_details);
                ticket.AmountCash = 0;
                ticket.State = 2;

                TerminalService.CurrentTerminal.ticket = ticket;
                if (TerminalService.CurrentTerminal.OnlyEmv == true)
                {
                    SaveTransactionLog(trans_details, 2);
                }
            }

            // For a reprint, the result amounts come from the ticket rather than from the current
            // cashAmount and totalAmount, and PrintTrans is cleared so the next reply is handled
            // normally.
            if (TerminalService.CurrentTerminal.PrintTrans == true)
            {
                status.AmountTotal = ticket.AmountTotal;
                status.AmountCash = ticket.AmountCash;
                status.status = "";
                TerminalService.CurrentTerminal.PrintTrans = false;
                SaveStatus(Constants.Status.OK);
            }

            // CardJobDone is set last, so the waiting Start method returns only after the ticket
            // and the result state are stored.
            TerminalService.CurrentTerminal.StatEntries.Enqueue(status);
            TerminalService.WriteLog(3, "");
            CardJobDone = true;
        }

        /// <summary>
        /// Routes a totals reply by the shared flags: the Test branch for connectivity checks, and
        /// the TotalReq branch for requested totals.
        /// </summary>
        private static void ProcessTotalResult(TPVConnector.total_details total_details)
        {
            TransactionState tmp;
            // A reply while Test is set confirms the pin pad responds, so HasEmv is set,
            // PinPadFailed is cleared and Test is reset.
            if (TerminalService.CurrentTerminal.Test == true)
            {
                TerminalService.CurrentTerminal.HasEmv = true;
                TerminalService.WriteLog(3, "Resultat Extracte:");
                tmp = new TransactionState();
                tmp.status = "";
                TerminalService.CurrentTerminal.StatEntries.Enqueue(tmp);
                PinPadFailed = false;
                TerminalService.CurrentTerminal.Test = false;
            }
            else
            {
                // TotalReq is cleared before the totals are stored. If neither flag is set the
                // reply is ignored, but CardJobDone is still set so the waiting job ends.
                if (TerminalService.CurrentTerminal.TotalReq == true)
                {
                    TerminalService.CurrentTerminal.TotalReq = false;
                    TerminalService.CurrentTerminal.total = ToTotalsRecord(total_details);
                    tmp = new TransactionState();
                    tmp.status = "";
                    TerminalService.CurrentTerminal.StatEntries.Enqueue(tmp);
                    TerminalService.WriteLog(3, "");
                    SaveStatus(Constants.Status.OK);
                }
            }
            CardJobDone = true;
        }
    }
}
