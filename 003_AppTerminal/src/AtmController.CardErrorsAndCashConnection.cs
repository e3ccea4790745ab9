using Newtonsoft.Json.Linq;
using System;
using System.Text;
using static TPVConnector;

namespace App.Terminal
{
    partial class AtmController : IAtmEvents, ILogSink
    {
        private static void ReportTransactionError(trans_error error)
        {
            TransactionState state;
            if (TerminalService.CurrentTerminal.Test)
            {
                TerminalService.CurrentTerminal.HasEmv = false;
                if (!AtmController.CashFull)
                {
                    TerminalService.WriteLog(0, new string[]
					{
						StringDecoder.Decode("") + error.code + StringDecoder.Decode("") + error.desc + StringDecoder.Decode("") + LogFile.RetryCount
					});
                    AtmController.EnqueueStatus(StringDecoder.Decode(""));
                }
                AtmController.DoorOpen = true;
                AtmController.CashFull = true;
                TerminalService.CurrentTerminal.Test = false;
                return;
            }
            state = new TransactionState();
            state.AmountTotal = AtmController.totalAmount;
            state.AmountCash = AtmController.cashAmount;
            switch (error.code)
            {
            case errors.card_invalid:
                state.status = StringDecoder.Decode("");
                break;
            case errors.no_error:
                state.status = StringDecoder.Decode("");
                break;
            case errors.transacction_cancelled:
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
            state.Msg = error.desc;
            if (TerminalService.CurrentTerminal.PrintTrans)
            {
                state.Msg = state.status;
                state.status = StringDecoder.Decode("");
                TerminalService.CurrentTerminal.PrintTrans = false;
                TerminalService.WriteLog(3, new string[]
				{
					StringDecoder.Decode("") + error.code + StringDecoder.Decode("") + error.desc
				});
                AtmController.SaveTransactionCount(7);
            }
            else
            {
                if (TerminalService.CurrentTerminal.TotalReq)
                {
                    state.Msg = state.status;
                    state.status = StringDecoder.Decode("");
                    TerminalService.CurrentTerminal.TotalReq = false;
                    TerminalService.WriteLog(3, new string[]
					{
						StringDecoder.Decode("") + error.code + StringDecoder.Decode("") + error.desc
					});
                    AtmController.SaveTransactionCount(7);
                }
                else
                {
                    TerminalService.WriteLog(3, new string[]
					{
						StringDecoder.Decode("") + error.code + StringDecoder.Decode("") + error.desc
					});
                }
            }
            TerminalService.CurrentTerminal.StatEntries.Enqueue(state);
            AtmController.DoorOpen = true;
        }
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
        private static TransactionRecord2 ToCardTransaction(trans_details details)
        {
            TransactionRecord2 result = new TransactionRecord2();
            result.ApplicationId = details.AID;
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
        public int connectCash()
        {
            if (!AtmController.FaultDetected)
            {
                if (!AtmController.LogSuppressed)
                {
                    TerminalService.WriteLog(10, new string[]
					{
						StringDecoder.Decode("")
					});
                }
                AtmController.FaultDetected = false;
                System.String setting = StringDecoder.Decode("");
                if (!AtmController.IsRunning)
                {
                    setting = PaymentHelpers.ReadRegistryEntryCopy(StringDecoder.Decode(""));
                }
                else
                {
                    if (AtmController.AllowOperation)
                    {
                        setting = StringDecoder.Decode("");
                    }
                }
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
                    if (!AtmController.IsRunning)
                    {
                        TerminalService.CurrentTerminal.CashInput = 1;
                    }
                    AtmController.AllowOperation = true;
                    AtmController.IsRunning = true;
                    this.lastMessage = StringDecoder.Decode("");
                    if (!TerminalService.CurrentTerminal.enableCash)
                    {
                        AtmController.LogSuppressed = true;
                        return -20;
                    }
                    AtmController.CashCover = new SafePayAdapter();
                    this.lastDateTime = PaymentHelpers.ReadRegistryEntryCopy(StringDecoder.Decode(""));
                    if (this.lastDateTime.Length == 0)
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
                    if (!AtmController.IsRunning)
                    {
                        TerminalService.CurrentTerminal.CashInput = 2;
                    }
                    AtmController.CashCover = new CyteviaPayAdapter();
                    this.lastMessage = StringDecoder.Decode("");
                    AtmController.AllowOperation = false;
                    AtmController.IsRunning = true;
                }
                long num;
                num = AtmController.CashCover.ProtocolSelect(StringDecoder.Decode("") + this.lastDateTime);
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
						this.lastMessage + StringDecoder.Decode("")
					});
                }
                num = AtmController.CashCover.ProtocolStart();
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
                AtmController.CashCover.LogCallback(1, this);
                if (!AtmController.AllowOperation)
                {
                    num = AtmController.CashCover.RegisterEventHandler(this, 254);
                }
                else
                {
                    num = AtmController.CashCover.RegisterEventHandler(this, 62);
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
                    AtmController.CashCover.Close();
                    AtmController.CashCover.ProtocolStop();
                    return -3;
                }
                AtmController.LogSuppressed = false;
                TerminalService.WriteLog(3, new string[]
				{
					this.lastMessage + StringDecoder.Decode("")
				});
                AtmController.FaultDetected = true;
                TerminalService.CurrentTerminal.HasCash = true;
                TransactionState state = new TransactionState();
                state.status = StringDecoder.Decode("");
                TerminalService.CurrentTerminal.StatEntries.Enqueue(state);
                if (!AtmController.AllowOperation)
                {
                    TerminalService.CurrentTerminal.IdleState = true;
                }
                return 0;
            }
            return 1;
        }
        private void CloseCashSession()
        {
            if (!AtmController.FaultDetected || !AtmController.AllowOperation)
            {
                return;
            }
            AtmController.CashCover.Close();
            AtmController.CashCover.ProtocolStop();
            AtmController.FaultDetected = false;
        }
        private bool StartDeposit(string request, bool option)
        {
            TerminalService.WriteLog(5, new string[]
			{
				StringDecoder.Decode("")
			});
            AtmController.CurrencyUnits = 0;
            long num = OpenSession();
            if (num != 0L)
            {
                TerminalService.WriteLog(1, new string[]
				{
					StringDecoder.Decode("") + num
				});
                return false;
            }
            num = AtmController.CashCover.BeginDeposit(request, option);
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
        private int FinishDeposit()
        {
            TerminalService.WriteLog(10, new string[]
			{
				StringDecoder.Decode("")
			});
            this.depositActive = true;
            this.depositNoteCount = 0;
            this.depositCoinCount = 0;
            int result = AtmController.CashCover.EndDeposit();
            this.depositActive = false;
            TerminalService.WriteLog(10, new string[]
			{
				StringDecoder.Decode("") + result
			});
            return result;
        }
        private int ReadDeposit(out int amount, byte mode)
        {
            System.Text.StringBuilder detailBuilder = new System.Text.StringBuilder(1500);
            System.Text.StringBuilder codeBuilder = new System.Text.StringBuilder(3);
            int deposit = AtmController.CashCover.GetDeposit(out amount, mode, detailBuilder, codeBuilder);
            AtmController.CurrencyUnits = 0;
            LoadDenominations(detailBuilder, codeBuilder.ToString());
            return deposit;
        }
    }
}
