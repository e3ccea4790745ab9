using System;
using System.IO;
using System.Text;
using System.Threading;
using com.renvetia.safepay.pos;
using Xunit;

public class SafePayTests
{
    class Events : SafePayListener
    {
        public int Deposit = -1;
        public void handleDeviceStatus(int status) { }
        public void handleDepositAmount(int amount) { Deposit = amount; }
        public void handleDispenseAmount(int amount) { }
        public void handleInventoryList(string list) { }
        public void handleUrgentMessage(string msg) { }
    }

    class Log : SafePayLogger
    {
        public string Last;
        public void handleLog(string msg) { Last = msg; }
    }

    static SafePayUPOS OpenUpos()
    {
        var pos = new SafePayUPOS();
        Assert.True(pos.ProtocolStart() > 0);
        pos.Execute(SafePayUPOS.Command.OPEN);
        return pos;
    }

    [Fact]
    public void UposDispensesTheChangeWrittenToItsAmountProperty()
    {
        var pos = OpenUpos();
        Assert.NotEqual(0u, (uint)pos.getProperty(SafePayUPOS.IntegerProperty.DEVICE_STATUS) & SafePayUPOS.OPEN_MODE_STATUS_BIT);
        pos.setProperty(SafePayUPOS.IntegerProperty.DISPENSE_AMOUNT, 250);
        pos.Execute(SafePayUPOS.Command.DISPENSE_CHANGE);
        Assert.Equal("200:1,50:1", pos.getProperty(SafePayUPOS.StringProperty.DISPENSE_CASH_COUNT));
        pos.setProperty(SafePayUPOS.StringProperty.OPERATOR_ID, "op7");
        Assert.Equal("op7", pos.getProperty(SafePayUPOS.StringProperty.OPERATOR_ID));
    }

    [Fact]
    public void UposRaisesTheDriverErrorOfAChangeTheStoreCannotPay()
    {
        var pos = OpenUpos();
        pos.setProperty(SafePayUPOS.IntegerProperty.DISPENSE_AMOUNT, 10000000);
        var e = Assert.Throws<SafePayException>(() => pos.Execute(SafePayUPOS.Command.DISPENSE_CHANGE));
        Assert.Equal(-3, e.ExitCode);
        Assert.Equal("API exit code: fffffffd", e.Message);
    }

    [Fact]
    public void DepositOfInsertedCashComesThroughTheEventHandler()
    {
        var sp = new SafePaySP();
        var events = new Events();
        var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("CCC_CASH_IN", file);
        Assert.True(sp.ProtocolStart() > 0);
        Assert.Equal(0, sp.Open("op", ""));
        Assert.Equal(0, sp.RegisterEventHandler(events, SafePaySP.EV_STD_MASK));
        Assert.Equal(0, sp.BeginDeposit("EUR"));
        File.WriteAllText(file, "500\n20 2\n");
        Assert.True(SpinWait.SpinUntil(() => events.Deposit == 540, 3000));
        StringBuilder cnt = new StringBuilder(256), cur = new StringBuilder(3);
        Assert.Equal(0, sp.GetDeposit(out int amount, 0, cnt, cur));
        Assert.Equal(540, amount);
        Assert.Equal("500:1,20:2", cnt.ToString());
        Assert.Equal(0, sp.EndDeposit());
    }

    [Fact]
    public void NullHandlersTurnEventsAndLoggingOffCleanly()
    {
        var sp = new SafePaySP();
        Assert.True(sp.ProtocolStart() > 0);
        Assert.Equal(0, sp.Open("op", ""));
        Assert.Equal(0, sp.RegisterEventHandler(null, SafePaySP.EV_STD_MASK));
        int amount = 50;
        Assert.Equal(0, sp.Dispense(ref amount, 0, new StringBuilder(256), new StringBuilder(3)));
        Assert.Equal(50, amount);
        sp.LogCallback(1, new Log());
        sp.LogCallback(0, null);
        var log = new Log();
        sp.LogCallback(1, log);
        Assert.True(sp.ProtocolStart() > 0);
        sp.LogCallback(0, null);
        Assert.Equal("protocol started", log.Last);
    }

    [Fact]
    public void CardPaymentGivesItsTransactionThroughTheCallback()
    {
        TPVConnector.trans_details? paid = null;
        TPVConnector.register(d => paid = d, t => { }, e => { }, m => { }, m => { }, "kiosk1");
        var pay = new Thread(() => TPVConnector.pay("77", "1250", 978));
        pay.Start();
        pay.Join();
        Assert.Equal("1250", paid.Value.amount);
        Assert.Equal(978, paid.Value.curr_code);
        Assert.NotEmpty(paid.Value.trans_id);
        Assert.NotEmpty(paid.Value.auth_num);
        Assert.EndsWith("0019", paid.Value.PAN);
    }
}
