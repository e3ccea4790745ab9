/*
 * Handles the cash side of a payment terminal. AtmController receives device callbacks through
 * IAtmEvents and ILogSink and turns them into TransactionState entries, queued on
 * TerminalService.CurrentTerminal.StatEntries, and into log lines. It also writes status rows
 * through the terminal's Database. Each literal string goes through StringDecoder.Decode when it
 * is used. The counters and flags are static, so all controller instances share one set, and small
 * private classes either bundle arguments for TPVConnector calls or gather denominations and bank
 * totals over repeated calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using QuateLio;

public class StringDecoder
{
    /// <summary>
    /// Rebuilds each character by XOR-ing its low byte with the distance to the end of the string
    /// (len - i) and its high byte with its index i. For a 4-character input, character 0 has its
    /// low byte XOR-ed with 4 and its high byte with 0, while character 3 uses 1 and 3. A null
    /// argument throws at st.Length.
    /// </summary>
    public static string Decode(string st)
    {
        int len = st.Length;
        var stringChars = new char[len];
        for (int i = 0; i < st.Length; ++i)
        {
            char c = st[i];
            // The byte casts wrap, so for strings longer than 255 characters the keys repeat
            // modulo 256.
            byte low = (byte)((byte)(c) ^ (byte)(len-i));
            byte high = (byte)((byte)(c >> 8) ^ (byte)(i));
            stringChars[i] = (char)((uint)(high <<8) | (uint)(low));
        }

        // The result is interned, so repeated decodes of the same input return one shared
        // instance.
        return string.Intern(new String(stringChars)); 
    }
}

internal class LookupTables
{
    /// <summary>
    /// These four tables have no initializers, so each stays null until something assigns it.
    /// </summary>
    internal static Dictionary<string, int> ErrorCodes, StatusCodes, CurrencyCodes, TransactionCodes;
}


namespace App.Terminal
{
    /// <summary>
    /// These are the callbacks through which device events reach the controller; AtmController
    /// implements them below.
    /// </summary>
    interface IAtmEvents
    {
        void handleDepositAmount(int amount);
        void handleDeviceStatus(int status);
        void handleDispenseAmount(int amount);
        void handleDispensingAmount(int cnt, int i, int total);
        void handleInventoryList(string str);
        void handleUrgentMessage(string str);
        void handleInfo(string st);
    }

    internal interface ILogSink
    {
        void handleLog(string s);
    }
}

namespace App.Terminal
{
    internal partial class AtmController : IAtmEvents, ILogSink
    {
        /// <summary>
        /// These running amounts are static and are not reset here. handleDispenseAmount reads
        /// cashAmount and totalAmount, so they must be current before a dispense is reported.
        /// </summary>
        private static int cashAmount = 0;
        private static int totalAmount = 0;
        private static int InsertedAmount = 0;
        private static int DispensedCash = 0;
        private static int RecoveredCash = 0;
        private static int RecoveredDispense = 0;

        /// <summary>
        /// These flags are process-wide state. For example, handleLog reads LogSuppressed, and the
        /// halt methods set HaltRequested.
        /// </summary>
        private static bool HaltRequested = false;
        private static bool IsReady = true;
        private static bool CardJobDone = false;
        private static bool CashConnected = false;
        private static bool LogSuppressed = false;
        private static bool PinPadFailed = false;
        private static bool PinPadRegistered = false;
        private static bool CardPaymentApproved = false;
        private static bool UsesSafePay = true;
        private static bool CashUnitChosen = false;

        /// <summary>
        /// CashUnit starts as null and must be assigned before ReportCashStatus meets bit 17, which
        /// calls OpenCover on it.
        /// </summary>
        private static CashUnitDriver CashUnit = null;


        /// <summary>
        /// Prints the index of every set bit in the terminal's cash status. Bits 0 to 15 only
        /// print. Each of bits 16 to 31 also sends an email report to the terminal's To and CC
        /// addresses, tagged with its MAC. Bit 17 first calls OpenCover(1) and then emails. Any bit
        /// above 31 matches no case and only prints.
        /// </summary>
        internal void ReportCashStatus()
        {
            BitArray bits = TerminalService.CurrentTerminal.StatusCash;
            Console.WriteLine(StringDecoder.Decode(""));
            for (int i = 0; i < bits.Length; i++)
            {
                if (!bits[i])
                    continue;
                Console.WriteLine(StringDecoder.Decode("fŪɶ̡") + i);
                switch (i)
                {
                    case 0: break;
                    case 1: break;
                    case 2: break;
                    case 3: break;
                    case 6: break;
                    case 7: break;
                    case 8: break;
                    case 9: break;
                    case 12: break;
                    case 13: break;
                    case 14: break;
                    case 16:
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""),StringDecoder.Decode(""));
                        break;
                    case 17:
                        CashUnit.OpenCover(1);
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 18: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 19: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 20: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 21:
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 22: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 23: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 24: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 25: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 26: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 27: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 28: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 29: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 30:
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;
                    case 31: 
                        PaymentHelpers.SendEmailReport(TerminalService.CurrentTerminal.Mac, TerminalService.CurrentTerminal.ToMail, TerminalService.CurrentTerminal.CCMail, StringDecoder.Decode(""), StringDecoder.Decode(""));
                        break;

                    case 4: break;
                    case 5: break;
                    case 10: break;
                    case 11: break;
                    case 15: break;
                }
            }
        }

        /// <summary>
        /// Reports a finished dispense. The amount is saved in lastDispensedAmount, and a
        /// TransactionState holding the current cash and total amounts plus the dispensed amount is
        /// queued for the terminal. The entry is logged at level 3, and depositActive is then
        /// cleared, so deposit handling stops after any dispense.
        /// </summary>
        public void handleDispenseAmount(int amount)
        {

            lastDispensedAmount = amount;
            var stat = new TransactionState();
            stat.AmountCash = cashAmount;
            stat.AmountCashDispense = amount;
            stat.AmountTotal = totalAmount;
            stat.status = StringDecoder.Decode("");
            TerminalService.CurrentTerminal.StatEntries.Enqueue(stat);

            TerminalService.WriteLog(3, new string[] { StringDecoder.Decode("") + amount });
            depositActive = false;
        }

        /// <summary>
        /// The inventory text is only logged, at level 8; no state changes.
        /// </summary>
        public void handleInventoryList(string str)
        {
            TerminalService.WriteLog(8, new string[] { StringDecoder.Decode("") + str });
        }

        /// <summary>
        /// Queues a status entry carrying the message text, then logs it at level 0, so an urgent
        /// message reaches both the status queue and the log.
        /// </summary>
        public void handleUrgentMessage(string message)
        {
            TransactionState stat = new TransactionState();
            stat.status = StringDecoder.Decode("");
            stat.Msg = message;
            TerminalService.CurrentTerminal.StatEntries.Enqueue(stat);
            TerminalService.WriteLog(0, new string[] { StringDecoder.Decode("") + message });
        }

        /// <summary>
        /// Device log lines are dropped while LogSuppressed is true; otherwise they are written at
        /// level 10.
        /// </summary>
        public void handleLog(string message)
        {
            if (!LogSuppressed)
                TerminalService.WriteLog(10, new string[] { StringDecoder.Decode("") + message });
        }

        /// <summary>
        /// Uses local time, formatted with a decoded format string.
        /// </summary>
        private static String GetTimestamp()
        {
            return DateTime.Now.ToString(StringDecoder.Decode(""));
        }

        /// <summary>
        /// Clears a pending halt and also marks the controller as not ready.
        /// </summary>
        internal void ClearHalt()
        {
            HaltRequested = false;
            IsReady = false;
        }
        /// <summary>
        /// Besides flagging the halt, this marks the terminal service connection as broken.
        /// </summary>
        internal void RequestHalt()
        {
            HaltRequested = true;
            TerminalService.ConnectionBroken = true;
        }

        /// <summary>
        /// Logs the halt at level 5, then sets HaltRequested and isInitialized to true.
        /// </summary>
        internal void HaltSession()
        {
            TerminalService.WriteLog(5, new string[] { StringDecoder.Decode("") });
            HaltRequested = true;
            isInitialized = true;
        }

        /// <summary>
        /// Queues an entry that carries only status text; its amount fields keep their defaults.
        /// </summary>
        static void EnqueueStatus(string statusText)
        {
            TransactionState statusEntry = new TransactionState();
            statusEntry.status = statusText;
            TerminalService.CurrentTerminal.StatEntries.Enqueue(statusEntry);
        }

        static string SerializeInventory()
        {
            // Produces compact JSON of the terminal inventory, then replaces every occurrence of
            // one decoded token with another.
            return TerminalService.CurrentTerminal.inventory.ToJson().ToString(Formatting.None).Replace(StringDecoder.Decode("#"), StringDecoder.Decode("_"));
        }

        /// <summary>
        /// Writes through the terminal database. The return value is used only to detect failure:
        /// if update returns false, nothing is retried and a log entry at level 3 records the
        /// table, columns, values and where clause. On success nothing is logged.
        /// </summary>
        static void UpdateRecord(string tableName, string[] columnNames, string[] newValues, string whereClause = null)
        {
            if (!TerminalService.CurrentTerminal.Database.update(tableName, columnNames, newValues, whereClause))
            {
                // A null where clause is replaced by a decoded default, but only for the log text;
                // the update call has already received the null.
                if (whereClause == null)
                {
                    whereClause = StringDecoder.Decode("");
                }
                {

                    // The first flag puts the separator only between items. For columns
                    // {"a","b","c"} the result is a, sep, b, sep, c, with no separator at the
                    // ends. Empty arrays add nothing to the base string.
                    var first = true;

                    var concat = StringDecoder.Decode("");
                    for (int i = 0; i < columnNames.Length; i++)
                    {
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            concat += StringDecoder.Decode(".ġ");
                        }
                        concat += columnNames[i];
                    }

                    first = true;
                    var concat2 = StringDecoder.Decode("");
                    // The values are joined the same way as the columns. The two arrays are never
                    // checked to have equal length.
                    for (int i = 0; i < newValues.Length; i++)
                    {
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            concat2 += StringDecoder.Decode(".ġ");
                        }
                        concat2 += newValues[i];
                    }

                    TerminalService.WriteLog(3, new string[] {
                        StringDecoder.Decode("") + tableName + 
                        StringDecoder.Decode("") + concat +
                        StringDecoder.Decode("") + concat2 + 
                        StringDecoder.Decode("") + whereClause });
                }

            }
        }

        /// <summary>
        /// Frauded takes priority: if it is above 0 the Fraud status is saved, even when
        /// RequestReset is also set. If neither counter is positive, the method returns without
        /// writing, so the initial -1 is never stored.
        /// </summary>
        static void SaveBlockedStatus()
        {
            int type = -1;
            if (TerminalService.CurrentTerminal.Frauded > 0)
                type = Constants.Status.Fraud;
            else
            {
                if (TerminalService.CurrentTerminal.RequestReset > 0)
                   type = Constants.Status.RequestReset;
                else
                {
                    return;
                }
            }
            var tableName = StringDecoder.Decode("hŬɥͲ");
            // The update sets two columns on this terminal's row, chosen by DatabaseId: the
            // database's current date and the numeric status.
            UpdateRecord(tableName, 
                new string[]
                {
                    StringDecoder.Decode("") , 
                    StringDecoder.Decode("")
                },
                new string[]
                {
                    TerminalService.CurrentTerminal.Database.dateNow(), 
                    type.ToString()
                }
            , StringDecoder.Decode("lŠȣ̿С") + DatabaseId);
        }

        /// <summary>
        /// Same update as SaveBlockedStatus, but the caller supplies the status code and no counter
        /// is checked.
        /// </summary>
        static void SaveStatus(int type)
        {
            var tableName = StringDecoder.Decode("hŬɥͲ");
            UpdateRecord(tableName,
                new string[]
                    {
                        StringDecoder.Decode("") , 
                        StringDecoder.Decode("")
                    },
                    new string[]
                    {
                        TerminalService.CurrentTerminal.Database.dateNow(), 
                        type.ToString()
                    }
                , StringDecoder.Decode("lŠȣ̿С") + DatabaseId);
        }

        /// <summary>
        /// Accumulates denominations over repeated AddDenomination calls. The caller must set first
        /// to true and give cash_cnt a StringBuilder beforehand; otherwise the first pair is not
        /// written without a separator, or Append throws.
        /// </summary>
        private sealed class CashTally
        {
            public int total;
            public bool first;
            public StringBuilder cash_cnt;

            /// <summary>
            /// Appends a value/count pair, with a separator before every pair except the first, and
            /// adds value times count to total. For 20 x 3 then 50 x 2, total goes 0 to 60 to 160.
            /// The sum is plain int arithmetic, so very large counts can wrap.
            /// </summary>
            public void AddDenomination(Denomination t)
            {
                if (first)
                {
                    first = false;
                    cash_cnt.Append(t.Value + StringDecoder.Decode(";") + t.Num);
                }
                else
                    cash_cnt.Append(StringDecoder.Decode("-") + t.Value + StringDecoder.Decode(";") + t.Num);
                total += t.Value * t.Num;
            }
        }

        private sealed class BillPaymentRequest
        {
            public string bill_number;
            public string amount;
            public int currency;

            /// <summary>
            /// Passes the stored bill number, amount string and currency code unchanged to
            /// TPVConnector.pay.
            /// </summary>
            public void Pay()
            {
                TPVConnector.pay(bill_number, amount, currency);
            }
        }

        private sealed class RefundRequest
        {
            public string trans_id;
            public string trans_date;
            public string bill_number;
            public string amount;
            public int currency;

            /// <summary>
            /// Refunds using only the bill number, amount and currency; trans_id and trans_date are
            /// ignored here.
            /// </summary>
            public void RefundNoOriginal()
            {
                TPVConnector.refund_no_orig(bill_number, amount, currency);
            }

            /// <summary>
            /// Refunds against a specific transaction, using all five stored fields.
            /// </summary>
            public void Refund()
            {
                TPVConnector.refund(trans_id, trans_date, bill_number, amount, currency);
            }
        }

        private sealed class DateRequest
        {
            public string trans_date;

            /// <summary>
            /// Asks TPVConnector for the totals of the stored date.
            /// </summary>
            public void ShowTotal()
            {
                TPVConnector.total(trans_date);
            }
        }

        private sealed class PrintRequest
        {
            public string trans_id;
            public string trans_date;

            /// <summary>
            /// Asks TPVConnector to print the transaction with the stored id and date.
            /// </summary>
            public void PrintTransaction()
            {
                TPVConnector.print_trans(trans_id, trans_date);
            }
        }

        /// <summary>
        /// Collects per-bank totals into Target.Banks. Target must be set before the first AddBank
        /// call.
        /// </summary>
        private sealed class BankCollector
        {
            public DailySummary Target;
            public BankEntry Bank;

            /// <summary>
            /// Each call builds a new BankEntry from the bank_total fields and appends it to the
            /// list. Bank keeps only the entry added last, and a bank reported twice appears twice.
            /// </summary>
            public void AddBank(TPVConnector.bank_total total)
            {
                Bank = new BankEntry(total.FUC, total.bank_code, total.pay_num, total.pay_total, total.ref_num, total.ref_total, total.@set);
                Target.Banks.Add(Bank);
            }
        }

    }

}
