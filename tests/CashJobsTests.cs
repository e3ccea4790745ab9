using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using App.Terminal;
using ITLlib;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The cash jobs on the CyteviaPay device (008 MitaTia over the ITLlib stand-in), handed to the
/// terminal's worker as the request processor hands them on (requestOp, requestCash, requestState).
/// </summary>
public class CashJobsTests : IClassFixture<CashJobsTests.Worker>
{
    private const string Key = @"SOFTWARE\Cytevia\CyteviaPayCS";

    public class Worker : IDisposable
    {
        private readonly AtmController controller;

        public Worker()
        {
            if (TerminalService.CurrentTerminal != null)
                SpinWait.SpinUntil(() => TerminalService.ConnectionBroken, 5000);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                key.SetValue("", "http://127.0.0.1:17180/");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Cytevia\CyteviaPay"))
                key.SetValue("", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "run"));
            TerminalService.CurrentTerminal = new SaimaPayTerminal();
            controller = new AtmController();
            controller.ClearHalt();
            new Thread(controller.RunWorker) { IsBackground = true }.Start();
            while (!TerminalService.CurrentTerminal.IdleState)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            controller.StopWorker();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                key.DeleteValue("", false);
            Terminal.enableEmv = Terminal.enableCash = true;
            Terminal.HasCash = false;
        }
    }

    private static readonly SSPUnit Notes = SSPComms.Units[0], Coins = SSPComms.Units[16];
    private static SaimaPayTerminal Terminal => TerminalService.CurrentTerminal;

    /// <summary>Runs one job (Action 1: ActionType 2 cash payment, 4 cash refund; Action 3: the register operations).</summary>
    private static TransactionState[] Run(int action, int actionType, TransactionRecord op = null, DispenserState cash = null)
    {
        TransactionState old;
        while (Terminal.StatEntries.TryDequeue(out old)) { }
        Terminal.requestOp = op ?? new TransactionRecord();
        Terminal.requestCash = cash ?? new DispenserState { Currency = 978 };
        Terminal.requestState.Action = action;
        Terminal.requestState.ActionType = actionType;
        Terminal.requestState.Id++;
        for (int i = 0; i < 100 && (Terminal.currentState.Id != Terminal.requestState.Id || Terminal.currentState.Action != 0); i++)
            Thread.Sleep(50);
        return Terminal.StatEntries.ToArray();
    }

    /// <summary>The replies a unit has still to give to its polls; read and changed under the unit's lock.</summary>
    internal static Queue<byte[]> Replies(SSPUnit unit)
    {
        return (Queue<byte[]>)typeof(SSPUnit).GetField("events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(unit);
    }

    private static int Pending(SSPUnit unit)
    {
        lock (unit) return Replies(unit).Count;
    }

    /// <summary>Sets the stored levels, once the units have reported the last job's payouts.</summary>
    private static void Store(int[] notes, int[] coins)
    {
        SpinWait.SpinUntil(() => Pending(Notes) + Pending(Coins) == 0, 3000);
        lock (Notes) notes.CopyTo(Notes.Stored, 0);
        lock (Coins) coins.CopyTo(Coins.Stored, 0);
    }

    [Fact]
    public void CashPaymentOfMoreThanThePriceGivesTheChange()
    {
        Store(new[] { 1, 0, 0, 0 }, new[] { 0, 0, 0, 0, 0, 1 });
        Notes.Inserted.Enqueue(2000);
        TransactionState[] answers = Run(1, 2, new TransactionRecord { Amount = 1300, Currency = 978, Input = 2, BillNumber = "7" });
        Assert.Equal(new[] { 0, 0, 1, 0 }, Notes.Stored);
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, Coins.Stored);
        Assert.Contains(answers, a => a.AmountCash == 2000 && a.AmountCashDispense == 700);
    }

    [Fact]
    public void FailedChangeOfARecoveredPaymentGivesBackTheRestOfTheCash()
    {
        // 200 of the change was paid before the restart; the other 500 cannot be paid from 1000 and 200s
        Store(new[] { 0, 1, 0, 0 }, new[] { 0, 0, 0, 0, 0, 4 });
        Notes.Inserted.Enqueue(2000);
        const BindingFlags all = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        typeof(AtmController).GetField("cashAmount", all).SetValue(null, 0);
        typeof(AtmController).GetField("totalAmount", all).SetValue(null, 1300);
        object currency = typeof(AtmController).GetMethod("CurrencyName", all).Invoke(null, new object[] { 978 });
        typeof(AtmController).GetMethod("RunDispenseCycle", all).Invoke(new AtmController(), new object[] { 1300, currency, true, 0, 200 });
        Assert.Equal(new[] { 0, 0, 1, 0 }, Notes.Stored);
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, Coins.Stored);
    }

    [Fact]
    public void CashRefundPaysTheAmount()
    {
        Store(new[] { 0, 1, 0, 0 }, new[] { 0, 0, 0, 0, 0, 0 });
        TransactionState[] answers = Run(1, 4, new TransactionRecord { Amount = 1000, Currency = 978, Input = 2, BillNumber = "7" });
        Assert.Equal(new[] { 0, 0, 0, 0 }, Notes.Stored);
        Assert.Equal(1000, answers.Single().AmountCashDispense);
    }

    [Fact]
    public void StopOfACashInGivesBackWhatWasInserted()
    {
        Store(new[] { 0, 0, 0, 0 }, new[] { 0, 0, 0, 0, 0, 0 });
        Run(3, 51);
        Notes.Inserted.Enqueue(1000);
        SpinWait.SpinUntil(() => Notes.Level(1000) == 1, 3000);
        Assert.Equal(1, Notes.Level(1000));
        Run(3, 52);
        Assert.Equal(new[] { 0, 0, 0, 0 }, Notes.Stored);
    }

    [Fact]
    public void CashCountReadsTheStoredLevels()
    {
        Store(new[] { 0, 0, 3, 0 }, new[] { 0, 0, 0, 0, 0, 7 });
        Run(3, 72);
        Assert.Equal(3, Terminal.inventory.Denom.Single(d => d.Value == 2000).Num);
        Assert.Equal(7, Terminal.inventory.Denom.Single(d => d.Value == 200).Num);
        Assert.Equal(0, Terminal.inventory.Denom.Single(d => d.Value == 500).Num);
    }

    [Fact]
    public void DispenseOfMoreThanIsStoredPaysNothingAndOfWhatIsStoredPaysIt()
    {
        Store(new[] { 1, 0, 0, 0 }, new[] { 0, 0, 0, 0, 0, 1 });
        Run(3, 66, null, new DispenserState { Currency = 978, Amount = 900 });
        Assert.Equal(new[] { 1, 0, 0, 0 }, Notes.Stored);
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 1 }, Coins.Stored);
        Run(3, 66, null, new DispenserState { Currency = 978, Amount = 700 });
        Assert.Equal(new[] { 0, 0, 0, 0 }, Notes.Stored);
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, Coins.Stored);
    }

    [Fact]
    public void PickupPaysOutTheListedNotes()
    {
        Store(new[] { 0, 2, 0, 0 }, new[] { 0, 0, 0, 0, 0, 0 });
        DenominationSet listed = new DenominationSet();
        listed.Denom.Add(new Denomination(1000, 2, 1));
        Run(3, 73, null, new DispenserState { Currency = 978, inventory = listed });
        Assert.Equal(new[] { 0, 0, 0, 0 }, Notes.Stored);
    }
}
