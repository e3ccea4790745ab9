extern alias talsatec;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using App.Dialogs;
using Newtonsoft.Json.Linq;
using talsatec::TalsaTec;
using Xunit;

public class TalsaTecTests
{
    static JToken Reply(string request)
    {
        Service.queueJTokenIn.Enqueue(JToken.Parse(request));
        JToken reply = null;
        for (int i = 0; i < 100 && !Service.queueJTokenOut.TryDequeue(out reply); i++)
            Thread.Sleep(50);
        return reply;
    }

    // Main's replies are the client library's (PaymentBridge), which needs WPF to load.
    [WpfFact]
    public void WorkerThreadTurnsRequestsIntoTheRequestStateOrAStatus()
    {
        Service.log = new FileOut("TalsaTecTests.log");
        Service.objThread = new ObjThreadSafe();
        Main main = new Main();
        Thread worker = new Thread(main.WorkerThread) { IsBackground = true };
        worker.Start();
        try
        {
            Assert.True(JToken.DeepEquals(PaymentBridge.setStatusErrorInputParam(), Reply(@"{""action"":""oper"",""oper"":{""type"":1,""amount"":500,""currency"":978,""input"":1}}")));
            Assert.True(JToken.DeepEquals(PaymentBridge.setStatusErrorInputParam(), Reply(@"{""action"":""cash"",""cash"":{""type"":9,""input"":1,""inventory"":{""currency"":978}}}")));

            Service.queueJTokenIn.Enqueue(JToken.Parse(@"{""action"":""oper"",""oper"":{""type"":1,""amount"":500,""currency"":978,""input"":2,""auto"":1,""bill_num"":""B1"",""user"":""ana""}}"));
            for (int i = 0; i < 100 && Service.objThread.requestState.Id == 0; i++)
                Thread.Sleep(50);
            Assert.Equal(1, Service.objThread.requestState.Id);
            Assert.Equal(ObjThread.ACTIONS.EMV, Service.objThread.requestState.Action);
            Assert.Equal(ObjThread.ACTIONTYPE.AUTO_PAY, Service.objThread.requestState.ActionType);
            Assert.Equal(new object[] { 500, 978, 2, "B1", true, "ana" }, new object[] { Service.objThread.requestOp.Amount, Service.objThread.requestOp.Currency, Service.objThread.requestOp.Input, Service.objThread.requestOp.BillNumber, Service.objThread.requestOp.AutoExchange, Service.objThread.User });

            Service.objThread.requestToCurrent();
            Assert.True(JToken.DeepEquals(PaymentBridge.setStatusBusy(), Reply(@"{""action"":""oper"",""oper"":{""type"":3,""date"":""2024-05-01""}}")));
        }
        finally
        {
            main.shutdown();
            Assert.True(worker.Join(5000));
        }
    }

    /// <summary>Starts Main's printer thread on the folder given, with a print program that succeeds.</summary>
    static Thread StartPrinter(string folderIn, out Main main)
    {
        Main.gsPrintFolder = folderIn;
        Main.gsPrintExecutable = "/bin/true";
        Service.log = new FileOut("TalsaTecTests.log");
        main = new Main();
        Thread printer = new Thread(main.PrinterThread) { IsBackground = true };
        printer.Start();
        return printer;
    }

    [Fact]
    public void PrinterThreadPrintsEachPairAndDropsALoneOk()
    {
        string print = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Print");
        string folderIn = print + @"\in", backup = print + @"\backup";
        Directory.CreateDirectory(folderIn);
        Directory.CreateDirectory(backup);
        File.WriteAllText(Path.Combine(folderIn, "a.OK"), "");
        File.WriteAllText(Path.Combine(folderIn, "a.pdf"), "");
        File.WriteAllText(Path.Combine(folderIn, "b.OK"), "");
        Main main;
        Thread printer = StartPrinter(folderIn, out main);
        for (int i = 0; i < 100 && Directory.GetFiles(folderIn).Length > 0; i++)
            Thread.Sleep(50);
        main.shutdown();
        Assert.True(printer.Join(5000));

        Assert.Empty(Directory.GetFiles(folderIn));
        Assert.Single(Directory.GetFiles(backup, "a*.OK"));
        Assert.Single(Directory.GetFiles(backup, "a*.pdf"));
        Directory.Delete(Path.GetDirectoryName(print), true);
    }

    [Fact]
    public void PrinterThreadWaitsForItsFolderAndDropsAMarkerItCannotBackUp()
    {
        string print = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Print");
        string folderIn = print + @"\in";
        Main main;
        Thread printer = StartPrinter(folderIn, out main);
        Thread.Sleep(300);
        Directory.CreateDirectory(folderIn);
        File.WriteAllText(Path.Combine(folderIn, "a.pdf"), "");
        File.WriteAllText(Path.Combine(folderIn, "a.OK"), "");
        for (int i = 0; i < 100 && Directory.GetFiles(folderIn, "*.OK").Length > 0; i++)
            Thread.Sleep(50);
        main.shutdown();
        Assert.True(printer.Join(5000));

        Assert.Empty(Directory.GetFiles(folderIn, "*.OK"));
        Directory.Delete(Path.GetDirectoryName(print), true);
    }

    [Fact]
    public void ReceiveReadsARequestSentInTwoParts()
    {
        TerminalServiceTests.Running.Seed("");
        X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        X509Certificate2 certificate = store.Certificates.Find(X509FindType.FindBySubjectName, "SydaRoCSService", false)[0];
        store.Close();

        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        TcpClient served = listener.AcceptTcpClient();
        listener.Stop();
        SslStream clientStream = new SslStream(client.GetStream(), false, (s, c, ch, e) => true);
        SslStream servedStream = new SslStream(served.GetStream());
        var authenticated = servedStream.AuthenticateAsServerAsync(certificate);
        clientStream.AuthenticateAsClient("SydaRoCSService");
        authenticated.Wait();

        while (Service.queueJTokenIn.TryDequeue(out _)) { }
        SocketThread sock = new SocketThread();
        Thread receiver = new Thread(() => sock.receive(served, servedStream)) { IsBackground = true };
        receiver.Start();
        foreach (string part in new[] { @"{""action"":""oper"",""oper"":{", @"""type"":3}}" })
        {
            byte[] data = Encoding.ASCII.GetBytes(part);
            clientStream.Write(data, 0, data.Length);
            Thread.Sleep(200);
        }
        JToken request = null;
        for (int i = 0; i < 100 && !Service.queueJTokenIn.TryDequeue(out request); i++)
            Thread.Sleep(50);
        sock.shutdownSockIn();
        client.Close();
        served.Close();

        Assert.Equal(3, (int?)request?["oper"]?["type"]);
    }
}
