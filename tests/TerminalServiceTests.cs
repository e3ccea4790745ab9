using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App.Terminal;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

public class TerminalServiceTests : IClassFixture<TerminalServiceTests.Running>
{
    public class Running : IDisposable
    {
        private const string Key = @"SOFTWARE\Cytevia\CyteviaPayCS";
        private readonly TerminalService service = new TerminalService();
        private TcpClient client;
        internal SslStream Stream;

        /// <summary>Runs the terminal's installer (stubs/terminal/seed.sh) with the arguments given.</summary>
        internal static void Seed(string arguments)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "terminal", "seed.sh")))
                root = Path.GetDirectoryName(root);
            Process.Start("bash", Path.Combine(root, "stubs", "terminal", "seed.sh") + arguments).WaitForExit();
        }

        public Running()
        {
            Seed(" 17140");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                key.SetValue("port", "17140");
            service.StartService();
            Connect();
        }

        /// <summary>Connects as a new client; the service takes it once the last one has gone.</summary>
        internal void Connect()
        {
            client = new TcpClient("127.0.0.1", 17140) { ReceiveTimeout = 10000 };
            Stream = new SslStream(client.GetStream(), false, (s, c, ch, e) => true);
            Stream.AuthenticateAsClient("SydaRoCSService");
        }

        /// <summary>Ends the sending side, as a client that has gone, then connects anew.</summary>
        internal void Reconnect()
        {
            TcpClient old = client;
            old.Client.Shutdown(SocketShutdown.Send);
            Connect();
            old.Close();
        }

        public void Dispose()
        {
            // a client that left before (Reconnect) has set it already; the next fixture waits for this close
            TerminalService.ConnectionBroken = false;
            client.Close();
            service.StopService();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                key.SetValue("port", "1714");
        }
    }

    private readonly Running running;
    private SslStream stream => running.Stream;

    public TerminalServiceTests(Running running)
    {
        this.running = running;
    }

    private void Send(string message)
    {
        byte[] data = Encoding.ASCII.GetBytes(message);
        stream.Write(data, 0, data.Length);
        Thread.Sleep(200);
    }

    private JToken Ask(string request)
    {
        Send(request);
        StringBuilder answer = new StringBuilder();
        int depth = 0;
        Stopwatch clock = Stopwatch.StartNew();
        do
        {
            Assert.True(clock.ElapsedMilliseconds < 10000, "no answer");
            int b = stream.ReadByte();
            depth += b == '{' ? 1 : b == '}' ? -1 : 0;
            if (depth > 0 || b == '}')
                answer.Append((char)b);
        }
        while (depth > 0 || answer.Length == 0);
        return JToken.Parse(answer.ToString());
    }

    [Fact]
    public void InvalidOrMissingFieldsGetTheErrorAnswer()
    {
        Assert.Equal("MSG102", (string)Ask("{\"requestop\":{\"type\":1}}")["status"]);
        Assert.Equal("MSG102", (string)Ask("{\"action_name\":\"sleep\"}")["status"]);
        Assert.Equal("MSG102", (string)Ask("{\"action_name\":\"requestop\"}")["status"]);
        Assert.Equal("MSG102", (string)Ask("{\"action_name\":\"requestop\",\"requestop\":{\"type\":1,\"amount\":100,\"currency\":978,\"input\":1}}")["status"]);
        Assert.Equal("MSG102", (string)Ask("{\"action_name\":\"requestop\",\"requestop\":{\"type\":3,\"date\":\"31-13-2024\"}}")["status"]);
        Assert.Equal("MSG102", (string)Ask("{\"action_name\":\"registerop\",\"registerop\":{\"register_optype\":4,\"register_subtype\":3}}")["status"]);
        Assert.Equal("MSG102", (string)Ask("{\"action_name\":\"registerpayment\",\"registerpayment\":{\"inout\":1}}")["status"]);
    }

    [Fact]
    public void MalformedMessageDoesNotStopTheSession()
    {
        Send("this is not json");
        Assert.Equal("MSG102", (string)Ask("{\"action_name\":\"sleep\"}")["status"]);
        Send("{\"action_name\":}");
        Assert.Equal("MSG102", (string)Ask("{\"action_name\":\"sleep\"}")["status"]);
    }

    [Fact]
    public void MessageSplitAcrossReadsIsAnswered()
    {
        Send("{\"action_name\":");
        Assert.Equal("MSG102", (string)Ask("\"sleep\"}")["status"]);
    }

    [Fact]
    public void ClientThatLeavesMakesRoomForTheNext()
    {
        running.Reconnect();
        Assert.Equal("MSG102", (string)Ask("{\"action_name\":\"sleep\"}")["status"]);
    }

    [Fact]
    public void ResetClearsTheRecoveredCardAmount()
    {
        ExchangeRequest op = new ExchangeRequest { AmountEmv = 500 };
        op.Reset();
        Assert.Equal(0, op.AmountEmv);
    }

    [Fact]
    public void RequestHandedOnReachesTheWorker()
    {
        // reset levels (ActionType 74): the processor takes the next request only once the worker has taken this one
        Send("{\"action_name\":\"registerop\",\"registerop\":{\"register_optype\":11}}");
        string status = "MSG100";
        for (int i = 0; i < 50 && status == "MSG100"; i++)
            status = (string)Ask("{\"action_name\":\"sleep\"}")["status"];
        Assert.Equal("MSG102", status);
    }

    [Fact]
    public void RequestsTheTerminalCannotServeAreRefused()
    {
        // no cash unit is configured, and no payment runs to register into (the refusals' status codes are hidden strings)
        Assert.Equal("", (string)Ask("{\"action_name\":\"requestop\",\"requestop\":{\"type\":1,\"amount\":100,\"currency\":978,\"input\":2,\"billnumber\":\"B1\",\"haveCash\":1}}")["status"]);
        Assert.Equal("", (string)Ask("{\"action_name\":\"registerpayment\",\"registerpayment\":{\"inout\":0}}")["status"]);
    }
}
