using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace App.Terminal
{
    /// <summary>
    /// The terminal service: serves the JSON protocol over TLS to one client at a time, and runs the
    /// request processor and the terminal's jobs.
    /// </summary>
    public class TerminalService : ServiceBase
    {
        internal const string CertificateSubject = "SydaRoCSService";
        internal const int DefaultPort = 1714;

        internal static SaimaPayTerminal CurrentTerminal;
        internal static ConcurrentQueue<JToken> requestTokens = new ConcurrentQueue<JToken>();
        internal static ConcurrentQueue<JToken> statusTokens = new ConcurrentQueue<JToken>();
        internal static ConcurrentQueue<JToken> responseTokens = new ConcurrentQueue<JToken>();
        internal static ConcurrentQueue<JToken> statusBackup = new ConcurrentQueue<JToken>();
        internal static bool ConnectionBroken = false;
        internal static PaymentLog logger = new PaymentLog();

        private static bool heartbeat;
        private bool shutDown;
        private PortListener server;
        private TcpClient client;
        private SyncSession session;
        private TransactionProcessor processor;
        private AtmController controller;
        private X509Certificate2 serverCertificate;

        public TerminalService()
        {
            this.ServiceName = "TerminalService";
        }

        protected override void OnStart(string[] args)
        {
            StartService();
        }

        protected override void OnStop()
        {
            StopService();
        }

        internal static bool WriteLog(int level, params string[] messages)
        {
            return SyncSession.WriteLog(level, messages);
        }

        internal static bool IsValidResponse(string reply)
        {
            try
            {
                return reply != null && reply.Length > 0 && PaymentHelpers.ParseJson(reply) is JObject;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void SignalHeartbeat()
        {
            heartbeat = true;
        }

        /// <summary>
        /// Reads the settings, starts the processor and the terminal's jobs and opens the TLS listener.
        /// </summary>
        public void StartService()
        {
            int port;
            if (!int.TryParse(PaymentHelpers.ReadRegistryEntry("port"), out port))
                port = DefaultPort;
            int level;
            if (int.TryParse(PaymentHelpers.ReadRegistryEntry("loglevel"), out level))
                PaymentHelpers.LogLevel = level;
            shutDown = false;
            CurrentTerminal = new SaimaPayTerminal();
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindBySubjectName, CertificateSubject, false);
                store.Close();
                serverCertificate = certificates[0];
            }
            catch (Exception)
            {
                WriteLog(-1, "Server certificate not found: " + CertificateSubject);
            }

            processor = new TransactionProcessor();
            StartThread(RunProcessor, "Processor Thread");
            controller = new AtmController();
            StartThread(controller.RunWorker, "Worker Thread");

            server = new PortListener(IPAddress.Any, port);
            server.Start(1);
            StartThread(ListenLoop, "Listener Thread");
        }

        public void StopService()
        {
            shutDown = true;
            try
            {
                server.Stop();
                if (client != null)
                    client.Close();
            }
            catch (Exception) { }
            if (session != null)
            {
                session.StopReceiving();
                session.StopSending();
            }
            processor.Stop();
            controller.StopWorker();
        }

        /// <summary>
        /// Runs the processor, and runs it again after a failure, until the service stops.
        /// </summary>
        private void RunProcessor()
        {
            while (!shutDown)
            {
                try
                {
                    processor.RunLoop();
                }
                catch (Exception e)
                {
                    WriteLog(-1, e.ToString());
                }
            }
        }

        private static Thread StartThread(ThreadStart start, string name)
        {
            Thread thread = new Thread(start);
            thread.Name = name;
            thread.IsBackground = false;
            thread.Start();
            return thread;
        }

        private void ListenLoop()
        {
            while (!shutDown && server.Active)
            {
                try
                {
                    client = server.AcceptTcpClient();
                }
                catch (Exception)
                {
                    continue;
                }
                WriteLog(0, "Client connected " + ((IPEndPoint)client.Client.RemoteEndPoint).Address);
                JToken token;
                while (requestTokens.TryDequeue(out token)) { }
                while (responseTokens.TryDequeue(out token)) { }
                SslStream stream = new SslStream(client.GetStream(), false);
                try
                {
                    stream.AuthenticateAsServer(serverCertificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                }
                catch (Exception e)
                {
                    WriteLog(-1, "Authentication error: " + e.Message);
                    client.Close();
                    continue;
                }
                controller.ClearHalt();
                session = new SyncSession();
                TcpClient current = client;
                Thread receive = StartThread(() => session.ReceiveLoop(current, stream), "Receive Thread");
                Thread send = StartThread(() => session.SendLoop(current, stream), "Send Thread");
                while (!shutDown && receive.IsAlive && send.IsAlive)
                {
                    heartbeat = false;
                    Thread.Sleep(500);
                    if (!heartbeat)
                        KeepAlive(stream);
                }
                session.StopReceiving();
                session.StopSending();
                current.Close();
                receive.Join(1000);
                send.Join(1000);
                controller.RequestHalt();
                WriteLog(10, "Connection closed");
            }
        }

        private static void KeepAlive(SslStream stream)
        {
            byte[] data = System.Text.Encoding.ASCII.GetBytes(" ");
            lock (PaymentHelpers.SyncRoot)
            {
                try
                {
                    stream.Write(data, 0, data.Length);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Keeps the payment reports the backend did not take, one a line.
        /// </summary>
        internal sealed class PaymentLog
        {
            internal void WritePending(string request)
            {
                LogFile.WriteLog(PaymentHelpers.ServiceDirectory + "pending.log", request);
            }
        }
    }
}
