/*
 * Runs a Windows service that accepts one TLS client at a time on TCP port 1714 and bridges it to
 * worker threads through two JSON token queues. Each round of the main loop starts the worker,
 * printer and operation threads, then listens, authenticates each connection with a machine-store
 * server certificate and a client-certificate check, and starts receive, send and keepalive
 * threads for it. SocketThread's receiver cuts incoming ASCII text into brace-balanced JSON
 * objects and enqueues them on queueJTokenIn, while its sender drains queueJTokenOut as
 * newline-terminated JSON. The sender and the keepalive share the streamWrite lock, and each send
 * postpones the next keepalive. Shutdown works through static flags that sleep loops poll.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Security.Authentication;
using System.Windows;
using System.Net.NetworkInformation;
using TalsaTec;
using Newtonsoft.Json.Linq;


namespace TalsaTec
{
    /// <summary>
    /// Subclass whose only addition is making TcpListener's protected Active property public, so
    /// main can end a session once the listener has been stopped.
    /// </summary>
    public class TcpListenerEx : TcpListener
    {
        public TcpListenerEx(IPEndPoint localEP) : base(localEP) { }
        public TcpListenerEx(IPAddress localaddr, int port) : base(localaddr, port) { }
        /// <summary>
        /// True between Start and Stop of the listener; read-only here.
        /// </summary>
        public Boolean Active
        {
            get { return base.Active; }
        }
    }

    public class Service : ServiceBase
    {
        public static string contentReceived = string.Empty;
        /// <summary>
        /// Polled by the accept wait, the session wait, the serving loop and the outer do loop in
        /// main, so setting it ends all of them at their next check.
        /// </summary>
        internal static bool shutDown = false;
        /// <summary>
        /// Ends the keepalive loop. keepalive resets it to false on entry, and any failed write
        /// sets it to true.
        /// </summary>
        internal static bool stopKeepalive = false;
        /// <summary>
        /// Set by restartTimer on sender activity; while it stays set, keepalive keeps sleeping in
        /// 500 ms steps instead of writing.
        /// </summary>
        internal static bool resetTimer = false;
        /// <summary>
        /// Lock taken around every SslStream.Write from the sender and from keepalive, so a
        /// keepalive byte cannot land inside a JSON message.
        /// </summary>
        internal static readonly object streamWrite = new object();
        internal static SocketThread sock;
        internal WorkerOperation WOperation;
        /// <summary>
        /// Incoming queue filled by SocketThread.receive with one JToken per complete JSON object.
        /// The outgoing queue below is drained by SocketThread.send; both are emptied when a new
        /// client connects.
        /// </summary>
        public static ConcurrentQueue<JToken> queueJTokenIn = new ConcurrentQueue<JToken>();
        public static ConcurrentQueue<JToken> queueJTokenOut = new ConcurrentQueue<JToken>();
		public static System.Net.Sockets.Socket handleSend;
        public static ObjThreadSafe objThread = null;
        public static SslStream streamP = null;
        // CORE
        private Main mainService;
        public static FileOut log;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Builds the shared SocketThread, which opens its own log file, plus the main and
        /// operation workers; nothing runs until OnStart.
        /// </summary>
        public Service()
        {
            InitializeComponent();
            sock = new SocketThread();
            mainService = new Main();
            WOperation = new WorkerOperation();
        }

        [STAThread]
        internal void OnStart()
        {
            // main runs on its own thread so OnStart returns at once, while main loops until
            // shutDown is set.
            new Thread(main).Start();
        }

        /// <summary>
        /// Accepts the remote certificate only when TLS reported no policy errors at all.
        /// </summary>
        public Boolean AcceptValidCertificates(object sender,
                                X509Certificate certification,
                                X509Chain chain,
                                SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        

        /// <summary>
        /// Collects the terminal id, both registry addresses, host name and public IP, posts a
        /// sydaRoInit action through Global.sendWebServer and prints any non-null reply. permitted
        /// is 1 by the time it is checked, so the method returns true.
        /// </summary>
        public bool sendInitLog()
        {
            
            string terminal = Global.getRegistrySydaRo("termuuid");
            string safepay = Global.getRegistry("ip_safepay");
            string sydaro = Global.getRegistry("ip_sydaro");
            string host = "";
            string publicip = "";
            string endpoint = Global.getRegistrySydaRo("cash_endpoint");
            string mac = "";
            int permitted = 0;
            int registryPermitted = 0;

            // Host name and public IP lookups are best effort; a failure leaves the value as an
            // empty string and the message is still sent.
            try
            {
                host = System.Net.Dns.GetHostName();
            }
            catch (System.Exception e)
            {

            }

            try
            {
                publicip = Global.getPublicIp();
            }
            catch (System.Exception e)
            {

            }

            // A missing endpoint or terminal value is replaced (built-in endpoint, empty terminal)
            // and flagged by registryPermitted = 1, which goes out as the "endpoint" field.
            if (endpoint == null)
            {
                endpoint = "https://cash16.dev.paygateway.example:27993";
                registryPermitted = 1;
            }

            if (terminal == null)
            {
                terminal = "";
                registryPermitted = 1;
            }

            permitted = 1;

            // registryPermitted and permitted are inserted as bare JSON numbers, and every other
            // value as a quoted string.
            JToken jobj = Global.newToken(@"{""action"":""sydaRoInit"",""body"":{""terminal"":""" + terminal + @""",""mac"":""" + mac + @""",""ip_sydaro"":""" + sydaro + @""",""ip_safepay"":""" + safepay + @""",""host_name"":""" + host + @""",""public_ip"":""" + publicip + @""",""endpoint"":" + registryPermitted + @",""permitted"":" + permitted + @"}}");
            string reply = Global.sendWebServer(jobj.ToString(Newtonsoft.Json.Formatting.None));
            if (reply != null)
                Console.WriteLine(reply);


            if (permitted != 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each round of the do loop starts three long-lived worker threads, then serves clients
        /// one after another until shutdown or a worker dies, then stops and joins the workers. If
        /// an exception occurs, that round's listener, client and workers are torn down and a new
        /// round begins unless shutDown is set.
        /// </summary>
        private void main()
        {
            log = new FileOut("TalsaTec.log");

            int port = 1714;

            System.Net.Sockets.TcpClient client = null;

            SslStream stream = null;
            streamP = stream;

            log.Write(0, "Service: START Service\n\n");

            do
            {
                objThread = new ObjThreadSafe();

                Thread threadMain = new Thread(() => mainService.WorkerThread());
                threadMain.Name = "Main Thread";
                threadMain.IsBackground = false;
                threadMain.Start();


                Thread threadPrint = new Thread(() => mainService.PrinterThread());
                threadPrint.Name = "Thread Print";
                threadPrint.IsBackground = false;
                threadPrint.Start();

                Thread threadWO = new Thread(() => WOperation.WorkerThread());
                threadWO.Name = "Worker ActionType Thread";
                threadWO.IsBackground = false;
                threadWO.SetApartmentState(ApartmentState.STA);
                threadWO.Start();

                // Exits the whole process unless the registry value useCSWS is "1"; the check runs
                // after the three worker threads have been started.
                if (Global.getRegistry("useCSWS") != "1")
                {
                    log.Write(0, "Service: useCSWS not defined, shutting down CSWS\n");
                    Environment.Exit(0);
                }

                // The name lookup also returns this process, so a count above one means another
                // instance is running, and this one exits.
                Process[] instances = Process.GetProcessesByName("TalsaTec");

                if (instances.Count() > 1)
                {
                    log.Write(0, "Service: TalsaTec already running, shutting down CSWS\n");
                    Environment.Exit(0);
                }

                TcpListenerEx server = null;
                try
                {

                    // Start(1) binds to every interface with a backlog of one pending connection,
                    // in line with the one-client-at-a-time loop below.
                    server = new TcpListenerEx(IPAddress.Any, port);

                    // Start listening for client requests.
                    server.Start(1);

                    // Keeps serving while no shutdown is requested and both the main worker and
                    // the operation thread are alive; the printer thread is not checked.
                    while (!shutDown && threadMain.IsAlive && threadWO.IsAlive)
                    {
                        log.Write(10, "Service: Waiting for a connection..\n");

                        // The blocking AcceptTcpClient runs on its own thread and writes the
                        // captured client variable, so this thread can poll shutDown every 50 ms
                        // instead of blocking.
                        Thread acceptTcpClient = new Thread(() => client = server.AcceptTcpClient());
                        acceptTcpClient.Name = "TCPListener Thread";
                        acceptTcpClient.IsBackground = false;
                        acceptTcpClient.Start();

                        while (acceptTcpClient.IsAlive && !shutDown)
                            Thread.Sleep(50);

                        // A fresh library object is created for each accepted connection. It is
                        // registered and connected only after authentication, and closed when the
                        // connection ends.
                        Main.library = new MimeVio.ZenviTia();

                        if (Global.getRegistryClient("IP_SERVICE") != "")
                        {
                            Global.getRegistryClient("IP_SERVICE");
                        }

                        // shutdown in progress
                        if (shutDown)
                        {
                            log.Write(10, "Service: acceptTcpClient has to finish");
                            //stop listen and abort thread
                            if (acceptTcpClient.IsAlive)
                            {
                                // Stopping the listener makes the pending AcceptTcpClient throw on
                                // its own thread so the thread ends. If it is still alive after a
                                // further one-second join, it is aborted.
                                try
                                {
                                    log.Write(10, "Service: stop TcpListener");
                                    server.Stop();
                                }
                                catch (Exception e)
                                {
                                    log.Write(10, "Service: TcpListener stop crash");
                                }

                                try
                                {
                                    if (acceptTcpClient.IsAlive)
                                    {
                                        log.Write(10, "Service: threadTcpListener waiting to finish");
                                        acceptTcpClient.Join(1000);
                                        if (acceptTcpClient.IsAlive)
                                        {
                                            log.Write(10, "Service: threadTcpListener abort");
                                            acceptTcpClient.Abort();
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    log.Write(10, "Service: threadTcpListener abort crash");
                                }
                            }

                            log.Write(10, "Service: threadTcpListener finished");
                            // shutdown in progreess 
                            break;
                        }

                        // The connection is served from here on. Both queues are emptied first so
                        // that messages left over from a previous client are neither sent to nor
                        // processed for this one.
                        log.Write(0, "Service: Client conected " + ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString());

                        // clear queues
                        while (queueJTokenIn.TryDequeue(out _)) { }
                        while (queueJTokenOut.TryDequeue(out _)) { }

                        // read ssl certificate
                        X509Certificate2 serverCertificate = null;
                        bool exit = false;

                        try
                        {
                            // Searches LocalMachine\My by subject name with validOnly true, so
                            // expired or untrusted certificates are left out. An empty result
                            // makes certificates[0] throw, which sets exit.
                            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                            store.Open(OpenFlags.ReadOnly);
                            X509Certificate2Collection certificates = store.Certificates.Find(
                                X509FindType.FindBySubjectName,
                                "SydaRoCSService",
                                true);
                            store.Close();
                            serverCertificate = certificates[0];

                            log.Write(-2, "Server Certificate found");
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                            log.Write(-2, "Server Certificate not found in store SydaRoCSService");
                            exit = true;
                        }

                        // get stream and authenticate
                        try
                        {
                            //CONNECTION ESTABLISHED
                            stream = new SslStream(client.GetStream(), true, ValidateClientCertificate, null);
                            // The stream is built with leaveInnerStreamOpen true, so closing it
                            // leaves the network stream to client.Close. The handshake requires a
                            // client certificate (second argument), checked by
                            // ValidateClientCertificate. It gets 30 s, and on timeout exit is set
                            // and EndAuthenticateAsServer is not called.
                            var ar = stream.BeginAuthenticateAsServer(serverCertificate, true, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12,
                                    false, null, null);
                            bool ret = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(30000));
                            exit = !ret;

                            if (ret)
                                stream.EndAuthenticateAsServer(ar); // Finish the operation.
                        }
                        catch (Exception e)
                        {
                            log.Write(-2, "Authentication exception: " + e.Message);
                            exit = true;
                        }

                        // create threads
                        Thread threadSockIn = new Thread(() => sock.receive(client, stream));
                        threadSockIn.Name = "SockIn Thread";
                        threadSockIn.IsBackground = false;

                        Thread threadSockOut = new Thread(() => sock.send(client, stream));
                        threadSockOut.Name = "SockOut Thread";
                        threadSockOut.IsBackground = false;

                        Thread threadKeepalive = new Thread(() => keepalive(stream));
                        threadKeepalive.Name = "SockOut Thread";
                        threadKeepalive.IsBackground = false;

                        if (exit == false)
                        {
                            // A client gone or a listener stopped during the handshake leaves the
                            // serving loop entirely and falls through to the round's shutdown
                            // code.
                            if (!client.Connected || !server.Active)
                                break;

                            // The operation worker is told the socket is up before the I/O threads
                            // start. After that, a MSG210 status is queued for the main worker and
                            // the library is registered and connected.
                            WOperation.socketUp();
                            threadSockIn.Start();
                            threadSockOut.Start();
                            threadKeepalive.Start();

                            Status stat = new Status();
                            stat.status = "MSG210";

                            objThread.stat.Enqueue(stat);
                            Main.library.register(MainWindow.instance.WOperation, 255, true, "", -1);
                            Main.library.connect();

                            // WAIT 
                            log.Write(10, "Service - main: Waiting operations... ");
                            // The session lasts until shutdown, until either socket thread ends
                            // (peer closed, read error or parse error), until a worker thread
                            // dies, or until the listener stops.
                            while (!shutDown && threadSockIn.IsAlive && threadSockOut.IsAlive && threadMain.IsAlive && threadWO.IsAlive && server.Active)
                            {
                                Thread.Sleep(50);
                            }

                        }
                        else
                        {
                            log.Write(-2, "Authentication ERROR!!! Closing socket...");
                        }

                        log.Write(10, "Service - main: closing connection... ");
                        // The stop flags are set first so the socket loops exit at their next
                        // check. A thread blocked in Read only notices once the read returns,
                        // which is why the joins below have timeouts.
                        sock.shutdownSockIn();
                        sock.shutdownSockOut();
                        WOperation.shutdownSocket();

                        try
                        {
                            // keepalive has no stop call here, so it gets 500 ms before an abort.
                            // For threads never started, Join throws ThreadStateException, which
                            // these empty catches absorb.
                            if (!threadKeepalive.Join(500))
                                threadKeepalive.Abort();
                        }
                        catch (Exception e)
                        { }

                        try
                        {
                            if (!threadSockIn.Join(1000))
                                threadSockIn.Abort();
                        }
                        catch (Exception e)
                        { }

                        try
                        {
                            if (!threadSockOut.Join(1000))
                                threadSockOut.Abort();
                        }
                        catch (Exception e)
                        { }


                        // Closing the client also closes the network stream that the SslStream
                        // left open.
                        client.Close();

                        log.Write(10, "Service - main: Connection closed");

                        Main.library.close();
                        // The static paying flag is cleared so that it does not carry over into
                        // the next connection.
                        WorkerOperation.paying = false;
                    }

                    // finish
                    // close connection
                    server.Stop();
                    // close subprocess and subthreads
                    mainService.shutdown();

                    // wait for main thread
                    if (!threadMain.Join(1000))
                    {
                        // The main worker had one second after mainService.shutdown to finish and
                        // is now aborted.
                        log.Write(-1, "Service - Main aborted\n");
                        try
                        {
                            threadMain.Abort();
                        }
                        catch (Exception)
                        {
                            log.Write(-1, "Service - Main aborted FAILED\n");
                        }
                    }
                    // The printer thread is joined with no time limit, so shutdown waits for it.
                    // The operation thread then gets 6 s after shutdownWorkerOperation before an
                    // abort.
                    threadPrint.Join();
                    // close subprocess and subthreads
                    WOperation.shutdownWorkerOperation();
                    // wait for main thread
                    if (!threadWO.Join(6000))
                    {
                        log.Write(-1, "Service - WO aborted\n");
                        try
                        {
                            threadWO.Abort();
                        }
                        catch (Exception)
                        {
                            log.Write(-1, "Service - WO aborted FAILED\n");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Reached by any exception in the round, including a bind failure in
                    // server.Start. server is null only if construction failed. client may still
                    // hold an earlier session's closed client. The joins below have no time limit.
                    log.Write(10, "Service - main: Error: " + e.ToString());
                    // stop this round's listener and threads before the next round starts its own
                    if (server != null)
                        server.Stop();
                    if (client != null)
                        client.Close();
                    mainService.shutdown();
                    WOperation.shutdownWorkerOperation();
                    threadMain.Join();
                    threadPrint.Join();
                    threadWO.Join();
                }
            } while (!shutDown);
            log.Write(-1, "Service - main STOPPED");
        }

        /// <summary>
        /// When the registry value dev is "1", every client certificate is accepted. Otherwise TLS
        /// must report no policy errors, and the certificate's issuer and subject must equal fixed
        /// strings exactly. The issuer string embeds the registry mac value, or nothing when that
        /// value is null or cannot be read. With no client certificate the policy errors are not
        /// None, so the &amp;&amp; stops before certificate is dereferenced.
        /// </summary>
        public static bool ValidateClientCertificate(object sender, X509Certificate certificate,
                                X509Chain chain,
                                SslPolicyErrors sslPolicyErrors)
        {
            if (Global.getRegistry("dev") == "1")
                return true;

            string mac = "";

            try
            {
                mac = Global.getRegistry("mac");
            }
            catch (Exception e) { }

            if (sslPolicyErrors == SslPolicyErrors.None &&
                (certificate.Issuer == @"C=ES, S=BCN, L=BCN, O=SydaRo, OU=SydaRoCS, CN=SydaRoCSCA_" + (mac == null ? "" : mac) + ", E=support@cashservice.example" &&
                 certificate.Subject == @"E=support@cashservice.example, CN=LorroZaent, OU=SydaRoCS, O=SydaRo, L=BCN, S=BCN, C=ES"))
            {
                return true;
            }
            else
            {
                log.Write(-2, "Client certificate error: " + sslPolicyErrors);
                return false;
            }
        }

        /// <summary>
        /// Writes a single ASCII space once a full 500 ms sleep passes with no sender activity.
        /// Example: if the sender writes 200 ms into a sleep, resetTimer is true when the sleep
        /// ends, so another 500 ms sleep follows and no space is sent yet. Any write exception ends
        /// the loop.
        /// </summary>
        private static void keepalive(SslStream stream)
        {
            Byte[] data = System.Text.Encoding.ASCII.GetBytes(" ");
            stopKeepalive = false;
            while (!stopKeepalive)
            {
                do
                {
                    resetTimer = false;
                    Thread.Sleep(500);
                }
                while (resetTimer && !stopKeepalive);

                try
                {
                    lock (streamWrite)
                        stream.Write(data, 0, data.Length);

                }
                catch (IOException e)
                {
                    stopKeepalive = true;
                }
                catch (ObjectDisposedException e)
                {
                    stopKeepalive = true;
                }
                catch (Exception e)
                {
                    stopKeepalive = true;
                }
            }
        }

        /// <summary>
        /// Called by the sender before and after each write, so the keepalive sleep starts over.
        /// </summary>
        public static void restartTimer()
        {
            resetTimer = true;
        }

        /// <summary>
        /// Disposes the designer container created in InitializeComponent, then the ServiceBase.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service";
        }
    }

    /// <summary>
    /// Single instance shared across sessions. receive and send each reset their own stop flag on
    /// entry, so the flags from the previous session do not carry over.
    /// </summary>
    public class SocketThread
    {

        /// <summary>
        /// Static, and replaced by a new FileOut each time a SocketThread is constructed.
        /// </summary>
        public static FileOut log;

        public SocketThread()
        {
            stopSockIn = false;
            stopSockOut = false;

            log = new FileOut("SydaRoCSSocket.log");
        }

        public static ManualResetEvent allDone = new ManualResetEvent(false);

        private bool stopSockIn;
        private bool stopSockOut;
        /// <summary>
        /// Most bytes taken from the stream by one Read call.
        /// </summary>
        int sizeSocket = 1400;

        /// <summary>
        /// Appends each read as ASCII text to a buffer and scans it for brace-balanced JSON
        /// objects. Example: with the buffer {"a":{"b":1}}{"c", the depth returns to 0 after index
        /// 12, so the 13-character object is parsed and enqueued, while the trailing {"c" leaves
        /// found true and is kept for the next read.
        /// </summary>
        public void receive(System.Net.Sockets.TcpClient client, SslStream stream)
        {

            // socket received
            string contentReceived = "";

            stopSockIn = false;

            log.Write(0, "< START receive sock\n");

            try
            {
                while (!stopSockIn)
                {
                    //BUFFER
                    Byte[] bytes = new byte[sizeSocket];
                    // Blocks until data arrives. A return of 0 after the peer closes adds nothing,
                    // and the Connected and CanRead check below then ends the loop.
                    int NumberOfBytesRead = stream.Read(bytes, 0, sizeSocket);

                    Array.Resize<byte>(ref bytes, NumberOfBytesRead);

                    //Encoding
                    contentReceived += System.Text.Encoding.ASCII.GetString(bytes);


                    // FILTER EMPTY PACKAGES
                    if (contentReceived.Length > 1)
                    {
                        int i = 0;
                        int first = 0;
                        int max = contentReceived.Length;
                        int open = 0;

                        bool found = false;

                        // check if not whitespaces
                        if (contentReceived.Trim() != "")
                        {
                            log.Write(1, "< MSG received: " + contentReceived);

                            // BE SURE TO GET A WHOLE JSON
                            while (i < max)
                            {
                                if (contentReceived[i] == '{')
                                {
                                    if (open == 0)
                                        first = i;
                                    open++;
                                    found = true;
                                }
                                else if (contentReceived[i] == '}')
                                {
                                    open--;
                                }
                                i++;

                                if (found && open == 0)
                                {
                                    log.Write(0, "< " + contentReceived.Substring(first, i - first));
                                    // If JToken.Parse throws, the outer catch ends this thread,
                                    // and main then closes the session because threadSockIn is no
                                    // longer alive.
                                    Service.queueJTokenIn.Enqueue(JToken.Parse(contentReceived.Substring(first, i - first)));
                                    found = false;
                                }
                            }
                        }
                        // KEEP A JSON NOT YET WHOLE FOR THE NEXT READ
                        contentReceived = found ? contentReceived.Substring(first) : "";
                    }

                    Thread.Sleep(10);

                    // DETECT CONNECTION CLOSED
                    if (!client.Connected || !stream.CanRead)
                    {
                        stopSockIn = true;
                        try
                        {
                            log.Write(1, "< Socket closed");
                            stream.Close();
                        }
                        catch (Exception e)
                        {

                        };
                    }
                }

                log.Write(1, "< Stopping...");

            }
            catch (Exception e)
            {

            }

            log.Write(0, "< STOP");
        }

        /// <summary>
        /// Every 10 ms, takes one token from queueJTokenOut, serialises it without indentation,
        /// appends "\n" and writes it as ASCII under the shared lock. Encoding.ASCII turns
        /// characters outside ASCII into '?'.
        /// </summary>
        public void send(System.Net.Sockets.TcpClient client, SslStream stream)
        {

            stopSockOut = false;

            log.Write(0, "> START sender sock\n");
            try
            {
                while (!stopSockOut)
                {
                    // PEEK MESSAGE
                    JToken token;

                    // SUBSTRING
                    if (Service.queueJTokenOut.TryDequeue(out token))
                    {
                        Service.restartTimer();

                        string cmd = token.ToString(Newtonsoft.Json.Formatting.None);
                        log.Write(0, "> " + cmd);

                        Byte[] data = System.Text.Encoding.ASCII.GetBytes(cmd + "\n");

                        try
                        {
                            lock (Service.streamWrite)
                                stream.Write(data, 0, data.Length);

                            Service.restartTimer();
                        }
                        catch (System.IO.IOException)
                        {
                            log.Write(0, "> Message not sent\n");
                        }

                    }

                    Thread.Sleep(10);

                    // DETECT CONNECTION CLOSED
                    if (!client.Connected || !stream.CanWrite)
                    {
                        stopSockOut = true;
                        try
                        {
                            log.Write(1, "> Socket closed");
                            stream.Close();
                        }
                        catch (Exception e)
                        {

                        };
                    }

                }

                log.Write(1, "> Stopping...");
            }
            catch (Exception e)
            {
                log.Write(0, e.ToString());
            }

            log.Write(0, "> STOP");
        }

        /// <summary>
        /// Only sets the flag; receive sees it after its current Read returns.
        /// </summary>
        public void shutdownSockIn()
        {
            stopSockIn = true;
        }

        /// <summary>
        /// Only sets the flag; send sees it within about 10 ms unless a write is in progress.
        /// </summary>
        public void shutdownSockOut()
        {
            stopSockOut = true;

        }
    }
}
