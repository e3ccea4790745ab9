using System.IO;
using System.Text;
using System.Threading;
using com.CyteviaPay.Lib;
using com.SydaRo.Lib;
using ITLlib;
using Microsoft.Win32;
using Xunit;

public class CyteviaPayTests
{
    private class Listener : MitaTiaListener
    {
        internal int Deposited = -1;
        public void handleDepositAmount(int depositedAmount) { Deposited = depositedAmount; }
        public void handleDeviceStatus(int value) { }
        public void handleDispenseAmount(int pDispensedAmount) { }
        public void handleDispensingAmount(int DispensedAmount, int DispensedNoteTypes, int DispenseType) { }
        public void handleInventoryList(string cashStatus) { }
        public void handleUrgentMessage(string urgentMessage) { }
        public void handleInfo(string message) { }
    }

    private static readonly Listener Events = new Listener();
    private static readonly SSPUnit Notes = SSPComms.Units[0], Coins = SSPComms.Units[16];
    private static readonly MitaTia Cash = Start();

    private static MitaTia Start()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "run");
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Cytevia\CyteviaPay"))
        {
            key.SetValue("", dir);
        }
        MitaTia cash = new MitaTia();
        Assert.Equal(1, cash.ProtocolStart());
        Assert.Equal(0, cash.RegisterEventHandler(Events, 1 << 2));
        return cash;
    }

    private static void Store(SSPUnit unit, params int[] levels)
    {
        lock (unit)
        {
            levels.CopyTo(unit.Stored, 0);
        }
    }

    private static int Collect(int expected)
    {
        int amount = 0;
        for (int i = 0; i < 100 && amount != expected; i++)
        {
            Thread.Sleep(50);
            Cash.Deposit(out amount, new StringBuilder(), new StringBuilder(3));
        }
        StringBuilder units = new StringBuilder(), country = new StringBuilder(3);
        Assert.Equal(0, Cash.GetDeposit(out amount, 0, units, country));
        Assert.Equal("EUR", country.ToString());
        return amount;
    }

    [Fact]
    public void DepositCreditsTheInsertedNoteAndCoinAndTheNextDepositStartsFromZero()
    {
        Store(Notes, 0, 0, 0, 0);
        Store(Coins, 0, 0, 0, 0, 0, 0);
        Assert.Equal(0, Cash.BeginDeposit("EUR", true));
        Notes.Inserted.Enqueue(500);
        Notes.Inserted.Enqueue(700);
        Coins.Inserted.Enqueue(200);
        Assert.Equal(700, Collect(700));
        Assert.Equal(700, Events.Deposited);
        Assert.Equal(1, Notes.Level(500));
        Assert.Equal(1, Coins.Level(200));

        Assert.Equal(0, Cash.BeginDeposit("EUR", true));
        Coins.Inserted.Enqueue(100);
        Assert.Equal(100, Collect(100));
    }

    private static void Report(SSPUnit unit, params byte[] reply)
    {
        lock (unit)
        {
            CashJobsTests.Replies(unit).Enqueue(reply);
        }
    }

    [Fact]
    public void AnEventAfterAFraudAttemptInOnePollReplyIsRead()
    {
        Assert.Equal(0, Cash.BeginDeposit("EUR", true));
        Report(Notes, 0xE6, 1, 0, 0, 0, 0, (byte)'E', (byte)'U', (byte)'R', 0xEE, 1);
        Report(Coins, 0xE6, 1, 0, 0, 0, 0, (byte)'E', (byte)'U', (byte)'R', 0xDF, 200, 0, 0, 0, (byte)'E', (byte)'U', (byte)'R');
        Assert.Equal(700, Collect(700));
    }

    [Fact]
    public void DispensePaysFromTheStoredNotesAndCoinsAndFailsWhenTheyFallShort()
    {
        Store(Notes, 0, 1, 0, 0);
        Store(Coins, 0, 0, 2, 1, 0, 0);
        StringBuilder units = new StringBuilder(), country = new StringBuilder(3);
        int amount = 1090;
        Assert.Equal(0, Cash.Dispense(ref amount, 0, units, country));
        Assert.Equal(new[] { 0, 0, 0, 0 }, Notes.Stored);
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, Coins.Stored);

        Store(Coins, 0, 0, 0, 4, 0, 0);
        amount = 250;
        Assert.Equal(-3, Cash.Dispense(ref amount, 0, units, country));
        Assert.Equal(4, Coins.Level(50));
    }

    [Fact]
    public void InventoryListsTheStoredDenominations()
    {
        Store(Notes, 0, 0, 3, 0);
        Store(Coins, 0, 0, 0, 0, 0, 7);
        StringBuilder inventory = new StringBuilder();
        Assert.Equal(0, Cash.GetInventoryList(inventory));
        Assert.Contains("2000", inventory.ToString());
        Assert.Contains("200", inventory.ToString().Replace("2000", ""));
        Assert.DoesNotContain("5000", inventory.ToString());
    }

    [Fact]
    public void AnotherCurrencyIsRefused()
    {
        Assert.Equal(-2, Cash.BeginDeposit("USD", true));
        Assert.Equal(-2, Cash.GetCashCount("USD", new StringBuilder()));
    }
}
