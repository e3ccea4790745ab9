/*
 * Turns card-terminal outcomes into log lines, queued TransactionState entries and record objects,
 * and manages how the cash unit is connected and driven through a deposit. The card handlers read
 * and clear the shared Test, TotalReq and PrintTrans flags on TerminalService.CurrentTerminal to
 * decide whether an outcome is only logged, enqueued on StatEntries or also saved as a KO status.
 * The converters copy connector structures into TicketRecord and DailySummary and stamp them with
 * the controller's current cash and total amounts. connectCash picks an adapter, starts it and
 * stores it in the static CashUnit, which the deposit methods then use, so they rely on a
 * successful connection first.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using QuateLio;
using static TPVConnector;

namespace App.Terminal
{
    partial class AtmController : IAtmEvents, ILogSink
    {
        /// <summary>
        /// Every path ends with CardJobDone set, so anything waiting on the card job is released
        /// whichever error arrives.
        /// </summary>
        private static void ReportTransactionError(trans_error error)
        {
            TransactionState state;
            // In test mode the error is not reported as a transaction. EMV is disabled and Test is
            // cleared, and no TransactionState is enqueued.
            if (TerminalService.CurrentTerminal.Test)
            {
                TerminalService.CurrentTerminal.HasEmv = false;
                // PinPadFailed is set just below, so a run of test-mode failures logs and enqueues
                // its status only once, until something else clears the flag.
                if (!AtmController.PinPadFailed)
                {
                    TerminalService.WriteLog(0, new string[]
					{
						StringDecoder.Decode("") + error.code + StringDecoder.Decode("") + error.desc + StringDecoder.Decode("") + LogFile.RetryCount
					});
                    AtmController.EnqueueStatus(StringDecoder.Decode(""));
                }
                AtmController.CardJobDone = true;
                AtmController.PinPadFailed = true;
                TerminalService.CurrentTerminal.Test = false;
                return;
            }
            // The state carries the controller's current totals, so the reported failure shows the
            // amounts that were in progress.
            state = new TransactionState();
            state.AmountTotal = AtmController.totalAmount;
            state.AmountCash = AtmController.cashAmount;
            // The codes card_sw_disabled, fallback_ot, card_blocked and fallback_inf also switch
            // EMV off; the others only set a status. An unlisted code switches EMV off too but
            // leaves status unset.
            switch (error.code)
            {
            case errors.card_invalid:
                state.status = StringDecoder.Decode("");
                break;
            case errors.no_error:
                state.status = StringDecoder.Decode("");
                break;
            case errors.transaction_cancelled:
                state.status = StringDecoder.Decode("");
                break;
            case errors.card_sw_disabled:
                TerminalService.CurrentTerminal.HasEmv = false;
                state.status = StringDecoder.Decode("");
                break;
            case errors.fallback_ot:
                TerminalService.CurrentTerminal.HasEmv = false;
                state.status = StringDecoder.Decode("");
                break;
            case errors.card_blocked:
                TerminalService.CurrentTerminal.HasEmv = false;
                state.status = StringDecoder.Decode("");
                break;
            case errors.transaction_rejected:
                state.status = StringDecoder.Decode("");
                break;
            case errors.fallback_inf:
                TerminalService.CurrentTerminal.HasEmv = false;
                state.status = StringDecoder.Decode("");
                break;
            default:
                TerminalService.CurrentTerminal.HasEmv = false;
                break;
            }
            // The connector's description is the default message. The branches below may replace
            // it with the status text.
            state.Msg = error.desc;
            // PrintTrans is checked before TotalReq. If both are set, only PrintTrans is cleared
            // and TotalReq stays pending for the next error.
            if (TerminalService.CurrentTerminal.PrintTrans)
            {
                // For a print request the chosen status text becomes the message and the status is
                // replaced. The request flag is cleared and KO is saved, so the request is not
                // left hanging.
                state.Msg = state.status;
                state.status = StringDecoder.Decode("");
                TerminalService.CurrentTerminal.PrintTrans = false;
                TerminalService.WriteLog(3, new string[]
				{
					StringDecoder.Decode("") + error.code + StringDecoder.Decode("") + error.desc
				});
                AtmController.SaveStatus(Constants.Status.KO);
            }
            else
            {
                if (TerminalService.CurrentTerminal.TotalReq)
                {
                    // A totals request is handled the same way as a print request: the status
                    // moves into Msg, the flag is cleared and KO is saved.
                    state.Msg = state.status;
                    state.status = StringDecoder.Decode("");
                    TerminalService.CurrentTerminal.TotalReq = false;
                    TerminalService.WriteLog(3, new string[]
					{
						StringDecoder.Decode("") + error.code + StringDecoder.Decode("") + error.desc
					});
                    AtmController.SaveStatus(Constants.Status.KO);
                }
                else
                {
                    TerminalService.WriteLog(3, new string[]
					{
						StringDecoder.Decode("") + error.code + StringDecoder.Decode("") + error.desc
					});
                }
            }
            // The state is enqueued before CardJobDone is set, so a consumer woken by the flag
            // already finds the entry in StatEntries.
            TerminalService.CurrentTerminal.StatEntries.Enqueue(state);
            AtmController.CardJobDone = true;
        }
        /// <summary>
        /// While a test, totals or print request is active, informational messages are dropped
        /// completely, neither logged nor enqueued, so they cannot mix with that request's own
        /// status.
        /// </summary>
        private static void NotifyStatus(string message)
        {
            bool busy = TerminalService.CurrentTerminal.Test || TerminalService.CurrentTerminal.TotalReq || TerminalService.CurrentTerminal.PrintTrans;
            TransactionState state;
            if (!busy)
            {
                TerminalService.WriteLog(4, new string[]
				{
					StringDecoder.Decode("") + message
				});
                state = new TransactionState();
                state.status = StringDecoder.Decode("");
                state.Msg = message;
                state.AmountCash = AtmController.cashAmount;
                state.AmountTotal = AtmController.totalAmount;
                TerminalService.CurrentTerminal.StatEntries.Enqueue(state);
            }
        }
        /// <summary>
        /// Messages are written to the log only outside test mode; nothing is enqueued here.
        /// </summary>
        private static void LogMessage(string message)
        {
            if (!TerminalService.CurrentTerminal.Test)
            {
                TerminalService.WriteLog(11, new string[]
				{
					StringDecoder.Decode("") + message
				});
            }
        }
        /// <summary>
        /// Most fields are copied unchanged. Only the amount is converted, and the cash and total
        /// amounts come from the controller rather than from the details.
        /// </summary>
        private static TicketRecord ToCardTransaction(trans_details details)
        {
            TicketRecord result = new TicketRecord();
            result.ApplicationId = details.AID;
            // If the conversion throws, for example a value of "12.50" or one above
            // Int32.MaxValue, AmountEmv becomes 0 and the rest of the record is still built; a
            // value of "1250" gives 1250.
            try
            {
                result.AmountEmv = System.Convert.ToInt32(details.amount);
            }
            catch (System.Exception)
            {
                result.AmountEmv = 0;
            }
            result.AppLbl = details.app_lbl;
            result.AuthResponseCode = details.ARC;
            result.AuthNum = details.auth_num;
            result.CardBin = details.BIN;
            result.CardHolder = details.card_holder;
            result.CommerceBcode = details.commerce_bcode;
            result.CommerceCity = details.commerce_city;
            result.CommerceFuc = details.commerce_fuc;
            result.CommerceName = details.commerce_name;
            result.Contactless = details.contactless;
            result.CurrCode = details.curr_code;
            result.Date = details.date;
            result.DataDefinitionFile = details.DDF;
            result.EntryMode = details.entry_mode;
            result.CardholderProfile = details.HCP;
            result.OpNum = details.op_num;
            result.OpType = details.op_type;
            result.CardNumber = details.PAN;
            result.Set = details.set;
            result.Text = details.text;
            result.TransId = details.trans_id;
            result.VerifMode = details.verif_mode;
            result.AmountCash = AtmController.cashAmount;
            result.AmountTotal = AtmController.totalAmount;
            return result;
        }
        /// <summary>
        /// The collector holds the new DailySummary as Target. Each bank_total is passed to
        /// AddBank, which has access to that same Target, and Target is returned once every bank
        /// has been visited.
        /// </summary>
        private static DailySummary ToTotalsRecord(total_details totals)
        {
            AtmController.BankCollector collector = new AtmController.BankCollector();
            collector.Target = new DailySummary();
            collector.Target.Date = totals.date;
            collector.Target.Num = totals.num;
            collector.Target.Set = totals.set;
            totals.banks.ForEach(new System.Action<TPVConnector.bank_total>(collector.AddBank));
            return collector.Target;
        }
        /// <summary>
        /// The method returns 1 if the unit is already connected and 0 on a new connection. On
        /// failure it returns -5 (no unit setting), -20 (cash disabled), -4 (no protocol setting),
        /// -1 (ProtocolSelect failed), -2 (ProtocolStart gave zero or less) or -3 (event
        /// registration failed).
        /// </summary>
        public int connectCash()
        {
            if (!AtmController.CashConnected)
            {
                // After a failure LogSuppressed stays true, so repeated reconnect attempts do not
                // flood the log or status queue. It is reset only on success.
                if (!AtmController.LogSuppressed)
                {
                    TerminalService.WriteLog(10, new string[]
					{
						StringDecoder.Decode("")
					});
                }
                AtmController.CashConnected = false;
                System.String setting = StringDecoder.Decode("");
                // The registry is read only until a unit has been chosen. After that, a SafePay
                // unit gets a fixed setting so later reconnects take the same branch.
                if (!AtmController.CashUnitChosen)
                {
                    setting = PaymentHelpers.ReadRegistryEntry32(StringDecoder.Decode(""));
                }
                else
                {
                    if (AtmController.UsesSafePay)
                    {
                        setting = StringDecoder.Decode("");
                    }
                }
                // An empty setting means no unit is configured. Cash is marked unavailable and the
                // attempt ends before any adapter is created.
                if (setting.Length == 0)
                {
                    if (!AtmController.LogSuppressed)
                    {
                        TerminalService.WriteLog(1, new string[]
						{
							StringDecoder.Decode("")
						});
                        AtmController.EnqueueStatus(StringDecoder.Decode(""));
                    }
                    TerminalService.CurrentTerminal.HasCash = false;
                    AtmController.LogSuppressed = true;
                    return -5;
                }
                if (setting == StringDecoder.Decode(""))
                {
                    // CashInput is set only the first time a unit is chosen: 1 for this branch and
                    // 2 for the other.
                    if (!AtmController.CashUnitChosen)
                    {
                        TerminalService.CurrentTerminal.CashInput = 1;
                    }
                    AtmController.UsesSafePay = true;
                    AtmController.CashUnitChosen = true;
                    this.cashUnitName = StringDecoder.Decode("");
                    // The unit counts as chosen even when cash is disabled, so the next attempt
                    // skips the registry. The flags stay as they are, and no adapter is created.
                    if (!TerminalService.CurrentTerminal.enableCash)
                    {
                        AtmController.LogSuppressed = true;
                        return -20;
                    }
                    AtmController.CashUnit = new SafePayAdapter();
                    // Only this branch reads the protocol setting. An empty value stops the
                    // connection with -4 before ProtocolSelect is called.
                    this.protocolSetting = PaymentHelpers.ReadRegistryEntry32(StringDecoder.Decode(""));
                    if (this.protocolSetting.Length == 0)
                    {
                        if (!AtmController.LogSuppressed)
                        {
                            TerminalService.WriteLog(1, new string[]
							{
								StringDecoder.Decode("")
							});
                            AtmController.EnqueueStatus(StringDecoder.Decode(""));
                        }
                        TerminalService.CurrentTerminal.HasCash = false;
                        AtmController.LogSuppressed = true;
                        return -4;
                    }
                }
                else
                {
                    if (!AtmController.CashUnitChosen)
                    {
                        TerminalService.CurrentTerminal.CashInput = 2;
                    }
                    AtmController.CashUnit = new CyteviaPayAdapter();
                    this.cashUnitName = StringDecoder.Decode("");
                    AtmController.UsesSafePay = false;
                    AtmController.CashUnitChosen = true;
                }
                long num;
                // Select, start, hook the log callback, then register events. Each step must
                // succeed before the next; only a registration failure has a started protocol to
                // shut down.
                num = AtmController.CashUnit.ProtocolSelect(StringDecoder.Decode("") + this.protocolSetting);
                if (num != 0L)
                {
                    if (!AtmController.LogSuppressed)
                    {
                        TerminalService.WriteLog(1, new string[]
						{
							StringDecoder.Decode("") + num
						});
                        AtmController.EnqueueStatus(StringDecoder.Decode(""));
                    }
                    TerminalService.CurrentTerminal.HasCash = false;
                    AtmController.LogSuppressed = true;
                    return -1;
                }
                if (!AtmController.LogSuppressed)
                {
                    TerminalService.WriteLog(10, new string[]
					{
						this.cashUnitName + StringDecoder.Decode("")
					});
                }
                num = AtmController.CashUnit.ProtocolStart();
                // Unlike the other steps, where 0 means success, ProtocolStart signals success
                // with a positive value. That value is logged using the decoded format.
                if (num <= 0L)
                {
                    if (!AtmController.LogSuppressed)
                    {
                        TerminalService.WriteLog(1, new string[]
						{
							StringDecoder.Decode("") + num
						});
                        AtmController.EnqueueStatus(StringDecoder.Decode(""));
                    }
                    TerminalService.CurrentTerminal.HasCash = false;
                    AtmController.LogSuppressed = true;
                    return -2;
                }
                if (!AtmController.LogSuppressed)
                {
                    TerminalService.WriteLog(5, new string[]
					{
						StringDecoder.Decode("") + num.ToString(StringDecoder.Decode(""))
					});
                }
                AtmController.CashUnit.LogCallback(1, this);
                // The event registration mask differs between the two adapter types.
                if (!AtmController.UsesSafePay)
                {
                    num = AtmController.CashUnit.RegisterEventHandler(this, 254);
                }
                else
                {
                    num = AtmController.CashUnit.RegisterEventHandler(this, 62);
                }
                if (num != 0L)
                {
                    if (!AtmController.LogSuppressed)
                    {
                        TerminalService.WriteLog(1, new string[]
						{
							StringDecoder.Decode("") + num
						});
                        AtmController.EnqueueStatus(StringDecoder.Decode(""));
                    }
                    TerminalService.CurrentTerminal.HasCash = false;
                    AtmController.LogSuppressed = true;
                    // The unit is closed and then the protocol stopped, the same order that
                    // CloseCashSession uses.
                    AtmController.CashUnit.Close();
                    AtmController.CashUnit.ProtocolStop();
                    return -3;
                }
                // Logging is switched back on before the success entry, so the line after it is
                // always written.
                AtmController.LogSuppressed = false;
                TerminalService.WriteLog(3, new string[]
				{
					this.cashUnitName + StringDecoder.Decode("")
				});
                AtmController.CashConnected = true;
                TerminalService.CurrentTerminal.HasCash = true;
                TransactionState state = new TransactionState();
                state.status = StringDecoder.Decode("");
                TerminalService.CurrentTerminal.StatEntries.Enqueue(state);
                // Only the non-SafePay unit puts the terminal straight into the idle state after
                // connecting.
                if (!AtmController.UsesSafePay)
                {
                    TerminalService.CurrentTerminal.IdleState = true;
                }
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Only a connected SafePay unit is closed here. A unit of the other type stays connected,
        /// and CashConnected stays true.
        /// </summary>
        private void CloseCashSession()
        {
            if (!AtmController.CashConnected || !AtmController.UsesSafePay)
            {
                return;
            }
            AtmController.CashUnit.Close();
            AtmController.CashUnit.ProtocolStop();
            AtmController.CashConnected = false;
        }
        /// <summary>
        /// InsertedAmount is reset before the session opens, so a failed start still leaves it at
        /// 0. Only a BeginDeposit failure marks cash unavailable; a failure to open the session
        /// does not.
        /// </summary>
        private bool StartDeposit(string request, bool option)
        {
            TerminalService.WriteLog(5, new string[]
			{
				StringDecoder.Decode("")
			});
            AtmController.InsertedAmount = 0;
            long num = OpenSession();
            if (num != 0L)
            {
                TerminalService.WriteLog(1, new string[]
				{
					StringDecoder.Decode("") + num
				});
                return false;
            }
            num = AtmController.CashUnit.BeginDeposit(request, option);
            if (num != 0L)
            {
                TerminalService.CurrentTerminal.HasCash = false;
                TerminalService.WriteLog(1, new string[]
				{
					StringDecoder.Decode("") + num
				});
                return false;
            }
            TerminalService.WriteLog(8, new string[]
			{
				StringDecoder.Decode("")
			});
            return true;
        }
        /// <summary>
        /// The dispensed and dispensing amounts are cleared before EndDeposit. depositActive is
        /// true only while EndDeposit runs and is cleared whatever result it returns, and that
        /// result is passed back unchanged.
        /// </summary>
        private int FinishDeposit()
        {
            TerminalService.WriteLog(10, new string[]
			{
				StringDecoder.Decode("")
			});
            this.depositActive = true;
            this.lastDispensedAmount = 0;
            this.lastDispensingAmount = 0;
            int result = AtmController.CashUnit.EndDeposit();
            this.depositActive = false;
            TerminalService.WriteLog(10, new string[]
			{
				StringDecoder.Decode("") + result
			});
            return result;
        }
        private int ReadDeposit(out int amount, byte mode)
        {
            // GetDeposit fills both builders. The detail buffer is given room for 1500 characters
            // and the code buffer for 3.
            System.Text.StringBuilder detailBuilder = new System.Text.StringBuilder(1500);
            System.Text.StringBuilder codeBuilder = new System.Text.StringBuilder(3);
            int deposit = AtmController.CashUnit.GetDeposit(out amount, mode, detailBuilder, codeBuilder);
            // InsertedAmount is cleared once the deposit has been read, so the controller no
            // longer carries it. The counted amount comes back through the amount parameter, and
            // the denominations come from the buffers.
            AtmController.InsertedAmount = 0;
            LoadDenominations(detailBuilder, codeBuilder.ToString());
            return deposit;
        }
    }
}
