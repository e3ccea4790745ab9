using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace App.Terminal
{
    partial class AtmController : IAtmEvents, ILogSink
    {
        /// <summary>
        /// Runs the start-up jobs, then each request the processor hands on (requestState), by its
        /// Action and ActionType (QuateLio.Constants.Operations).
        /// </summary>
        internal void RunWorker()
        {
            isStopping = false;
            try
            {
                connectCash();
                TerminalService.CurrentTerminal.HasEmv = true;
                InitializeTerminal();
            }
            catch (Exception e)
            {
                TerminalService.WriteLog(-1, e.ToString());
            }
            if (RecoverPendingTransactions())
            {
                ExchangeRequest op = TerminalService.CurrentTerminal.RecoverOp;
                cashAmount = op.AmountCash;
                totalAmount = op.AmountTotal;
                Run(() => RunDispenseCycle(op.AmountTotal, CurrencyName(op.Currency), true, TerminalService.CurrentTerminal.IdRecovery, op.AmountDispense));
                TerminalService.CurrentTerminal.currentState.Action = 0;
            }
            TerminalService.CurrentTerminal.IdleState = true;
            while (!isStopping)
            {
                if (TerminalService.CurrentTerminal.requestState.Id != TerminalService.CurrentTerminal.currentState.Id)
                {
                    TerminalService.CurrentTerminal.SyncSnapshots();
                    Run(Dispatch);
                }
                Thread.Sleep(50);
            }
        }

        internal void StopWorker()
        {
            isStopping = true;
        }

        private static void Run(Action job)
        {
            try
            {
                job();
            }
            catch (Exception e)
            {
                TerminalService.WriteLog(-1, e.ToString());
                TerminalService.CurrentTerminal.currentState.Action = 0;
            }
        }

        private void Dispatch()
        {
            SaimaPayTerminal terminal = TerminalService.CurrentTerminal;
            TransactionRecord op = terminal.currentOp;
            DispenserState cash = terminal.currentCash;
            int amount;
            switch (terminal.currentState.Action)
            {
                case 1:
                    switch (terminal.currentState.ActionType)
                    {
                        case 1:
                            terminal.OnlyEmv = true;
                            totalAmount = op.Amount;
                            cashAmount = 0;
                            StartPayment(op.BillNumber, op.Amount.ToString(), op.Currency);
                            break;
                        case 2:
                            terminal.OnlyEmv = false;
                            totalAmount = op.Amount;
                            cashAmount = 0;
                            RunDispenseCycle(op.Amount, CurrencyName(op.Currency), true, DatabaseId, 0);
                            break;
                        case 3:
                            StartRefund(op.TransNt, op.Date, op.BillNumber, op.Amount.ToString(), op.Currency);
                            break;
                        case 4:
                            totalAmount = op.Amount;
                            cashAmount = 0;
                            amount = op.Amount;
                            DispenseCash(ref amount, 0, null);
                            break;
                        case 5:
                            StartDateQuery(op.Date);
                            break;
                        case 6:
                            StartTransactionQuery(op.TransNt, op.Date);
                            break;
                    }
                    break;
                case 3:
                    switch (terminal.currentState.ActionType)
                    {
                        case 51:
                            StartDeposit(CurrencyName(cash.Currency), false);
                            return;
                        case 52:
                        case 68:
                            ReadDeposit(out amount, 0);
                            cashAmount += amount;
                            FinishDeposit();
                            break;
                        case 53:
                            CashUnit.OpenCover(1);
                            break;
                        case 54:
                            CashUnit.ReleaseCassette(1);
                            break;
                        case 55:
                            CashUnit.ReleaseCassette(2);
                            break;
                        case 58: case 59: case 60: case 61: case 62: case 63: case 64: case 65:
                            CashUnit.NoteTransfer((short)(terminal.currentState.ActionType - 57));
                            break;
                        case 66:
                            amount = cash.Amount;
                            DispenseCash(ref amount, 0, null);
                            break;
                        case 67:
                        case 72:
                            StringBuilder list = new StringBuilder(1500);
                            if (terminal.currentState.ActionType == 67)
                                CashUnit.GetInventoryList(list);
                            else
                                CashUnit.GetCashCount(CurrencyName(cash.Currency), list);
                            LoadDenominations(list, CurrencyName(cash.Currency));
                            EnqueueStatus(AuxStrings.z((int)AuxStrings.s.inventory));
                            break;
                        case 69:
                        case 73:
                            CashTally tally = new CashTally();
                            tally.first = true;
                            tally.cash_cnt = new StringBuilder();
                            cash.inventory.Denom.ForEach(tally.AddDenomination);
                            amount = tally.total;
                            DispenseCash(ref amount, 0, tally.cash_cnt);
                            break;
                        case 74:
                            CashUnit.ResetLevels(cash.Input);
                            break;
                        case 75:
                            CashUnit.Reset();
                            break;
                    }
                    break;
            }
            terminal.currentState.Action = 0;
        }

        private static string CurrencyName(int code)
        {
            return LookupTables.CurrencyCodes.FirstOrDefault(c => c.Value == code).Key ?? code.ToString();
        }

        private int OpenSession()
        {
            return CashUnit.Open(TerminalService.CurrentTerminal.User, GetTimestamp());
        }

        private static bool CheckFraudLimit()
        {
            return TerminalService.CurrentTerminal.Frauded > 0 || TerminalService.CurrentTerminal.RequestReset > 0;
        }

        private static string StatusMessage()
        {
            if (TerminalService.CurrentTerminal.Frauded > 0)
                return AuxStrings.z((int)AuxStrings.s.soapdPOSFrauded);
            return AuxStrings.z((int)AuxStrings.s.soapdPOSBusy);
        }

        private static int DispenseCash(ref int amount, int mode, StringBuilder denominations)
        {
            StringBuilder remaining = new StringBuilder(1500);
            return CashUnit.Dispense(ref amount, (byte)mode, denominations ?? new StringBuilder(1500), remaining);
        }

        /// <summary>
        /// Reads the device's list of denominations (value and count entries, in the form CashTally
        /// writes; the cash count parts the notes from the coins with another mark) into the terminal's inventory.
        /// </summary>
        private static void LoadDenominations(StringBuilder list, string currency)
        {
            DenominationSet inventory = new DenominationSet();
            inventory.Currency = currency;
            foreach (string entry in list.ToString().Split(new[] { StringDecoder.Decode("-"), StringDecoder.Decode(":") }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(new[] { StringDecoder.Decode(";") }, StringSplitOptions.None);
                int value, count;
                if (parts.Length >= 2 && int.TryParse(parts[0], out value) && int.TryParse(parts[1], out count))
                    inventory.Denom.Add(new Denomination(value, count, 1));
            }
            TerminalService.CurrentTerminal.inventory = inventory;
        }
    }
}
