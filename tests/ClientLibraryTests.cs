using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using App.Dialogs;
using MimeVio;
using Newtonsoft.Json.Linq;
using Xunit;

// The client library's classes hold fields and signatures of WPF types (PaymentBridge.form, ZenviTia.PaymentForm,
// TerminalConfig.contactlessImage, PaymentBridge.ConvertImage), so a runtime without WPF cannot load them: Mono has no
// PresentationFramework. These tests run where WPF is installed (.NET Framework on Windows) and are skipped elsewhere.
public class WpfFactAttribute : FactAttribute
{
    public WpfFactAttribute()
    {
        if (Type.GetType("System.Windows.Window, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35", false) == null)
            Skip = "the client library needs WPF (PresentationFramework), which this runtime lacks";
    }
}

public class ClientLibraryTests
{
    class Recorder : MimeVioCallbacks
    {
        public List<string> Calls = new List<string>();
        public void handleCollectCallback(int amount) { Calls.Add("collect " + amount); }
        public void handleInventoryCallback(Denomination[] inventory) { Calls.Add("inventory " + inventory.Length); }
        public void handleTicketOKCallback(Ticket ticket) { Calls.Add("ticket"); }
        public void handleErrorCallback(Message status) { Calls.Add("error " + status); }
        public void handleUrgentMessage(string msg) { Calls.Add("urgent " + msg); }
        public void handleTotalsCallback(Total t) { Calls.Add("totals"); }
        public void handleCSWSCallback(string json) { Calls.Add("csws " + json); }
        public void handleButtonPressed(int button) { Calls.Add("button " + button); }
    }

    static ZenviTia Library(Recorder recorder, int flags)
    {
        var library = new ZenviTia();
        library.register(recorder, flags);
        return library;
    }

    [WpfFact]
    public void TicketParsesTheTerminalReplyAndAcceptsOnlyStatusZero()
    {
        var ticket = new Ticket();
        Assert.True(ticket.ParseResponse(JToken.Parse(@"{""trans_id"":""T1"",""auth_num"":""A7"",""arc"":""00"",""bin"":""4000"",
            ""ddf"":""D"",""hcp"":""H"",""set"":""S1"",""amount_total"":""1250"",""date"":""05/03/2024 10:20:30+01:00"",""status"":""0""}")));
        Assert.Equal(new[] { "T1", "A7", "00", "4000", "D", "H", "S1", "1250", "05/03/2024 10:20:30+01:00" },
            new[] { ticket.trans_id, ticket.auth_num, ticket.AuthResponseCode, ticket.CardBin, ticket.DynamicDataFlag, ticket.HostCode, ticket.Setting, ticket.amount_total, ticket.date });

        var denied = new Ticket();
        Assert.False(denied.ParseResponse(JToken.Parse(@"{""date"":""2024-03-05"",""status"":""1""}")));
        Assert.Equal("", denied.date);
    }

    [WpfFact]
    public void TotalReadsEachBankAndWritesItsLines()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var total = new Total(JToken.Parse(@"{""date"":""bad"",""numBanks"":2,""banks"":[
            {""bankCode"":""CASH"",""fuc"":"""",""numPayments"":""3"",""amountPayments"":""1250"",""numRefunds"":""1"",""amountRefunds"":""200""},
            {""bankCode"":""B1"",""fuc"":""F9"",""numPayments"":""1"",""amountPayments"":""500"",""numRefunds"":""0"",""amountRefunds"":""0""}]}"));
        Assert.False(total.isEmpty);
        Assert.Equal(2, total.numBanks);
        string text = total.ToString(false);
        Assert.Contains("txtEfectivo\t\ttxtPagos\t3", text);
        Assert.Contains("txtValorPagos\t12.5€", text);
        Assert.Contains("txtValorDevoluciones\t2€", text);
        Assert.Contains("txtBanco\tB1", text);
        Assert.Contains("FUC: F9", text);

        var empty = new Total(JToken.Parse(@"{""numBanks"":0,""banks"":[]}"));
        Assert.True(empty.isEmpty);
        Assert.EndsWith("txtNoHayOperaciones", empty.ToString());
    }

    [WpfFact]
    public void PaymentRequestCarriesTheOperationAndItsExchangeMode()
    {
        Library(new Recorder(), 0);
        var operation = new PaymentOperation("B-17", 978, 1250, "PAY") { input = 2, ticketText = "who@x" };
        string request = operation.toString(false);
        Assert.Equal(2, operation.autoOK);
        foreach (string part in new[] { "PAY", "2who@x", "1250", "978B-17" })
            Assert.Contains(part, request);
        operation.toString(true);
        Assert.Equal(1, operation.autoOK);
    }

    [WpfFact]
    public void JsonHelpersFallBackOnMissingOrWrongValues()
    {
        JToken token = JToken.Parse(@"{""n"":5,""o"":{""a"":1},""list"":[1,2]}");
        Assert.Equal(5, PaymentBridge.getT2Int(token, "n"));
        Assert.Equal(-1, PaymentBridge.getT2Int(token, "o"));
        Assert.Equal("", PaymentBridge.getT2String(token, "o"));
        Assert.Null(PaymentBridge.getT2String(token, "missing"));
        Assert.Equal(2, PaymentBridge.getT2StringArray(token, "list").Count);
        Assert.Same(token, PaymentBridge.setInt2Token(token["o"], "b", 7));
        Assert.Equal(7, PaymentBridge.getT2Int(PaymentBridge.getT2Token(token, "o"), "b"));
    }

    [WpfFact]
    public void CallbacksReachTheClientOnlyForTheFlagsItRegistered()
    {
        var recorder = new Recorder();
        Library(recorder, 1 << PaymentBridge.ButtonFlags.ErrorFlag);
        PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
        PaymentBridge.RaiseUrgentMessage("u");
        PaymentBridge.RaiseCollectCallback(5);
        Assert.Equal(new[] { "error CASH_ERROR" }, recorder.Calls);

        recorder.Calls.Clear();
        Library(recorder, 0xFF);
        PaymentBridge.RaiseInventoryCallback(new[] { new Denomination(500, 2), null });
        PaymentBridge.RaiseButtonPressed(4);
        Assert.Equal(new[] { "inventory 1", "button 4" }, recorder.Calls);
        Assert.Equal(Message.CASH_ERROR, PaymentBridge.LastMessage);
    }

    [WpfFact]
    public void CallsAnswerBadArgumentsAndBusyBeforeAnyScreen()
    {
        var recorder = new Recorder();
        ZenviTia library = Library(recorder, 0xFF);
        Assert.Equal(Message.INVALID_PARAMETER, library.releaseCassette(3));
        Assert.Equal(Message.INVALID_PARAMETER, library.dumpNotes(0));
        Assert.Equal(Message.INVALID_PARAMETER, library.refund("T1", "not a date", "B1", 100, 978, 2));
        Assert.Contains("error INVALID_PARAMETER", recorder.Calls);

        Assert.Equal(Message.OK, library.pay("B1", 978, 0, "who"));
        library.threadPay.Join();
        Assert.False(library.IsBusy);
        Assert.Null(ZenviTia.PaymentForm);

        library.IsBusy = true;
        Assert.Equal(Message.SAIMAPAYLIB_IS_BUSY, library.pay("B1", 978, 100, "who"));
        Assert.Equal(Message.SAIMAPAYLIB_IS_BUSY, library.getTotal(""));
        Assert.Equal(Message.SAIMAPAYLIB_IS_BUSY, library.releaseCassette(1));
    }

    [WpfFact]
    public void RefusedCallsLeaveTheBusyFlagAsItWas()
    {
        ZenviTia library = Library(new Recorder(), 0xFF);
        Assert.Equal(Message.INVALID_PARAMETER, library.printTrans("T1", "not a date"));
        Assert.False(library.IsBusy);

        library.IsBusy = true;
        Assert.Equal(Message.SAIMAPAYLIB_IS_BUSY, library.startCollect());
        library.stopCollect();
        Assert.True(library.IsBusy);
    }

    [Fact]
    public void ReusedOperationOwesItsNewAmountInFull()
    {
        var operation = new PaymentOperation("B-17", 978, 1000, "PAY") { amount_cash = 400, amount_emv = 300 };
        operation.ResetAll();
        operation.amount_total = 1000;
        Assert.Equal(10.0, operation.getRemaining());
    }

    [WpfFact]
    public void TotalsFileWritesEachBankOnItsOwnLine()
    {
        ZenviTia library = Library(new Recorder(), 0);
        library.TicketPath = Path.GetTempFileName();
        PaymentBridge.totals = new Total(JToken.Parse(@"{""date"":""2024-03-05"",""numBanks"":2,""banks"":[
            {""bankCode"":""B0"",""fuc"":""F1"",""numPayments"":""3"",""amountPayments"":""1250"",""numRefunds"":""1"",""amountRefunds"":""200""},
            {""bankCode"":""B1"",""fuc"":""F9"",""numPayments"":""1"",""amountPayments"":""500"",""numRefunds"":""0"",""amountRefunds"":""0""}]}"));
        try
        {
            library.createFileTicket();
            Assert.Contains("200" + Environment.NewLine + "B1", File.ReadAllText(library.TicketPath));
        }
        finally
        {
            PaymentBridge.totals = null;
            File.Delete(library.TicketPath);
        }
    }
}
