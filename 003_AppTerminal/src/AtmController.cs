namespace App.Terminal
{
    using Newtonsoft.Json;
    using QuateLio;
    using System;

    internal partial class AtmController : IAtmEvents, ILogSink
    {
        internal const byte StepIdle = 0;
        internal const byte StepStart = 1;
        internal const byte StepAwaitCard = 2;
        internal const byte StepAuthorize = 3;
        internal const byte StepDispense = 4;
        internal const byte StepComplete = 5;
        private System.Threading.Thread transThread;
        private System.Timers.Timer pollTimer;
        private bool isInitialized = false;
        private int lastDispensedAmount = 0;
        private int lastDispensingAmount = 0;
        private bool paymentCancelled;
        private bool depositActive;
        private bool isStopping;
        private int recoveredEmvAmount = 0;
        private int recoveredTotal = 0;
        private int retryCount;
        private int recoveredNotes = 0;
        private int recoveredCoins = 0;
        private int elapsedTicks;
        private static bool paymentDone = false;
        private static bool paymentStopped = false;
        private string cashUnitName;
        private string lastTerminalName = StringDecoder.Decode("");
        private string recoveredExchangeRate = StringDecoder.Decode("");
        private ActionRecord recoveryStep;
        private string deviceId = StringDecoder.Decode("");
        private TPVConnector.fnTransOk transOkHandler;
        private TPVConnector.fnTotalOk totalOkCallback;
        private TPVConnector.fnErr errorCallback;
        private TPVConnector.fnMsg messageCallback;
        private TPVConnector.fnDbg debugCallback;
        private string protocolSetting = StringDecoder.Decode("");

        internal static int DatabaseId
        {
            get
            {
                return TerminalService.CurrentTerminal.ID_DB;
            }
            set
            {
                TerminalService.CurrentTerminal.ID_DB = value;
            }
        }

        internal AtmController()
        {
            this.transOkHandler = new TPVConnector.fnTransOk(ProcessTransactionResult);
            this.totalOkCallback = new TPVConnector.fnTotalOk(ProcessTotalResult);
            this.errorCallback = new TPVConnector.fnErr(ReportTransactionError);
            this.messageCallback = new TPVConnector.fnMsg(NotifyStatus);
            this.debugCallback = new TPVConnector.fnDbg(LogMessage);
            this.pollTimer = new System.Timers.Timer(1000);
            this.pollTimer.Elapsed += CheckPinPadRegistration;
            PinPadFailed = false;
        }

        internal bool AcceptServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            bool flag;
            flag = sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            return flag;
        }

        internal bool SubmitPayment(string reference, int amount, int quantity, string operation, out string transactionDate)
        {
            TransactionState errorState;
            string requestText;

            requestText = StringDecoder.Decode("");
            transactionDate = StringDecoder.Decode("");
            var hasUuid = TerminalService.CurrentTerminal != null && TerminalService.CurrentTerminal.SaimaPayUuid.Length != 0;
            var uuid = hasUuid ? TerminalService.CurrentTerminal.SaimaPayUuid : PaymentHelpers.ReadRegistryEntry(StringDecoder.Decode(""));
            requestText = StringDecoder.Decode("") + operation + StringDecoder.Decode("") + uuid + StringDecoder.Decode("") + amount + StringDecoder.Decode("") + quantity + StringDecoder.Decode("") + reference + StringDecoder.Decode("");
            var requestJson = PaymentHelpers.ParseJson(requestText + StringDecoder.Decode("")).ToString(Formatting.None);
            TerminalService.WriteLog(10, new [] { StringDecoder.Decode("") + requestJson });
            var replyText = PaymentHelpers.SendPaymentRequest(requestJson);
            TerminalService.WriteLog(10, new[] { StringDecoder.Decode("") + replyText });
            if (TerminalService.IsValidResponse(replyText))
            {
                try
                {
                    transactionDate = PaymentHelpers.GetStringValue(PaymentHelpers.GetJsonToken(PaymentHelpers.ParseJson(replyText), StringDecoder.Decode("")), StringDecoder.Decode(""));
                }
                catch (Exception)
                {
                    transactionDate = DateTime.Now.ToString(StringDecoder.Decode(""));
                }
                try
                {
                    TerminalService.CurrentTerminal.TerminalName = PaymentHelpers.GetStringValue(PaymentHelpers.GetJsonToken(PaymentHelpers.ParseJson(replyText), StringDecoder.Decode("")), StringDecoder.Decode(""));
                }
                catch (Exception ex){ }
            }
            else
            {
                if (transactionDate.Length == 0) transactionDate = DateTime.Now.ToString(StringDecoder.Decode(""));
                requestText = requestText + StringDecoder.Decode("") + transactionDate + StringDecoder.Decode("");
                TerminalService.logger.WritePending(requestText);
                TerminalService.CurrentTerminal.HasFailed = true;
                TerminalService.WriteLog(-1, new[] { StringDecoder.Decode("") + requestJson });
                errorState = new TransactionState();
                errorState.status = StringDecoder.Decode("");
                TerminalService.CurrentTerminal.StatEntries.Enqueue(errorState);
                return false;
            }
            TerminalService.WriteLog(10, new [] { StringDecoder.Decode("") });
            return true;
        }

        private static void CheckPinPadRegistration(object dummyData, System.EventArgs e)
        {
            if (!TerminalService.CurrentTerminal.HasEmv)
            {
                PinPadRegistered = false;
            }
        }

        private void ApplyRecoveredRow(System.Data.DataRow dr, int type)
        {
            int.TryParse((string)dr[StringDecoder.Decode("")], out recoveredNotes);
            int.TryParse((string)dr[StringDecoder.Decode("")], out recoveredCoins);
            TerminalService.WriteLog(1, new[] { StringDecoder.Decode("") + recoveredTotal + StringDecoder.Decode("") + RecoveredCash + StringDecoder.Decode("") + RecoveredDispense + StringDecoder.Decode("") + recoveredCoins + StringDecoder.Decode("") + recoveredNotes + StringDecoder.Decode("") + TerminalService.CurrentTerminal.AmountDispenseCoins + StringDecoder.Decode("") + TerminalService.CurrentTerminal.AmountDispenseNotes });
            var flag = (TerminalService.CurrentTerminal.AmountDispenseCoins == 0) && (TerminalService.CurrentTerminal.AmountDispenseNotes == 0);
            if (flag)
            {
                return;
            }
            int num = TerminalService.CurrentTerminal.AmountDispenseCoins + TerminalService.CurrentTerminal.AmountDispenseNotes;
            if (TerminalService.CurrentTerminal.AmountDispenseCoins == 0)
            {
                num += recoveredCoins;
            }
            else if (TerminalService.CurrentTerminal.AmountDispenseNotes == 0)
            {
                num += recoveredNotes;
            }
            UpdateRecord(StringDecoder.Decode(""), new[] { StringDecoder.Decode(""), StringDecoder.Decode("") }, new[] { TerminalService.CurrentTerminal.Database.dateNow(), num.ToString() }, StringDecoder.Decode("") + type);
            RecoveredDispense = num;
        }

        private bool RecoverPendingTransactions()
        {
            var dt = TerminalService.CurrentTerminal.Database.select(StringDecoder.Decode(""), StringDecoder.Decode(""), StringDecoder.Decode(""), StringDecoder.Decode(""), 50);
            int opt = 0;
            int rowIndex = 0;
            int rowStatus = 0;
            int id;
            TransactionState e = new TransactionState();
            e.status = StringDecoder.Decode("");

            try
            {
                while ((dt != null) && (dt.Rows.Count > rowIndex))
                {
                    int.TryParse((string)dt.Rows[rowIndex][StringDecoder.Decode("")], out opt);
                    if (opt == Constants.Operations.start_up)
                    {
                        return false;
                    }
                    if (opt != Constants.Operations.pay)
                    {
                        rowIndex++;
                    }
                    else
                    {
                        int.TryParse((string)dt.Rows[rowIndex][StringDecoder.Decode("")], out rowStatus);
                        if (rowStatus != Constants.Status.Fraud)
                        {
                            return false;
                        }
                        int.TryParse((string)dt.Rows[rowIndex][StringDecoder.Decode("")], out id);
                        TerminalService.CurrentTerminal.IdRecovery = id;
                        string log = (string)dt.Rows[rowIndex][StringDecoder.Decode("")];
                        string err = (string)dt.Rows[rowIndex][StringDecoder.Decode("")];
                        if (err.Length != 0)
                        {
                            log = err;
                        }
                        bool correct = true;
                        switch (opt)
                        {
                            case Constants.Operations.pay:
                                TerminalService.CurrentTerminal.RecoverOp.Reset();
                                int.TryParse((string)dt.Rows[rowIndex][StringDecoder.Decode("")], out recoveredTotal);
                                int.TryParse((string)dt.Rows[rowIndex][StringDecoder.Decode("")], out RecoveredCash);
                                int.TryParse((string)dt.Rows[rowIndex][StringDecoder.Decode("")], out RecoveredDispense);
                                int.TryParse((string)dt.Rows[rowIndex][StringDecoder.Decode("")], out recoveredEmvAmount);
                                recoveredExchangeRate = (string)dt.Rows[rowIndex][StringDecoder.Decode("")];
                                if (recoveredExchangeRate == StringDecoder.Decode(""))
                                {
                                    TerminalService.CurrentTerminal.RecoverOp.AutoExchange = true;
                                }
                                else
                                {
                                    TerminalService.CurrentTerminal.RecoverOp.AutoExchange = false;
                                }
                                TerminalService.CurrentTerminal.RecoverOp.Currency = PaymentHelpers.GetCodeForName((string)dt.Rows[rowIndex][StringDecoder.Decode("")]);
                                TerminalService.CurrentTerminal.RecoverOp.BillNumber = (string)dt.Rows[rowIndex][StringDecoder.Decode("")];
                                TerminalService.CurrentTerminal.RecoverOp.AmountCash = RecoveredCash;
                                TerminalService.CurrentTerminal.RecoverOp.AmountTotal = recoveredTotal;
                                TerminalService.CurrentTerminal.RecoverOp.AmountDispense = RecoveredDispense;
                                TerminalService.CurrentTerminal.RecoverOp.AmountEmv = recoveredEmvAmount;
                                TerminalService.CurrentTerminal.currentState.Action = (int)RSt.Action.START_OP;
                                TerminalService.CurrentTerminal.currentState.ActionType = Constants.Operations.pay;
                                break;
                            default:
                                correct = false;
                                break;
                        }
                        return correct;
                    }
                }
            }
            catch (Exception ex)
            {

                return false;
            }
            return false;

        }
    }
}
