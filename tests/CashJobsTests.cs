using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App.Terminal;
using ITLlib;
using Microsoft.Win32;
using Xunit;

// The cash jobs of the terminal service on the CyteviaPay device (008 MitaTia over the ITLlib stand-in),
// asked for over TLS as a client does. Each test starts the service afresh and runs one job: the
// answers and status texts are hidden, so what a job did is read from the device's stored levels.
[Collection("Terminal service")]
public class CashJobsTests : IDisposable
{
    private const string Key = @"SOFTWARE\Cytevia\CyteviaPayCS";
    private static readonly SSPUnit Notes = SSPComms.Units[0], Coins = SSPComms.Units[16];
    private static int port = 17150;
    private readonly TerminalService service = new TerminalService();
    private readonly TcpClient client;
    private readonly SslStream stream;

    public CashJobsTests()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "terminal", "seed.sh")))
            root = Path.GetDirectoryName(root);
        Process.Start("bash", Path.Combine(root, "stubs", "terminal", "seed.sh") + " " + ++port).WaitForExit();
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            key.SetValue("", "http://127.0.0.1:17180/");
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Cytevia\CyteviaPay"))
            key.SetValue("", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "run"));
        service.StartService();
        client = new TcpClient("127.0.0.1", port);
        stream = new SslStream(client.GetStream(), false, (s, c, ch, e) => true);
        stream.AuthenticateAsClient("SydaRoCSService");
        Thread.Sleep(port == 17151 ? 3000 : 500);
    }

    public void Dispose()
    {
        client.Close();
        service.StopService();
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
        {
            key.SetValue("port", "1714");
            key.DeleteValue("", false);
        }
    }

    private void Register(int type, int subtype, string more)
    {
        byte[] data = Encoding.ASCII.GetBytes("{\"action_name\":\"registerop\",\"registerop\":{\"register_optype\":" + type
            + ",\"register_subtype\":" + subtype + ",\"register_currency\":978" + more + "}}");
        stream.Write(data, 0, data.Length);
        for (int i = 0; i < 30 && (Notes.Stored.Sum() > 0 || Coins.Stored.Sum() > 0); i++)
            Thread.Sleep(100);
    }

    private static void Store(int[] notes, int[] coins)
    {
        lock (Notes) notes.CopyTo(Notes.Stored, 0);
        lock (Coins) coins.CopyTo(Coins.Stored, 0);
    }

    [Fact]
    public void DispenseOfMoreThanIsStoredPaysNothingAndOfWhatIsStoredPaysIt()
    {
        Store(new[] { 1, 0, 0, 0 }, new[] { 0, 0, 0, 0, 0, 1 });
        Register(5, 0, ",\"register_amount\":900");
        Assert.Equal(new[] { 1, 0, 0, 0 }, Notes.Stored);
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 1 }, Coins.Stored);
        Register(5, 0, ",\"register_amount\":700");
        Assert.Equal(new[] { 0, 0, 0, 0 }, Notes.Stored);
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, Coins.Stored);
    }

    [Fact]
    public void PickupPaysOutTheListedNotes()
    {
        Store(new[] { 0, 2, 0, 0 }, new[] { 0, 0, 0, 0, 0, 0 });
        Register(10, 1, ",\"register_inventory\":{\"currency\":978,\"denominations\":[{\"denom\":1000,\"denomCount\":2}]}");
        Assert.Equal(new[] { 0, 0, 0, 0 }, Notes.Stored);
    }
}
