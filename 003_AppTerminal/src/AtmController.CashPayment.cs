/*
 * Runs one cash payment: it starts a deposit on the cash unit, polls until enough cash is in or a
 * stop, cancel, halt or fraud-limit condition ends the wait, then collects the deposit, pays out
 * change or a refund and records the outcome. The steps share the class fields cashAmount,
 * InsertedAmount, DispensedCash, paymentDone, paymentCancelled and paymentStopped, and report
 * through the terminal's StatEntries and InfoEntries queues and its ticket slots. Each dispense is
 * followed by an UpdateRecord keyed by counterIndex. RunSession opens a session and, when that
 * succeeds, closes the cash unit again.
 */
using System;
using System.Text;
using System.Timers;
using System.Threading;
using QuateLio;

namespace App.Terminal
{
    partial class AtmController : IAtmEvents, ILogSink
    {
       /// <summary>
       /// Returns false when the deposit cannot start or when the fraud limit is hit right after
       /// collection; every other path returns true. targetAmount is the threshold compared with
       /// the running cashAmount, while reservedAmount is held back from every change or refund
       /// request and added back into DispensedCash afterwards.
       /// </summary>
       bool RunDispenseCycle(int targetAmount, string depositMode, bool stopOnTarget, int counterIndex, int reservedAmount)
        {
            TerminalService.CurrentTerminal.FindRecoveryReset = false;
            TerminalService.WriteLog(3, new string[] { StringDecoder.Decode("") + targetAmount + StringDecoder.Decode("") + depositMode });
            // -2 means no dispense was attempted; later branches test for -2 to tell that case
            // apart from a result returned by DispenseCash.
            int dispenseResult = -2;
            int deposited = 0;
            int refundResult = -2;
            // Filled by GetDeposit, then passed only to the refund call after a failed change
            // dispense.
            System.Text.StringBuilder depositBuffer = new System.Text.StringBuilder(1500);
            System.Text.StringBuilder depositCode = new System.Text.StringBuilder(3);
            TransactionState startState;
            TransactionState resultState;

            // Snapshot queued before any cash is taken, with reservedAmount as the dispense
            // figure.
            startState = new TransactionState();
            startState.status = StringDecoder.Decode("");
            startState.AmountCash = cashAmount;
            startState.AmountTotal = totalAmount;
            startState.AmountCashDispense = reservedAmount;
            TerminalService.CurrentTerminal.StatEntries.Enqueue(startState);
            resultState = new TransactionState();

            // If the deposit cannot start, a KO status is saved, Action is reset to 0 and the
            // method leaves before cashAmount is changed.
            if (!StartDeposit(depositMode, false))
            {
                resultState.status = StringDecoder.Decode("");
                resultState.Msg = StringDecoder.Decode("");
                SaveStatus(Constants.Status.KO);
                TerminalService.CurrentTerminal.StatEntries.Enqueue(resultState);
                TerminalService.CurrentTerminal.currentState.Action = 0;
                return false;
            }

            bool waiting = true;
            // Polls every 10 ms and keeps IdleState false while the payment is open.
            while (waiting)
            {
                Thread.Sleep(10);
                TerminalService.CurrentTerminal.IdleState = false;
                // A stop request ends the wait at once only if enough cash is already in, leaving
                // Stop set. Otherwise Stop is cleared, the action is reset to START_OP/pay and a
                // wait status is queued, so collection goes on. Example: target 1000, cashAmount
                // 0, InsertedAmount 600 gives 600 < 1000, so the stop is absorbed.
                if (TerminalService.CurrentTerminal.requestUpdOper.Stop)
                {
                    if (cashAmount + InsertedAmount >= targetAmount)
                        break;

                    TerminalService.WriteLog(8, new string[] { StringDecoder.Decode("") });
                    TerminalService.CurrentTerminal.currentState.Action = (int)RSt.Action.START_OP;
                    TerminalService.CurrentTerminal.currentState.ActionType = Constants.Operations.pay;
                    TerminalService.CurrentTerminal.requestUpdOper.Stop = false;
                    TransactionState waitState = new TransactionState();
                    waitState.status = StringDecoder.Decode("");
                    TerminalService.CurrentTerminal.StatEntries.Enqueue(waitState);
                }
                // The loop ends when the target is met and stopOnTarget is true, when requestState
                // is Action 4 with ActionType 1 or Action 2, on HaltRequested, or when
                // CheckFraudLimit is true. With stopOnTarget false, reaching the target alone does
                // not end it.
                waiting = !((cashAmount + InsertedAmount >= targetAmount && stopOnTarget) ||
                    (TerminalService.CurrentTerminal.requestState.Action == 4 &&
                    TerminalService.CurrentTerminal.requestState.ActionType == 1) ||
                    TerminalService.CurrentTerminal.requestState.Action == 2 ||
                    HaltRequested ||
                    CheckFraudLimit());
            }

            // Stop is still set after the break path above; paymentStopped then forces the change
            // branch even when cashAmount equals targetAmount.
            if (TerminalService.CurrentTerminal.requestUpdOper.Stop)
                paymentStopped = true;

            // The amount reported for this deposit is added to the running cashAmount and stored
            // with a timestamp before any decision is made on it.
            CashUnit.GetDeposit(out deposited, 0, depositBuffer, depositCode);
            cashAmount += deposited;
            UpdateRecord(StringDecoder.Decode("hŬɥͲ"), new string[] { StringDecoder.Decode(""), StringDecoder.Decode("") }, new string[] { TerminalService.CurrentTerminal.Database.dateNow(), cashAmount.ToString() }, StringDecoder.Decode("lŠȣ̿С") + counterIndex);
            TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") + deposited + StringDecoder.Decode("") + cashAmount });

            // Fraud limit after collection: the terminal is marked blocked, a summary ticket and
            // info entry are queued and RecoveryReset is set, and no change or refund is
            // dispensed.
            if (CheckFraudLimit())
            {
                SaveBlockedStatus();
                TransactionState fraudState = new TransactionState();
                fraudState.AmountCash = cashAmount;
                fraudState.AmountTotal = totalAmount;
                fraudState.Msg = StringDecoder.Decode("");
                fraudState.status = StatusMessage();
                // The ticket's Auto flag is 1 when the current operation has AutoExchange, else 0.
                int Auto = 0;

                if (TerminalService.CurrentTerminal.currentOp.AutoExchange)
                    Auto = 1;

                TicketRecord ticketSummary = new TicketRecord();
                ticketSummary.BillNumber = TerminalService.CurrentTerminal.currentOp.BillNumber;
                ticketSummary.AmountCash = cashAmount;
                ticketSummary.AmountTotal = totalAmount;
                ticketSummary.CurrCode = TerminalService.CurrentTerminal.currentOp.Currency;
                ticketSummary.Auto = Auto;
                TerminalService.CurrentTerminal.ticketSummary = ticketSummary;

                TerminalService.CurrentTerminal.InfoEntries.Enqueue(fraudState);
                TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") });
                TerminalService.CurrentTerminal.RecoveryReset = true;
                return false;
            }

            // A cancel comes from Action 2 or a halt; paymentDone below needs the target met and
            // no cancel.
            if (TerminalService.CurrentTerminal.requestState.Action == 2 || HaltRequested)
                paymentCancelled = true;

            if (cashAmount >= targetAmount && !paymentCancelled)
                paymentDone = true;

            // Stays equal to reservedAmount when neither branch below dispenses.
            DispensedCash = reservedAmount;
            if ((cashAmount > targetAmount || paymentStopped) && !paymentCancelled)
            {
                // Change request excludes the reserved part. Example: target 1000, cashAmount
                // 1500, reserved 200 requests 300; afterwards 200 is added to whatever
                // DispenseCash left in the ref value.
                DispensedCash = cashAmount - targetAmount - reservedAmount;
                dispenseResult = DispenseCash(ref DispensedCash, 0, null);
                DispensedCash += reservedAmount;

                UpdateRecord(StringDecoder.Decode("hŬɥͲ"), new string[] { StringDecoder.Decode(""), StringDecoder.Decode(""), StringDecoder.Decode("") }, new string[] { TerminalService.CurrentTerminal.Database.dateNow(), DispensedCash.ToString(), Constants.Status.OK.ToString() }, StringDecoder.Decode("lŠȣ̿С") + counterIndex);
                // A positive result is logged and emailed divided by 100.
                if (dispenseResult > 0)
                {
                    TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") + dispenseResult / 100d });
                    PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode("") + dispenseResult / 100d + StringDecoder.Decode("\"↭"));
                }
                else if (dispenseResult != -3 && dispenseResult != -10)
                {
                    TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") });
                }
                else
                {
                    // On -3 or -10 the excess (cashAmount minus target) is reported, then the full
                    // cashAmount minus the reserve is refunded using depositBuffer and recorded
                    // with Cancel status.
                    TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") + (cashAmount - targetAmount) / 100d });
                    PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode("") + (cashAmount - targetAmount) / 100d + StringDecoder.Decode("\"↭"));

                    DispensedCash = cashAmount - reservedAmount;
                    refundResult = DispenseCash(ref DispensedCash, 0, depositBuffer);
                    UpdateRecord(StringDecoder.Decode("hŬɥͲ"), new string[] { StringDecoder.Decode(""), StringDecoder.Decode(""), StringDecoder.Decode("") }, new string[] { TerminalService.CurrentTerminal.Database.dateNow(), DispensedCash.ToString(), Constants.Status.Cancel.ToString() }, StringDecoder.Decode("lŠȣ̿С") + counterIndex);
                    if (refundResult > 0)
                    {
                        TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") + refundResult / 100d });
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode("") + refundResult / 100d + StringDecoder.Decode("\"↭"));
                    }
                    else if (refundResult == -3 || refundResult == -10)
                    {
                        TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") + cashAmount / 100d });
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode("") + cashAmount / 100d + StringDecoder.Decode("\"↭"));
                    }
                    else
                    {
                        TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") });
                    }
                    // Cleared so that no ticket or SubmitPayment follows a refunded payment.
                    paymentDone = false;
                }
            }
            else if (paymentCancelled)
            {
                // Cancel or halt: everything taken except the reserve is returned, and the record
                // gets Halt or Cancel status depending on HaltRequested.
                DispensedCash = cashAmount - reservedAmount;
                dispenseResult = DispenseCash(ref DispensedCash, 0, null);
                DispensedCash += reservedAmount;
                if (HaltRequested)
                    UpdateRecord(StringDecoder.Decode("hŬɥͲ"), new string[] { StringDecoder.Decode(""), StringDecoder.Decode(""), StringDecoder.Decode("") }, new string[] { TerminalService.CurrentTerminal.Database.dateNow(), DispensedCash.ToString(), Constants.Status.Halt.ToString() }, StringDecoder.Decode("lŠȣ̿С") + counterIndex);
                else
                    UpdateRecord(StringDecoder.Decode("hŬɥͲ"), new string[] { StringDecoder.Decode(""), StringDecoder.Decode(""), StringDecoder.Decode("") }, new string[] { TerminalService.CurrentTerminal.Database.dateNow(), DispensedCash.ToString(), Constants.Status.Cancel.ToString() }, StringDecoder.Decode("lŠȣ̿С") + counterIndex);

                if (dispenseResult > 0)
                {
                    TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") + dispenseResult / 100d });
                    PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode("") + dispenseResult / 100d + StringDecoder.Decode("\"↭"));
                }
                else if (dispenseResult == -3 || dispenseResult == -10)
                {
                    TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") + cashAmount / 100d });
                    PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode("") + cashAmount / 100d + StringDecoder.Decode("\"↭"));
                }
                else
                {
                    TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") });
                }
            }

            // Replaces the earlier state with the final amounts; AmountCashDispense starts as
            // DispensedCash and may be overwritten below.
            resultState = new TransactionState();
            resultState.AmountCash = cashAmount;
            resultState.AmountTotal = totalAmount;
            resultState.AmountCashDispense = DispensedCash;
            TicketRecord ticket;
            if (paymentDone)
            {
                SaveTotalLog(1);
                TerminalService.WriteLog(10, new string[] { StringDecoder.Decode("") });
                ticket = new TicketRecord();
                ticket.AmountCash = cashAmount;
                ticket.AmountTotal = totalAmount;
                ticket.AmountCashDispense = DispensedCash;
                ticket.State = 1;
                // A dispenseResult of 0 or -2 (none attempted) picks the second status; any other
                // result picks the first.
                if (dispenseResult != 0 && dispenseResult != -2)
                {
                    TerminalService.WriteLog(10, new string[] { StringDecoder.Decode("") });
                    ticket.AmountCashDispense = DispensedCash;
                    resultState.AmountCashDispense = DispensedCash;
                    resultState.status = StringDecoder.Decode("");
                }
                else
                    resultState.status = StringDecoder.Decode("");
                TerminalService.CurrentTerminal.ticket = ticket;
            }
            else
            {
                // Failed or cancelled payment: the status is chosen from dispenseResult and
                // refundResult, which are also logged.
                TerminalService.WriteLog(10, new string[] { StringDecoder.Decode("") + dispenseResult + StringDecoder.Decode("") + refundResult });
                if (dispenseResult == -2)
                    resultState.status = StringDecoder.Decode("");
                else if (dispenseResult == 0)
                    resultState.status = StringDecoder.Decode("");
                else if (dispenseResult == -3 || dispenseResult == -10)
                {
                    // After -3 or -10 the reported dispense follows refundResult: 0 reports
                    // cashAmount, -3 or -10 report 0, anything else reports cashAmount minus
                    // DispensedCash.
                    paymentCancelled = true;
                    resultState.status = StringDecoder.Decode("");
                    if (refundResult == 0)
                        resultState.AmountCashDispense = cashAmount;
                    else if (refundResult == -3 || refundResult == -10)
                        resultState.AmountCashDispense = 0;
                    else
                        resultState.AmountCashDispense = cashAmount - DispensedCash;
                }
                else
                {
                    // Any other result reports cashAmount minus DispensedCash minus totalAmount;
                    // note that this uses totalAmount, not targetAmount.
                    resultState.AmountCashDispense = cashAmount - DispensedCash - totalAmount;
                    resultState.status = StringDecoder.Decode("");
                }
            }

            // Overwrites DispensedCash with the reported figure, so the fraud ticket below and
            // later readers of the field see the same value.
            DispensedCash = resultState.AmountCashDispense;
            // Fraud limit checked again after dispensing: the summary ticket and info entry are
            // queued and the method returns true, skipping SubmitPayment and the final StatEntries
            // entry.
            if (CheckFraudLimit())
            {
                resultState.status = StatusMessage();
                resultState.Msg = StringDecoder.Decode("");
                int Auto = 0;

                if (TerminalService.CurrentTerminal.currentOp.AutoExchange)
                    Auto = 1;

                ticket = new TicketRecord();
                ticket.BillNumber = TerminalService.CurrentTerminal.currentOp.BillNumber;
                ticket.AmountCash = cashAmount;
                ticket.AmountCashDispense = DispensedCash;
                ticket.AmountTotal = totalAmount;
                ticket.CurrCode = TerminalService.CurrentTerminal.currentOp.Currency;
                ticket.Auto = Auto;
                TerminalService.CurrentTerminal.ticketSummary = ticket;
                TerminalService.CurrentTerminal.InfoEntries.Enqueue(resultState);
                return true;
            }

            if (paymentDone)
            {
                string paymentResult;
                // The submitted amount is capped at totalAmount: total 1000 with cash 1500 submits
                // 1000, cash 800 submits 800, cash 0 submits nothing.
                if (cashAmount > totalAmount)
                    SubmitPayment(TerminalService.CurrentTerminal.currentOp.BillNumber, totalAmount, TerminalService.CurrentTerminal.currentOp.Currency, StringDecoder.Decode(""), out paymentResult);
                else if (cashAmount > 0)
                    SubmitPayment(TerminalService.CurrentTerminal.currentOp.BillNumber, cashAmount, TerminalService.CurrentTerminal.currentOp.Currency, StringDecoder.Decode(""), out paymentResult);
            }
            // Final state is queued on the normal path whether or not the payment succeeded.
            TerminalService.CurrentTerminal.StatEntries.Enqueue(resultState);
            TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") });
            return true;
       }

       /// <summary>
       /// Returns 0 when OpenSession returns 0, after closing the cash unit; otherwise queues a
       /// status, clears HasCash and returns -10.
       /// </summary>
       int RunSession()
       {
           int error = 0;

           bool opened = OpenSession() == 0;

           bool ok = opened;
           if (!ok)
           {
               EnqueueStatus(StringDecoder.Decode(""));
               TerminalService.CurrentTerminal.HasCash = false;
               error = -10;
           }
           else
           {
               CashUnit.Close();
               error = 0;
           }
           return error;
       }

    }
}
