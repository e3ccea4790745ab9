using System;
using System.Linq;
using System.Text;
using System.Threading;
using QuateLio;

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
                case (int)RSt.Action.START_OP:
                    switch (terminal.currentState.ActionType)
                    {
                        case Constants.Operations.pay_emv:
                            terminal.OnlyEmv = true;
                            totalAmount = op.Amount;
                            cashAmount = 0;
                            StartPayment(op.BillNumber, op.Amount.ToString(), op.Currency);
                            break;
                        case Constants.Operations.pay:
                            terminal.OnlyEmv = false;
                            totalAmount = op.Amount;
                            cashAmount = 0;
                            RunDispenseCycle(op.Amount, CurrencyName(op.Currency), true, DatabaseId, 0);
                            break;
                        case Constants.Operations.refund_emv:
                            StartRefund(op.TransNt, op.Date, op.BillNumber, op.Amount.ToString(), op.Currency);
                            break;
                        case Constants.Operations.refund:
                            totalAmount = op.Amount;
                            cashAmount = 0;
                            amount = op.Amount;
                            DispenseCash(ref amount, 0, null);
                            break;
                        case Constants.Operations.total:
                            StartDateQuery(op.Date);
                            break;
                        case Constants.Operations.print_trans:
                            StartTransactionQuery(op.TransNt, op.Date);
                            break;
                    }
                    break;
                case (int)RSt.Action.START_REGISTER:
                    switch (terminal.currentState.ActionType)
                    {
                        case Constants.Operations.start_collect:
                            StartDeposit(CurrencyName(cash.Currency), false);
                            return;
                        case Constants.Operations.stop_collect:
                        case Constants.Operations.stop_collect_exchange:
                            ReadDeposit(out amount, 0);
                            cashAmount += amount;
                            FinishDeposit();
                            break;
                        case Constants.Operations.open_nr:
                            CashUnit.OpenCover(1);
                            break;
                        case Constants.Operations.release_cassette_a:
                            CashUnit.ReleaseCassette(1);
                            break;
                        case Constants.Operations.release_cassette_b:
                            CashUnit.ReleaseCassette(2);
                            break;
                        case Constants.Operations.dump_all_a: case Constants.Operations.dump_all_b: case Constants.Operations.dump_base_a: case Constants.Operations.dump_base_b: case Constants.Operations.dump_work_a: case Constants.Operations.dump_work_b: case Constants.Operations.dump_amount_a: case Constants.Operations.dump_amount_b:
                            CashUnit.NoteTransfer((short)(terminal.currentState.ActionType - 57));
                            break;
                        case Constants.Operations.dispense:
                            amount = cash.Amount;
                            DispenseCash(ref amount, 0, null);
                            break;
                        case Constants.Operations.inventory:
                        case Constants.Operations.inventory_dispensable:
                            StringBuilder list = new StringBuilder(1500);
                            if (terminal.currentState.ActionType == Constants.Operations.inventory)
                                CashUnit.GetInventoryList(list);
                            else
                                CashUnit.GetCashCount(CurrencyName(cash.Currency), list);
                            LoadDenominations(list, CurrencyName(cash.Currency));
                            EnqueueStatus(AuxStrings.z((int)AuxStrings.s.inventory));
                            break;
                        case Constants.Operations.dispense_exchange:
                        case Constants.Operations.dispense_pickup:
                            CashTally tally = new CashTally();
                            tally.first = true;
                            tally.cash_cnt = new StringBuilder();
                            cash.inventory.Denom.ForEach(tally.AddDenomination);
                            amount = tally.total;
                            DispenseCash(ref amount, 0, tally.cash_cnt);
                            break;
                        case Constants.Operations.reset_levels:
                            CashUnit.ResetLevels(cash.Input);
                            break;
                        case Constants.Operations.reset:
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
