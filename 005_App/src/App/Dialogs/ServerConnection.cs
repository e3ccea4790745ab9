/*
 * Keeps a TLS connection over TCP to a payment service and runs a command and reply exchange with
 * it for cash, card, inventory, totals and ticket operations. A caller sets a command through
 * submitCommand or printTrans, which starts a worker thread. That thread connects on demand,
 * starts a reader thread, and on each pass builds and sends the request that matches
 * pendingCommand and the state of PaymentBridge.operation. The reader thread collects ASCII text
 * from the SslStream, and processMessage splits it into brace-balanced JSON objects and handles
 * each one according to the current pendingCommand, updating PaymentBridge.operation and raising
 * bridge callbacks. The threads share plain fields such as pendingCommand, transactionDone,
 * isConnected and operationStarted without locking; only connect is serialised by syncLock.
 */
using KeyPad;
using Newtonsoft.Json.Linq;
using MimeVio;
using MimeVio.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Threading;

namespace App.Dialogs
{
    internal class ServerConnection
    {
        /// <summary>
        /// connect replaces this instance with a new TcpClient when the first attempt times out, so
        /// openSecureStream and the reader thread work with whichever client is current when they
        /// run.
        /// </summary>
        private TcpClient tcpClient = new TcpClient();

        private ZenviTia owner;

        /// <summary>
        /// processMessage sets this to false on the top-level reply that reports a refused
        /// connection, and also on one status reply in the token branch.
        /// </summary>
        internal bool connectEnabled = true;

        /// <summary>
        /// Stays null until openSecureStream wraps the TCP stream. runWorkerLoop and sendMessage
        /// treat null as not connected, and readLoop skips reading while it is null.
        /// </summary>
        public SslStream serverStream;

        /// <summary>
        /// Created once by runWorkerLoop on its first pass. The field is never set back to null, so
        /// only one reader thread is started for each instance.
        /// </summary>
        internal Thread receiveThread;

        /// <summary>
        /// Started by startThread. It runs runWorkerLoop until shouldStop is set.
        /// </summary>
        internal Thread workerThread;

        /// <summary>
        /// Set from the result of connect, set to true by processMessage when a status contains a
        /// literal, and set to false by the send, TLS and rejection failure paths. The worker loop
        /// reconnects only when this is false and serverStream is null.
        /// </summary>
        internal bool isConnected;

        /// <summary>
        /// Both runWorkerLoop and readLoop run until this is true. Nothing in this class sets it.
        /// </summary>
        internal bool shouldStop;

        /// <summary>
        /// This one key chooses both the request the worker loop sends and the case in
        /// processMessage that handles the reply, through the MenuLookup.commandCases table. The
        /// sending code and the reply code overwrite it with a fixed literal when a command
        /// finishes or fails.
        /// </summary>
        internal string pendingCommand = "";

        /// <summary>
        /// Holds a command that has been put aside. submitCommand moves the previous pendingCommand
        /// here, handleAuthorization parks the current command here while it waits for
        /// authorization, and case 9 of processMessage moves it back into pendingCommand.
        /// </summary>
        internal string queuedCommand = "";

        /// <summary>
        /// submitCommand sets this to true. Success, failure and abort paths set it to false,
        /// including abortOperation through PaymentBridge.library.Connection.
        /// </summary>
        public bool alive = true;

        /// <summary>
        /// readLoop reads at most this many bytes per call. Longer messages arrive over several
        /// reads, and readBuffer joins them back together.
        /// </summary>
        private int bufferSize = 1024;

        /// <summary>
        /// The unfinished JSON text left at the end of one read. readLoop puts it in front of the
        /// next read's text, and processMessage replaces it after each scan.
        /// </summary>
        private string readBuffer = "";

        /// <summary>
        /// Kept as a field so the catch path in sendMessage can write the same bytes again without
        /// encoding the text a second time.
        /// </summary>
        private byte[] sendBuffer;

        /// <summary>
        /// Starts at -1.0 and is only returned by getTotals. No code in this class assigns it
        /// again.
        /// </summary>
        private double totalsAmount = -1.0;

        /// <summary>
        /// Set in case 0 of processMessage when the operation switches to cash input. While it is
        /// true, the worker loop does not send the operation request again.
        /// </summary>
        internal bool inputPending;

        /// <summary>
        /// Makes sure that at most one handleAuthorization call is waiting on the dispatcher.
        /// requestAuthorization sets it, and only case 9 of processMessage sets it back to false.
        /// </summary>
        internal bool dispatchQueued;

        /// <summary>
        /// requestAuthorization sets this to true, and case 9 sets it to false when it restores the
        /// queued command.
        /// </summary>
        internal bool refreshPending;

        /// <summary>
        /// Static, so it is shared by all instances. It holds the last nonzero cash amount from
        /// case 1 in major units: a reply of 1250 is stored as 12.5. Case 1 compares new amounts
        /// with it so the collect callback fires only when the amount changes.
        /// </summary>
        public static double collected;

        /// <summary>
        /// The TCP and TLS target host. The constructor chooses it, and connect may replace it in
        /// single-operation mode.
        /// </summary>
        private string host;

        /// <summary>
        /// Sent together with amountLabel by the first command branch of the worker loop.
        /// string.Concat formats the double with the current culture.
        /// </summary>
        internal double amountDue;

        internal string amountLabel;

        internal string pendingText;

        internal string summaryText = "";

        internal bool operationStarted;

        /// <summary>
        /// printTrans sets this. It is sent in two of the print requests.
        /// </summary>
        internal string transactionId;

        /// <summary>
        /// printTrans sets this. It is sent next to transactionId in the print requests.
        /// </summary>
        internal string transactionCode;

        internal string ticketHeader;

        /// <summary>
        /// Sent in the full print request built by the worker loop.
        /// </summary>
        internal int sequenceNumber;

        /// <summary>
        /// Sent in the full print request and in one ticket request.
        /// </summary>
        internal int receiptNumber;

        /// <summary>
        /// The first value in the full print request.
        /// </summary>
        internal double totalAmount;

        /// <summary>
        /// Read by the denomination request in the worker loop. Null entries and entries with zero
        /// quantity are skipped.
        /// </summary>
        internal Denomination[] denominations;

        /// <summary>
        /// Sent as the item count in the denomination request. When it is zero, no items are listed
        /// and nothing is sent.
        /// </summary>
        internal int denominationCount;

        /// <summary>
        /// The number of decimal places given to each new Denomination. The default is 2, and
        /// processMessage replaces it when a reply carries the matching key.
        /// </summary>
        internal int denomDecimals = 2;

        /// <summary>
        /// Gates the worker loop. The operation request and every command request need it to be
        /// true, and sendMessage waits up to 500 ms for it before writing. Reply handlers set it to
        /// true when a command finishes.
        /// </summary>
        internal bool transactionDone = false;

        /// <summary>
        /// Used only by connect, so two threads cannot open connections at the same time.
        /// </summary>
        private object syncLock = new object();

        /// <summary>
        /// Chooses which of two mode literals goes into one request built by the worker loop.
        /// </summary>
        internal bool exchange;

        /// <summary>
        /// Static, so the keypad created by the most recent promptPassword call is shared by all
        /// instances.
        /// </summary>
        internal static Passwordpad passwordPad;

        /// <summary>
        /// Created the first time it is needed and then reused, so each authorization watch starts
        /// a new thread from the same delegate.
        /// </summary>
        private static ThreadStart authorizationWatch;

        public ServerConnection()
        {
        }

        /// <summary>
        /// Chooses the host: owner.ServiceHost, unless it equals the literal, in which case the
        /// configured host is used. Because the instance registers itself on PaymentBridge.library,
        /// abortOperation and the send failure path can reach it through
        /// PaymentBridge.library.Connection.
        /// </summary>
        public ServerConnection(ZenviTia library)
        {
            this.owner = library;
            this.alive = true;
            this.serverStream = null;
            bool flag = this.owner.ServiceHost == "";
            if (flag)
            {
                this.host = library.Config.configuredHost;
            }
            else
            {
                this.host = this.owner.ServiceHost;
            }
            // Registering here means the most recently built connection replaces any earlier one
            // on the shared library object.
            PaymentBridge.library.Connection = this;
        }

        /// <summary>
        /// When the same command is submitted again, it is only marked as done. A different command
        /// replaces pendingCommand and moves the old one into queuedCommand. In both cases
        /// operationStarted and the operation's started and cancel flags are reset, so the worker
        /// loop treats the operation and the command as not yet sent and builds the requests again.
        /// </summary>
        internal void submitCommand(string command)
        {
            bool flag = command == this.pendingCommand;
            if (flag)
            {
                this.transactionDone = true;
            }
            else
            {
                this.queuedCommand = this.pendingCommand;
                this.pendingCommand = command;
            }
            this.alive = true;
            this.operationStarted = false;
            bool flag2 = PaymentBridge.operation != null;
            if (flag2)
            {
                PaymentBridge.operation.started = false;
                PaymentBridge.operation.cancel = false;
            }
            PaymentBridge.closeApp = false;
            // Calling this on every submit starts the worker only if it has not been created yet.
            // If it has, the worker is started only when it is not alive.
            this.startThread();
        }

        /// <summary>
        /// Stores the identifiers that the print requests in the worker loop read, then submits the
        /// print command, so the worker can send a request that includes them.
        /// </summary>
        internal void printTrans(string code, string ticket)
        {
            this.transactionId = code;
            this.transactionCode = ticket;
            this.submitCommand("");
        }

        public double getTotals()
        {
            return this.totalsAmount;
        }

        /// <summary>
        /// First waits up to 10 × 50 ms = 500 ms for transactionDone, then goes on either way. It
        /// then makes up to 10 write attempts and stops after the first one that works. Example
        /// trace: a write throws while connected, and the immediate retry also throws, so the owner
        /// is closed and isConnected becomes false. On the next attempt the write throws again, and
        /// now the not-connected branch sets closeCode 2 and closeApp.
        /// </summary>
        public void sendMessage(string text)
        {
            int attempt = 0;
            bool sent = false;
            while (!this.transactionDone && attempt < 10)
            {
                attempt++;
                Thread.Sleep(50);
            }
            attempt = 0;
            while (attempt < 10 && !sent)
            {
                try
                {
                    // With no stream, nothing is sent. The loop keeps counting its 10 attempts,
                    // marks the connection as down and marks the owner as not busy.
                    bool flag = this.serverStream == null;
                    if (flag)
                    {
                        this.isConnected = false;
                        this.owner.IsBusy = false;
                    }
                    else
                    {
                        // Encoding.ASCII replaces any character outside the ASCII range with '?',
                        // so request text must stay within ASCII.
                        this.sendBuffer = Encoding.ASCII.GetBytes("" + text);
                        // Limits each write to 500 ms, so a stalled peer turns into an exception
                        // that the catch path handles.
                        this.serverStream.WriteTimeout = 500;
                        this.serverStream.Write(this.sendBuffer, 0, this.sendBuffer.Length);
                        // Only text that is not blank is logged, through debug at level 5.
                        bool flag3 = text.Trim() != "";
                        if (flag3)
                        {
                            this.debug("" + text);
                        }
                        sent = true;
                    }
                }
                catch (Exception)
                {
                    // When still connected, the same bytes are written once more from sendBuffer
                    // before the connection is treated as lost.
                    bool flag4 = this.isConnected;
                    if (flag4)
                    {
                        try
                        {
                            this.serverStream.Write(this.sendBuffer, 0, this.sendBuffer.Length);
                        }
                        catch (Exception)
                        {
                            this.owner.close();
                            this.isConnected = false;
                            PaymentBridge.RaiseErrorCallback(Message.SERVICE_NOT_RESPONDING);
                            PaymentBridge.RaiseCswsCallback("");
                        }
                    }
                    else
                    {
                        // The command is dropped only when a connection is registered on the
                        // library. The close flags and the error callback are set in either case.
                        bool flag5 = PaymentBridge.library.Connection != null;
                        if (flag5)
                        {
                            this.pendingCommand = "";
                        }
                        PaymentBridge.closeCode = 2;
                        PaymentBridge.closeApp = true;
                        this.owner.IsBusy = false;
                        PaymentBridge.RaiseErrorCallback(Message.SERVICE_NOT_RESPONDING);
                    }
                }
                attempt++;
            }
        }

        /// <summary>
        /// Creates the worker as a foreground thread, so it keeps the process running until
        /// runWorkerLoop returns. The thread is created only once, and later calls touch it only
        /// when IsAlive is false.
        /// </summary>
        public void startThread()
        {
            bool flag = this.workerThread == null;
            if (flag)
            {
                ThreadStart start = new ThreadStart(this.workerEntry);
                this.workerThread = new Thread(start);
                this.workerThread.Name = "ZenviTia_UartThread";
                this.workerThread.IsBackground = false;
                this.workerThread.Start();
            }
            else
            {
                bool isAlive = this.workerThread.IsAlive;
                if (!isAlive)
                {
                    this.workerThread.Start();
                }
            }
        }

        /// <summary>
        /// Each pass runs in a fixed order: connect if there is no stream, make sure the reader
        /// thread exists, send the operation request once, handle the operation's update and stop
        /// flags, send the request for pendingCommand, then send a trailing literal and sleep 100
        /// ms. Any exception ends the pass early and is swallowed, so the loop goes on until
        /// shouldStop is set. Because sendMessage can wait 500 ms for transactionDone, a pass can
        /// take about 600 ms or more.
        /// </summary>
        private void runWorkerLoop()
        {
            // Created on the first pass that needs it. Because receiveThread is never reset, it is
            // used only once.
            ThreadStart readerStart = null;
            while (!this.shouldStop)
            {
                try
                {
                    // Connects only while there is no stream. connect returns the TCP result, and
                    // that value overwrites isConnected even if the TLS setup has just set it to
                    // false.
                    bool flag = this.serverStream == null;
                    if (flag)
                    {
                        try
                        {
                            bool flag2 = !this.isConnected;
                            if (flag2)
                            {
                                this.isConnected = this.connect();
                            }
                            bool flag3 = !this.isConnected;
                            if (flag3)
                            {
                                // Raised on every pass that still cannot connect, so the error
                                // callback repeats until a connection succeeds.
                                PaymentBridge.RaiseErrorCallback(Message.SERVICE_NOT_FOUND);
                            }
                        }
                        catch (Exception)
                        {
                            PaymentBridge.RaiseErrorCallback(Message.SERVICE_REJECTED_CONNECTION);
                        }
                    }
                    // The reader starts even if the connection failed. readLoop just waits in 50
                    // ms steps until serverStream is set.
                    bool flag4 = this.receiveThread == null;
                    if (flag4)
                    {
                        if (readerStart == null)
                        {
                            readerStart = new ThreadStart(this.readerEntry);
                        }
                        this.receiveThread = new Thread(readerStart);
                        this.receiveThread.Name = "ZenviTia_InputReadThread";
                        this.receiveThread.IsBackground = false;
                        this.receiveThread.Start();
                    }
                    // The operation request goes out only once per operation, because started is
                    // set to true before sending and stays true until submitCommand resets it. It
                    // also needs a connection, transactionDone, no pending cash input, and
                    // pendingCommand equal to the literal. If PaymentBridge.operation is null,
                    // this line throws and the rest of the pass is skipped.
                    bool flag5 = this.pendingCommand == "" && !PaymentBridge.operation.started && !this.inputPending && this.isConnected && this.transactionDone;
                    if (flag5)
                    {
                        PaymentBridge.operation.started = true;
                        this.operationStarted = true;
                        this.sendMessage(PaymentBridge.operation.toString(this.owner.Config.showCashPayment));
                    }
                    bool flag6 = this.serverStream != null && this.pendingCommand == "";
                    if (flag6)
                    {
                        // An update request first sets the operation to input mode 1. If noChange
                        // or noCash is set, the full operation is sent again and both flags are
                        // cleared. Otherwise a literal is sent after a 1 s pause. In both cases
                        // updoper ends up false.
                        bool updoper = PaymentBridge.operation.updoper;
                        if (updoper)
                        {
                            PaymentBridge.operation.input = 1;
                            bool flag7 = PaymentBridge.operation.noChange || PaymentBridge.operation.noCash;
                            if (flag7)
                            {
                                this.sendMessage(PaymentBridge.operation.toString(this.owner.Config.showCashPayment));
                                PaymentBridge.operation.noCash = false;
                                PaymentBridge.operation.noChange = false;
                            }
                            else
                            {
                                Thread.Sleep(1000);
                                this.sendMessage("");
                                PaymentBridge.operation.updoper = false;
                            }
                            PaymentBridge.operation.updoper = false;
                        }
                        // A stop request is handled once: stopPayment is cleared before the stop
                        // literal is sent.
                        bool stopPayment = PaymentBridge.operation.stopPayment;
                        if (stopPayment)
                        {
                            PaymentBridge.operation.stopPayment = false;
                            this.sendMessage("");
                            PaymentBridge.operation.updoper = false;
                        }
                    }
                    // The command block runs only when operationStarted is false and
                    // transactionDone is true. Its last step sets operationStarted to true, so
                    // each command is sent at most once until submitCommand or handleAuthorization
                    // changes that state.
                    bool flag10 = this.pendingCommand != "" && !this.operationStarted && this.transactionDone;
                    if (flag10)
                    {
                        // Each check below is a separate if that compares pendingCommand with its
                        // own literal, so the current text chooses the request. Branches that
                        // overwrite pendingCommand before sending change what the later checks see
                        // in the same pass.
                        bool flag11 = this.pendingCommand == "";
                        if (flag11)
                        {
                            // Cash-based requests are not sent when the service has reported no
                            // cash. The CASH_ERROR callback is raised instead.
                            bool noCash = PaymentBridge.operation.noCash;
                            if (noCash)
                            {
                                PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                            }
                            else
                            {
                                this.sendMessage(string.Concat(new object[]
                                {
                                    "",
                                    this.amountDue,
                                    "",
                                    this.amountLabel,
                                    ""
                                }));
                            }
                        }
                        bool flag12 = this.pendingCommand == "";
                        if (flag12)
                        {
                            if (PaymentBridge.operation.noCash)
                            {
                                PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                            }
                            else
                            {
                                this.sendMessage(string.Concat(new object[]
                                {
                                    "",
                                    PaymentBridge.operation.ticketText,
                                    ""
                                }));
                            }
                        }
                        bool flag13 = this.pendingCommand == "";
                        if (flag13)
                        {
                            if (PaymentBridge.operation.noCash)
                            {
                                PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                            }
                            else
                            {
                                this.sendMessage(string.Concat(new object[]
                                {
                                    "",
                                    PaymentBridge.operation.ticketText,
                                    ""
                                }));
                            }
                        }
                        bool flag14 = this.pendingCommand == "";
                        if (flag14)
                        {
                            if (PaymentBridge.operation.noCash)
                            {
                                PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                            }
                            else
                            {
                                // The exchange field chooses which of two literals fills the mode
                                // slot of this request.
                                string mode = (this.exchange ? "" : "");
                                this.sendMessage(string.Concat(new string[]
                                {
                                    "",
                                    PaymentBridge.operation.ticketText,
                                    "",
                                    mode,
                                    ""
                                }));
                            }
                        }
                        bool flag15 = this.pendingCommand == "";
                        if (flag15)
                        {
                            this.sendMessage(string.Concat(new object[]
                            {
                                "",
                                PaymentBridge.operation.ticketText,
                                ""
                            }));
                        }
                        // This is a prefix-style match on pendingCommand. The option is the single
                        // character at index 7: for an 8-character command, it is the last
                        // character. A shorter command throws in Substring, and the catch at the
                        // end of the pass skips the rest of that pass.
                        bool flag16 = this.pendingCommand.Contains("");
                        if (flag16)
                        {
                            string option = this.pendingCommand.Substring(7, 1);
                            // pendingCommand is overwritten before the send, so no later check in
                            // this pass and no later pass matches the same command again.
                            this.pendingCommand = "";
                            this.sendMessage(string.Concat(new string[]
                            {
                                "",
                                PaymentBridge.operation.ticketText,
                                "",
                                option,
                                ""
                            }));
                        }
                        bool flag17 = this.pendingCommand.Contains("");
                        if (flag17)
                        {
                            if (PaymentBridge.operation.noCash)
                            {
                                PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                            }
                            else
                            {
                                // Everything after the first four characters becomes the argument.
                                // For a 10-character command, that is the 6 characters that start
                                // at index 4.
                                string argument = this.pendingCommand.Substring(4, this.pendingCommand.Length - 4);
                                this.pendingCommand = "";
                                this.sendMessage("" + argument + "");
                            }
                        }
                        bool flag18 = this.pendingCommand == "";
                        if (flag18)
                        {
                            // The full print request. In order, it carries the total amount,
                            // transaction id, ticket text, transaction code, header, receipt
                            // number, sequence number, and the print-ticket setting from Config.
                            this.sendMessage(string.Concat(new object[]
                            {
                                "",
                                this.totalAmount,
                                "",
                                this.transactionId,
                                "",
                                PaymentBridge.operation.ticketText,
                                "",
                                this.transactionCode,
                                "",
                                this.ticketHeader,
                                "",
                                this.receiptNumber,
                                "",
                                this.sequenceNumber,
                                "",
                                PaymentBridge.library.Config.getPrintTicket(),
                                ""
                            }));
                        }
                        bool flag19 = this.pendingCommand == "";
                        if (flag19)
                        {
                            this.sendMessage(string.Concat(new object[]
                            {
                                "",
                                PaymentBridge.operation.ticketText,
                                "",
                                this.receiptNumber,
                                ""
                            }));
                        }
                        bool flag20 = this.pendingCommand == "";
                        if (flag20)
                        {
                            bool flag20b = ZenviTia.PaymentForm != null;
                            if (flag20b)
                            {
                                // Hides the payment cancel button before this request is sent, so
                                // the user cannot cancel while it is in progress.
                                ZenviTia.PaymentForm.contentController.payment.SetCancelVisible(false);
                            }
                            // Sets operationStarted here as well as at the end of the block, and
                            // sets PendingClose. The reply handler in case 0 clears PendingClose
                            // when its status arrives.
                            this.operationStarted = true;
                            this.sendMessage("" + PaymentBridge.operation.ticketText + "");
                            PaymentBridge.library.PendingClose = true;
                            PaymentBridge.operation.message = "";
                        }
                        bool flag21 = this.pendingCommand == "";
                        if (flag21)
                        {
                            this.sendMessage(string.Concat(new string[]
                            {
                                "",
                                this.transactionId,
                                "",
                                PaymentBridge.operation.ticketText,
                                "",
                                this.transactionCode,
                                "",
                                PaymentBridge.library.Config.getPrintTicket(),
                                ""
                            }));
                        }
                        bool flag22 = this.pendingCommand.Contains("");
                        if (flag22)
                        {
                            // Everything after the first seven characters of the command is used
                            // as the reference sent in this request.
                            string reference = this.pendingCommand.Substring(7, this.pendingCommand.Length - 7);
                            this.pendingCommand = "";
                            this.sendMessage(string.Concat(new string[]
                            {
                                "",
                                reference,
                                "",
                                PaymentBridge.operation.ticketText,
                                "",
                                PaymentBridge.library.Config.getPrintTicket(),
                                ""
                            }));
                        }
                        // The denomination request. A header with the kind, ticket text and
                        // denominationCount is followed by one value-and-quantity item for each
                        // denomination with a nonzero quantity. If all quantities are zero,
                        // INVALID_PARAMETER is raised. If denominationCount is zero or the array
                        // is null, nothing is sent and no error is raised.
                        bool flag23 = this.pendingCommand == "" || this.pendingCommand == "";
                        if (flag23)
                        {
                            if (PaymentBridge.operation.noCash)
                            {
                                PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                            }
                            else
                            {
                                string kind = "";
                                bool flag26 = this.pendingCommand == "";
                                if (flag26)
                                {
                                    kind = "";
                                }
                                string request = string.Concat(new object[]
                                {
                                    "",
                                    kind,
                                    "",
                                    PaymentBridge.operation.ticketText,
                                    "",
                                    this.denominationCount,
                                    ""
                                });
                                string items = "";
                                bool flag27 = this.denominationCount != 0 && this.denominations != null;
                                if (flag27)
                                {
                                    foreach (Denomination denomination in this.denominations)
                                    {
                                        bool flag28 = denomination != null && denomination.quantity != 0;
                                        if (flag28)
                                        {
                                            items = string.Concat(new object[]
                                            {
                                                items,
                                                "",
                                                denomination.val,
                                                "",
                                                denomination.quantity,
                                                ""
                                            });
                                        }
                                    }
                                    bool flag30 = items != "";
                                    if (flag30)
                                    {
                                        // Drops the last character of the joined item list before
                                        // the closing literal is added.
                                        items = items.Substring(0, items.Length - 1);
                                        items += "";
                                        request += items;
                                        this.sendMessage(request);
                                    }
                                    else
                                    {
                                        PaymentBridge.RaiseErrorCallback(Message.INVALID_PARAMETER);
                                    }
                                }
                            }
                        }
                        // Set after any branch runs, including ones that sent nothing, so the
                        // command waits for a reply or a resubmit before the worker tries again.
                        this.operationStarted = true;
                    }
                }
                catch (Exception)
                {
                }
                // Sent at the end of every pass, even after an exception. It goes through the same
                // transactionDone wait as every other send.
                this.sendMessage("");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Returns true straight away if already connected. Otherwise, under syncLock, it tries the
        /// host for up to 30 s. On timeout it tries a new client at the loopback address, port
        /// 1714, for up to 2 s. The result is the TCP outcome only. openSecureStream runs whether
        /// or not either attempt worked, and its own catch handles a client that has no stream. An
        /// exception before that point makes the result false.
        /// </summary>
        internal bool connect()
        {
            bool flag = this.isConnected;
            bool lockTaken = false;
            IAsyncResult asyncResult;
            bool success;
            try
            {
                Monitor.Enter(this.syncLock, ref lockTaken);
                bool flag4 = !flag;
                if (flag4)
                {
                    try
                    {
                        bool flag5 = !this.isConnected;
                        if (flag5)
                        {
                            bool flag6 = this.serverStream == null;
                            if (flag6)
                            {
                                // In single-operation mode, a host equal to one literal is
                                // replaced with another literal before connecting.
                                bool flag7 = PaymentBridge.library.Registry.singleOperation;
                                if (flag7)
                                {
                                    bool flag8 = this.host == "";
                                    if (flag8)
                                    {
                                        this.host = "";
                                    }
                                }
                                asyncResult = this.tcpClient.BeginConnect(this.host, this.owner.ServicePort, null, null);
                                success = asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(30000.0));
                                bool flag9 = !success;
                                if (flag9)
                                {
                                    // A new client is needed because BeginConnect has already been
                                    // called on the old one. The fallback target is fixed and does
                                    // not come from configuration.
                                    this.tcpClient = new TcpClient();
                                    asyncResult = this.tcpClient.BeginConnect("127.0.0.1", 1714, null, null);
                                    success = asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(2000.0));
                                }
                                flag = success;
                                bool flag11 = flag;
                                if (flag11)
                                {
                                    // EndConnect completes the pending connect and rethrows any
                                    // error from it. That error is caught below and turns the
                                    // result into false.
                                    this.tcpClient.EndConnect(asyncResult);
                                }
                                this.openSecureStream();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        flag = false;
                    }
                }
            }
            finally
            {
                bool flag12 = lockTaken;
                if (flag12)
                {
                    Monitor.Exit(this.syncLock);
                }
            }
            return flag;
        }

        /// <summary>
        /// Wraps the TCP stream in an SslStream, runs the client handshake, then sends a greeting
        /// literal. authenticate catches its own failures, so the catches here see errors from
        /// building the stream or from the greeting. An AuthenticationException marks the
        /// connection down and overwrites the command. Any other exception closes the owner. Both
        /// set closeCode 24 and closeApp.
        /// </summary>
        private void openSecureStream()
        {
            try
            {
                // This false is passed as leaveInnerStreamOpen, so disposing the SslStream also
                // disposes the TCP stream under it.
                bool userCertificateValidationCallback = false;
                RemoteCertificateValidationCallback remoteCertificateValidationCallback = new RemoteCertificateValidationCallback(ServerConnection.ValidateServerCertificate);
                this.serverStream = new SslStream(this.tcpClient.GetStream(), userCertificateValidationCallback, remoteCertificateValidationCallback, null);
                this.authenticate();
                this.sendMessage("");
            }
            catch (AuthenticationException ex)
            {
                Console.WriteLine("" + ex.Message);
                PaymentBridge.RaiseCswsCallback("");
                this.owner.IsBusy = false;
                this.isConnected = false;
                PaymentBridge.closeCode = 24;
                PaymentBridge.closeApp = true;
                this.pendingCommand = "";
            }
            catch (Exception ex2)
            {
                Console.WriteLine("" + ex2.Message);
                PaymentBridge.RaiseCswsCallback("");
                PaymentBridge.closeCode = 24;
                PaymentBridge.closeApp = true;
                this.owner.close();
            }
        }

        /// <summary>
        /// Chooses the client certificates. In legacy mode it loads one from a file with a
        /// password. Otherwise it searches the LocalMachine personal store by subject name, and the
        /// true argument keeps only certificates that validate. The handshake allows TLS 1.2 only
        /// and has 10 s to finish. A timeout is turned into an exception, so it reaches the same
        /// catch as a handshake error, which reports a rejected connection and closes the owner
        /// without rethrowing.
        /// </summary>
        private void authenticate()
        {
            X509Certificate2Collection x509Certificate2Collection = null;
            bool useLegacy = TerminalConfig.useLegacy;
            if (useLegacy)
            {
                PaymentBridge.library.Log.Write(0, new string[]
                {
                    ""
                });
                x509Certificate2Collection = new X509Certificate2Collection();
                x509Certificate2Collection.Add(new X509Certificate2("", ""));
            }
            else
            {
                PaymentBridge.library.Log.Write(0, new string[]
                {
                    ""
                });
                X509Store x509Store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                x509Store.Open(OpenFlags.ReadOnly);
                // The X509Store is closed right after the search. The found certificates stay
                // usable for the handshake that follows.
                x509Certificate2Collection = x509Store.Certificates.Find(X509FindType.FindBySubjectName, "", true);
                x509Store.Close();
            }
            // Only TLS 1.2 is offered, so a server that supports no other protocol version still
            // connects, and one without TLS 1.2 fails the handshake.
            SslProtocols sslProtocolType = SslProtocols.Tls12;
            // Passed as checkCertificateRevocation, so the handshake does not query revocation
            // status.
            bool checkCertificateRevocation = false;
            try
            {
                IAsyncResult asyncResult = this.serverStream.BeginAuthenticateAsClient(this.host, x509Certificate2Collection, sslProtocolType, checkCertificateRevocation, null, null);
                // Waits on the handle for up to 10 s. EndAuthenticateAsClient is called only after
                // the wait succeeds, and it rethrows any handshake error.
                bool authenticated = asyncResult.AsyncWaitHandle.WaitOne(10000);
                if (authenticated)
                {
                    this.serverStream.EndAuthenticateAsClient(asyncResult);
                }
                if (authenticated)
                {
                    PaymentBridge.library.Log.Write(0, new string[]
                    {
                        ""
                    });
                }
                else
                {
                    throw new Exception("");
                }
            }
            catch (Exception ex)
            {
                PaymentBridge.library.Log.Write(0, new string[]
                {
                    "" + ex.Message
                });
                PaymentBridge.RaiseErrorCallback(Message.SERVICE_REJECTED_CONNECTION);
                PaymentBridge.RaiseCswsCallback("");
                this.isConnected = false;
                this.owner.close();
            }
        }

        /// <summary>
        /// Accepts a certificate without policy errors. Otherwise it accepts only a name mismatch
        /// that comes with no other error, and only when the certificate's names match: issuer and
        /// subject literals in legacy mode, or a subject produced by StringDecoder otherwise.
        /// Because the flags are compared with ==, RemoteCertificateNameMismatch combined with
        /// RemoteCertificateChainErrors fails the check. Rejections are logged, and the urgent
        /// certificate error message is raised.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            bool useLegacy = TerminalConfig.useLegacy;
            if (useLegacy)
            {
                if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch)
                {
                    bool flag2 = certificate.Issuer == "";
                    if (flag2)
                    {
                        bool flag3 = certificate.Subject == "";
                        if (flag3)
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch)
                {
                    // The expected subject is produced by StringDecoder.Decode each time the
                    // callback runs and is compared with the certificate subject exactly.
                    bool flag4 = certificate.Subject == StringDecoder.Decode("\u001eŧȪ̭ЧԦغܦࠧऒਢ\u0b31దണฬ༼ဪᄳቧጫᐨᔫᙩᝤ᠀ᤌ᩼ᬓᱞᵗṐὝ\u206b⅛≀⍻⑤╥♐❆⡅⥛⩒⭕Ⰳⴎ\u2e62⽹〖ㅹ㉈㍁㑊㕇㙵㝅㡚㥡㩲㬌㰿㵑㸠㽏䁺䅳䉴䍹䑇䕷䙬䜸䠳䥞䨬䭒䱌䵀両伬偘儷剋卋呉唪嘥均堾奇婒");
                    if (flag4)
                    {
                        return true;
                    }
                }
            }
            PaymentBridge.library.Log.Write(0, new string[]
            {
                "" + sslPolicyErrors
            });
            PaymentBridge.RaiseUrgentMessage(Resources.txtErrorDeCertificado);
            return false;
        }

        /// <summary>
        /// When connected, sends the cancel literal and shows the cancelling message. The reply
        /// handlers complete the cancel. Without a connection there is nothing to send, so the
        /// operation is aborted locally.
        /// </summary>
        internal void cancelOperation()
        {
            bool flag = this.isConnected;
            if (flag)
            {
                PaymentBridge.operation.cancel = false;
                this.pendingCommand = "";
                PaymentBridge.operation.message = Resources.txtCancelando;
                PaymentBridge.RaiseUrgentMessage(Resources.txtCancelando);
                this.sendMessage("");
            }
            else
            {
                this.abortOperation();
            }
        }

        /// <summary>
        /// Zeroes both collected amounts and clears the update and cancel flags. It sets closeCode
        /// 9 and raises the cancelled-by-user error before closing, so callers get the reason
        /// before the library shuts down. Any exception thrown while closing is swallowed.
        /// </summary>
        private void abortOperation()
        {
            PaymentBridge.operation.amount_cash = 0;
            PaymentBridge.operation.amount_emv = 0;
            PaymentBridge.operation.updoper = false;
            PaymentBridge.operation.cancel = false;
            PaymentBridge.closeApp = true;
            this.pendingCommand = "";
            PaymentBridge.closeCode = 9;
            PaymentBridge.RaiseErrorCallback(Message.OPERATION_CANCELLED_BY_USER);
            try
            {
                bool flag = PaymentBridge.library.Connection != null;
                if (flag)
                {
                    // Marks the registered connection as not alive. That is usually this instance,
                    // because the constructor registers itself.
                    PaymentBridge.library.Connection.alive = false;
                }
                PaymentBridge.library.close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads up to bufferSize bytes, trims the array to the number of bytes actually read, and
        /// puts any leftover partial JSON in front. Text is passed on only when its trimmed length
        /// is more than one character and it does not contain the literal. Otherwise nothing is
        /// dispatched and readBuffer stays as it was. A read of 0 bytes gives only the carried-over
        /// text. Read errors are swallowed, and the loop sleeps 50 ms between reads.
        /// </summary>
        private void readLoop(TcpClient client)
        {
            while (!this.shouldStop)
            {
                string text = "";
                try
                {
                    bool flag2 = this.serverStream != null;
                    if (flag2)
                    {
                        byte[] array = new byte[this.bufferSize];
                        int num = this.serverStream.Read(array, 0, this.bufferSize);
                        System.Array.Resize(ref array, num);
                        text = this.readBuffer + Encoding.ASCII.GetString(array);
                    }
                }
                catch (Exception)
                {
                }
                bool flag3 = text.Trim().Length > 1 && !text.Contains("");
                if (flag3)
                {
                    // The raw text goes to the CSWS callback before it is parsed, so listeners see
                    // replies even when they contain no complete object.
                    PaymentBridge.RaiseCswsCallback(text);
                    this.processMessage(text);
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Sends one of two stop literals depending on exchange, then overwrites pendingCommand so
        /// the worker loop does not send a request for the refill command again.
        /// </summary>
        public void stopRefill(bool exchange)
        {
            bool flag = exchange;
            if (flag)
            {
                this.sendMessage("");
            }
            else
            {
                this.sendMessage("");
            }
            this.pendingCommand = "";
        }

        public void debug(string text)
        {
            // Every debug line is written at log level 5. sendMessage and processMessage log
            // traffic through this method.
            this.owner.Log.Write(5, new string[]
            {
                text
            });
        }

        /// <summary>
        /// Used so that character j of the binary status string stands for bit j. For example,
        /// ticketState 5 becomes a 32-character string ending in "101", and reversing it puts "101"
        /// first, so index 0 and index 2 hold bit 0 and bit 2.
        /// </summary>
        private static string reverseString(string str)
        {
            char[] array = str.ToCharArray();
            System.Array.Reverse(array);
            return new string(array);
        }

        /// <summary>
        /// Scans the message for top-level {...} objects by counting brace depth, queues each
        /// complete object, and keeps an unfinished object in readBuffer. For example,
        /// "{a}{b{c}}x{" queues "{a}" and "{b{c}}" and leaves "{". Braces inside JSON string values
        /// are counted too. Each queued token is then handled as a status bitfield, a top-level
        /// status, or a reply routed by pendingCommand. The flag variable tracks whether a case-0
        /// or command reply still counts as successful.
        /// </summary>
        private void processMessage(string msg)
        {
            bool flag = true;
            int num = 0;
            // length is taken before the prefix below may be added, so the scan covers only that
            // many characters of the final message.
            int length = msg.Length;
            int num2 = 0;
            JToken jtoken = null;
            bool flag2 = false;
            bool flag3 = msg.Length > 1 && msg.Substring(0, 1) != "";
            if (flag3)
            {
                msg = "" + msg;
            }
            this.debug("" + msg.Replace('\n', ' '));
            for (int i = 0; i < length; i++)
            {
                bool flag4 = msg[i] == '{';
                if (flag4)
                {
                    bool flag5 = num2 == 0;
                    if (flag5)
                    {
                        // The start index is recorded only when depth goes from 0 to 1, so nested
                        // objects stay inside their outer object.
                        num = i;
                    }
                    num2++;
                    flag2 = true;
                }
                else
                {
                    bool flag6 = msg[i] == '}';
                    if (flag6)
                    {
                        num2--;
                    }
                }
                bool flag7 = flag2 && num2 == 0;
                if (flag7)
                {
                    // The object is parsed as soon as depth goes back to 0. JToken.Parse throws on
                    // text that is not valid JSON.
                    queueJTokenIn.Enqueue(JToken.Parse(msg.Substring(num, i + 1 - num)));
                    flag2 = false;
                }
            }
            // Only an object that is still open is carried over. Text after the last closed object
            // that starts no new object is dropped.
            this.readBuffer = flag2 ? msg.Substring(num) : "";
            // The queue is static, so it is shared by every instance.
            while (queueJTokenIn.Count > 0)
            {
                bool flag8 = PaymentBridge.operation == null;
                if (flag8)
                {
                    // Replies can arrive before any operation exists, so a PaymentOperation is
                    // created from fixed arguments, which lets the handlers below dereference it.
                    PaymentBridge.operation = new PaymentOperation("", 978, 0, "");
                }
                queueJTokenIn.TryDequeue(out jtoken);
                bool flag9 = jtoken != null;
                if (flag9)
                {
                    // Reads a nested token and two strings from it. When the first string equals
                    // the literal, the string read from the top-level object is used instead, so
                    // replies of either shape give a status.
                    JToken t2Token = PaymentBridge.getT2Token(jtoken, "");
                    string t2String = PaymentBridge.getT2String(t2Token, "");
                    string t2String2 = PaymentBridge.getT2String(t2Token, "");
                    bool flag10 = t2String == "";
                    if (flag10)
                    {
                        t2String = PaymentBridge.getT2String(jtoken, "");
                    }
                    bool flag11 = t2String == "";
                    if (flag11)
                    {
                        PaymentBridge.RaiseUrgentMessage(t2String2);
                    }
                    // A reply without the nested token is either a status bitfield or a top-level
                    // event.
                    bool flag12 = t2Token == null;
                    if (flag12)
                    {
                        t2Token = PaymentBridge.getT2Token(jtoken, "");
                        bool flag13 = t2Token != null;
                        if (flag13)
                        {
                            // The integer is turned into a 32-character binary string and
                            // reversed, so each character position is one status bit, starting
                            // from bit 0.
                            PaymentBridge.operation.ticketState = PaymentBridge.getT2Int(t2Token, "");
                            PaymentBridge.operation.extraText = Convert.ToString(PaymentBridge.operation.ticketState, 2).PadLeft(32, '0');
                            PaymentBridge.operation.extraText = ServerConnection.reverseString(PaymentBridge.operation.extraText);
                            string text = "";
                            for (int j = 0; j < PaymentBridge.operation.extraText.Length; j++)
                            {
                                bool flag14 = PaymentBridge.operation.extraText[j].ToString() == "";
                                if (flag14)
                                {
                                    text = text + j.ToString() + "";
                                }
                            }
                            // The insert-cash prompt appears only when bits 16 to 19, 24, 27 and
                            // 28 each match a literal, the operation is unlocked and in cash-input
                            // mode 2, no update is pending, and the library has no cancel request.
                            bool flag15 = PaymentBridge.operation.extraText.ElementAt(16).ToString() == "" && PaymentBridge.operation.extraText.ElementAt(17).ToString() == "" && PaymentBridge.operation.extraText.ElementAt(18).ToString() == "" && PaymentBridge.operation.extraText.ElementAt(19).ToString() == "" && PaymentBridge.operation.extraText.ElementAt(24).ToString() == "" && PaymentBridge.operation.extraText.ElementAt(27).ToString() == "" && PaymentBridge.operation.extraText.ElementAt(28).ToString() == "" && !PaymentBridge.operation.isLocked && PaymentBridge.operation.input == 2 && !PaymentBridge.operation.updoper && !PaymentBridge.library.CancelRequested;
                            if (flag15)
                            {
                                PaymentBridge.operation.message = Resources.txtIntroduzcaEfectivo;
                                PaymentBridge.RaiseUrgentMessage(Resources.txtIntroduzcaEfectivo);
                            }
                        }
                        else
                        {
                            // Each top-level status literal below starts its own action:
                            // cancelling the payment, switching to card, reporting a refused
                            // connection, finishing the payment, stopping the collection, or
                            // ending the session.
                            t2String = PaymentBridge.getT2String(jtoken, "");
                            bool flag16 = t2String == "";
                            if (flag16)
                            {
                                this.debug("Tomando lectura TOTALES?");
                                // This cancel drives the payment view through PaymentBridge.form
                                // and overwrites pendingCommand, so no further request is sent for
                                // the current command.
                                PaymentBridge.form.contentController.payment.CancelPayment(false);
                                this.pendingCommand = "";
                            }
                            bool flag17 = t2String == "";
                            if (flag17)
                            {
                                PaymentBridge.library.toEMV();
                            }
                            bool flag18 = t2String == "";
                            if (flag18)
                            {
                                this.isConnected = false;
                                this.connectEnabled = false;
                                PaymentBridge.operation.message = Resources.txtNoHayConexion;
                                this.owner.IsBusy = false;
                                PaymentBridge.RaiseErrorCallback(Message.SERVICE_REJECTED_CONNECTION);
                            }
                            bool flag19 = t2String == "";
                            if (flag19)
                            {
                                PaymentBridge.library.finishPayment();
                            }
                            bool flag20 = t2String == "";
                            if (flag20)
                            {
                                PaymentBridge.library.stopCollect(PaymentBridge.library.ExchangeMode);
                            }
                            bool flag21 = t2String == "";
                            if (flag21)
                            {
                                this.owner.IsBusy = false;
                                this.isConnected = false;
                                // The library is closed here only when a cancel was requested.
                                // Otherwise the connection is only marked down and the owner as
                                // not busy.
                                bool cancelRequested = PaymentBridge.library.CancelRequested;
                                if (cancelRequested)
                                {
                                    PaymentBridge.library.close();
                                }
                            }
                        }
                    }
                    else
                    {
                        // For replies with the nested token, capability and configuration keys are
                        // read first, whatever the current command. For each key, IndexOf on the
                        // token's JSON text finds the key, and then its integer is read. A value
                        // of 0 sets noCash or noEMV to true, and any other value sets it to false.
                        bool flag23 = t2String.Equals("");
                        if (flag23)
                        {
                            this.connectEnabled = false;
                            this.transactionDone = true;
                        }
                        bool flag24 = t2Token.ToString().IndexOf("") > -1;
                        if (flag24)
                        {
                            bool flag25 = PaymentBridge.getT2Int(t2Token, "") == 0;
                            if (flag25)
                            {
                                PaymentBridge.operation.noCash = true;
                            }
                            else
                            {
                                PaymentBridge.operation.noCash = false;
                            }
                        }
                        bool flag26 = t2Token.ToString().IndexOf("") > -1;
                        if (flag26)
                        {
                            this.denomDecimals = PaymentBridge.getT2Int(t2Token, "");
                        }
                        bool flag27 = t2Token.ToString().IndexOf("") > -1;
                        if (flag27)
                        {
                            bool flag28 = PaymentBridge.getT2Int(t2Token, "") == 0;
                            if (flag28)
                            {
                                PaymentBridge.operation.noEMV = true;
                            }
                            else
                            {
                                PaymentBridge.operation.noEMV = false;
                            }
                        }
                        bool flag29 = t2String.Contains("");
                        if (flag29)
                        {
                            this.isConnected = true;
                        }
                        string str = this.pendingCommand;
                        if (str == null)
                        {
                            // With a null command there is nothing to route the reply to, so the
                            // next queued token is handled.
                            continue;
                        }
                        // The command-to-case table is built once, with 17 entries for cases 0 to
                        // 16, and stored in MenuLookup.commandCases for every later call. A
                        // command that is not in the table leaves the reply unhandled.
                        Dictionary<string, int> dictionary = MenuLookup.commandCases;
                        if (dictionary == null)
                        {
                            dictionary = new Dictionary<string, int>(17);
                            dictionary.Add("", 0);
                            dictionary.Add("", 1);
                            dictionary.Add("", 2);
                            dictionary.Add("", 3);
                            dictionary.Add("", 4);
                            dictionary.Add("", 5);
                            dictionary.Add("", 6);
                            dictionary.Add("", 7);
                            dictionary.Add("", 8);
                            dictionary.Add("", 9);
                            dictionary.Add("", 10);
                            dictionary.Add("", 11);
                            dictionary.Add("", 12);
                            dictionary.Add("", 13);
                            dictionary.Add("", 14);
                            dictionary.Add("", 15);
                            dictionary.Add("", 16);
                            MenuLookup.commandCases = dictionary;
                        }
                        int num3;
                        if (!MenuLookup.commandCases.TryGetValue(str, out num3))
                        {
                            continue;
                        }
                        switch (num3)
                        {
                            // Replies to the payment operation. The reply text and four amounts,
                            // all in minor units, are read first: cash, order, card and returned.
                            // The status decides whether the operation switches to cash input,
                            // reports a new collect amount, retries, times out, runs out of
                            // change, is denied, or fails. After that the amounts are applied and
                            // any ticket is parsed, but only for a matching order.
                            case 0:
                            {
                                string reply = PaymentBridge.getT2String(t2Token, "");
                                int cashAmount = PaymentBridge.getT2Int(t2Token, "");
                                int orderAmount = PaymentBridge.getT2Int(t2Token, "");
                                int cardAmount = PaymentBridge.getT2Int(t2Token, "");
                                int returnedAmount = PaymentBridge.getT2Int(t2Token, "");
                                bool flag89 = t2String == "";
                                if (flag89)
                                {
                                    PaymentBridge.operation.statusText = PaymentBridge.operation.statusText + "" + reply;
                                    PaymentBridge.operation.message = PaymentBridge.operation.message + "" + reply;
                                    flag = false;
                                }
                                else
                                {
                                    bool flag90 = t2String == "";
                                    if (flag90)
                                    {
                                        // Switching to cash input shows the cancel button, puts
                                        // the operation in input mode 2, and sets inputPending,
                                        // which stops the worker loop from sending the operation
                                        // request again.
                                        ZenviTia.PaymentForm.contentController.payment.SetCancelVisible(true);
                                        PaymentBridge.operation.input = 2;
                                        PaymentBridge.operation.updoper = false;
                                        PaymentBridge.operation.message = Resources.txtIntroduzcaEfectivo;
                                        PaymentBridge.RaiseUrgentMessage(Resources.txtIntroduzcaEfectivo);
                                        this.inputPending = true;
                                    }
                                    // The collect amount is reported only while the operation is
                                    // in cash-input mode 2, and flag stays true so the amounts are
                                    // applied below.
                                    bool flag91 = t2String == "" && PaymentBridge.operation.input == 2;
                                    if (flag91)
                                    {
                                        PaymentBridge.RaiseCollectCallback(cashAmount);
                                        flag = true;
                                    }
                                    bool flag92 = t2String.Contains("");
                                    if (flag92)
                                    {
                                        PaymentBridge.operation.message = reply + "" + Resources.txtPruebeDeNuevo;
                                        PaymentBridge.RaiseUrgentMessage(Resources.txtPruebeDeNuevo);
                                        this.owner.state = 2;
                                        ZenviTia.PaymentForm.contentController.payment.SetCancelVisible(true);
                                        flag = false;
                                        // A retry status only closes the app when the operation is
                                        // already closed. Otherwise the operation stays in
                                        // cash-input mode 2 for another attempt.
                                        bool isClosed = PaymentBridge.operation.isClosed;
                                        if (isClosed)
                                        {
                                            PaymentBridge.RaiseErrorCallback(Message.SAIMAPAY_TIMEOUT);
                                            PaymentBridge.closeCode = 23;
                                            PaymentBridge.closeApp = true;
                                            this.alive = false;
                                            this.owner.close();
                                        }
                                        else
                                        {
                                            PaymentBridge.operation.input = 2;
                                        }
                                    }
                                    bool flag93 = t2String == "";
                                    if (flag93)
                                    {
                                        PaymentBridge.RaiseUrgentMessage("");
                                        PaymentBridge.closeCode = 23;
                                        PaymentBridge.closeApp = true;
                                        this.alive = false;
                                        this.owner.close();
                                    }
                                    bool flag94 = t2String == "";
                                    if (flag94)
                                    {
                                        PaymentBridge.operation.message = Resources.txtNoCambio;
                                        PaymentBridge.RaiseUrgentMessage(Resources.txtNoCambio);
                                        // When the inserted cash and the returned cash differ, the
                                        // gap is shown in major units. For example, cash 2000 and
                                        // returned 1500 give (2000 - 1500) / 100 = 5.
                                        bool flag95 = cashAmount - returnedAmount != 0;
                                        if (flag95)
                                        {
                                            PaymentBridge.operation.message = string.Concat("", (cashAmount - returnedAmount) / 100f, "");
                                        }
                                        PaymentBridge.operation.noEMV = true;
                                        flag = false;
                                        PaymentBridge.operation.amount_cash = 0;
                                        PaymentBridge.operation.amount_emv = 0;
                                        PaymentBridge.operation.noChange = true;
                                        PaymentBridge.operation.isLocked = false;
                                        // noChange stays true for about 1 s, during which the
                                        // worker loop can see it. The sleep blocks this reader
                                        // thread, so no replies are read meanwhile.
                                        Thread.Sleep(1000);
                                        PaymentBridge.operation.noChange = false;
                                        // When the registry flag for single operation is not set,
                                        // the operation is sent again after another second so the
                                        // user can pay another way. When it is set, the session
                                        // closes.
                                        if (!PaymentBridge.library.Registry.singleOperation)
                                        {
                                            Thread.Sleep(1000);
                                            this.sendMessage(PaymentBridge.operation.toString(this.owner.Config.showCashPayment));
                                        }
                                        else
                                        {
                                            PaymentBridge.closeApp = true;
                                            this.alive = false;
                                            this.owner.close();
                                        }
                                    }
                                    bool flag96 = t2String.Equals("");
                                    if (flag96)
                                    {
                                        this.alive = false;
                                        // The 2 s pause happens before the denial is logged and
                                        // reported. It blocks the reader thread.
                                        Thread.Sleep(2000);
                                        PaymentBridge.library.Log.Write(0, new string[]
                                        {
                                            "" + PaymentBridge.operation.message
                                        });
                                        PaymentBridge.RaiseErrorCallback(Message.OPERATION_DENIED);
                                        if (PaymentBridge.operation.isClosed)
                                        {
                                            PaymentBridge.closeCode = 22;
                                            PaymentBridge.closeApp = true;
                                            this.owner.close();
                                        }
                                    }
                                    // Only statuses of at least five characters are compared here,
                                    // so Substring(0, 5) cannot throw.
                                    bool flag97 = t2String.Length >= 5 && t2String.Substring(0, 5) == "";
                                    if (flag97)
                                    {
                                        PaymentBridge.library.Log.Write(0, new string[]
                                        {
                                            "" + PaymentBridge.operation.message
                                        });
                                        PaymentBridge.RaiseErrorCallback(Message.SAIMAPAY_ERROR);
                                        if (PaymentBridge.operation.isClosed)
                                        {
                                            PaymentBridge.closeCode = 23;
                                            PaymentBridge.closeApp = true;
                                            this.alive = false;
                                            this.owner.close();
                                        }
                                    }
                                }
                                // Amounts are applied only when the reply's order amount equals
                                // the operation total, the status does not equal the literal, and
                                // no error status above has set flag to false. For example, an
                                // order amount of 1250 matches an amount_total of 1250.0.
                                bool flag98 = (double)orderAmount == PaymentBridge.operation.amount_total && t2String != "" && flag;
                                if (flag98)
                                {
                                    try
                                    {
                                        int.Parse(t2String.Substring(3, 3));
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    bool flag99 = t2String == "";
                                    if (flag99)
                                    {
                                        PaymentBridge.operation.amount_cash = cashAmount;
                                        PaymentBridge.operation.amount_emv = cardAmount;
                                    }
                                    bool flag100 = PaymentBridge.getT2String(t2Token, "") != null && !PaymentBridge.getT2String(t2Token, "").Equals("") && !PaymentBridge.getT2String(t2Token, "").Contains("") && t2String == "";
                                    if (flag100)
                                    {
                                        PaymentBridge.operation.message = reply;
                                    }
                                    // paid is recomputed for every matching reply. Only one status
                                    // can make it true, and only when getRemaining is at or below
                                    // zero.
                                    bool paidNow = false;
                                    bool flag101 = t2String == "";
                                    if (flag101)
                                    {
                                        paidNow = PaymentBridge.operation.getRemaining() <= 0.0;
                                    }
                                    PaymentBridge.operation.paid = paidNow;
                                    bool paid = PaymentBridge.operation.paid;
                                    if (paid)
                                    {
                                        PaymentBridge.operation.isLocked = PaymentBridge.operation.paid;
                                    }
                                    // With autoOK equal to 1, a remaining amount of exactly zero
                                    // shows payment correct, and a negative remaining amount
                                    // (change due) shows payment correct with change. Both lock
                                    // the operation and mark the transaction done.
                                    bool flag102 = PaymentBridge.operation.autoOK == 1;
                                    if (flag102)
                                    {
                                        bool flag103 = PaymentBridge.operation.getRemaining() == 0.0;
                                        if (flag103)
                                        {
                                            PaymentBridge.operation.message = Resources.txtPagoCorrecto;
                                            PaymentBridge.RaiseUrgentMessage(Resources.txtPagoCorrecto);
                                            PaymentBridge.operation.isLocked = true;
                                            this.transactionDone = true;
                                        }
                                        else
                                        {
                                            bool flag104 = PaymentBridge.operation.getRemaining() < 0.0;
                                            if (flag104)
                                            {
                                                PaymentBridge.operation.message = Resources.txtPagoCorrectoCambio;
                                                PaymentBridge.RaiseUrgentMessage(Resources.txtPagoCorrectoCambio);
                                                PaymentBridge.operation.isLocked = true;
                                                this.transactionDone = true;
                                            }
                                        }
                                    }
                                    // A parsed ticket ends the operation: it is printed when
                                    // Config.printTicket is set, and after a 2 s pause the ticket
                                    // callback is raised, CurrentResult is stored, closeCode 0 is
                                    // set and the owner is closed. PaymentBridge.operation is then
                                    // set to null, and the next queued token creates a new one.
                                    JToken ticketToken = PaymentBridge.getT2Token(jtoken, "");
                                    bool flag105 = ticketToken != null;
                                    if (flag105)
                                    {
                                        PaymentBridge.operation.ticket = new Ticket();
                                        bool flag106 = PaymentBridge.operation.ticket.ParseResponse(ticketToken);
                                        if (flag106)
                                        {
                                            bool printTicket = this.owner.Config.printTicket;
                                            if (printTicket)
                                            {
                                                PaymentBridge.operation.message = Resources.txtPagoCorrectoImprimiendo;
                                                PaymentBridge.RaiseUrgentMessage(Resources.txtPagoCorrectoImprimiendo);
                                                PaymentBridge.library.Log.Write(0, new string[]
                                                {
                                                    ""
                                                });
                                                PaymentBridge.operation.ticket.printTicket();
                                                this.transactionDone = true;
                                            }
                                            else
                                            {
                                                bool isLocked = PaymentBridge.operation.isLocked;
                                                if (!isLocked)
                                                {
                                                    PaymentBridge.operation.isLocked = true;
                                                }
                                            }
                                            Thread.Sleep(2000);
                                            try
                                            {
                                                PaymentBridge.RaiseTicketOkCallback(PaymentBridge.operation.ticket);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                            this.owner.CurrentResult = new OperationTicket(PaymentBridge.operation, PaymentBridge.operation.ticket);
                                            PaymentBridge.closeCode = 0;
                                            PaymentBridge.closeApp = true;
                                            this.alive = false;
                                            this.owner.close();
                                            PaymentBridge.operation = null;
                                        }
                                        else
                                        {
                                            // A ticket that fails to parse keeps the operation
                                            // open, with owner state 2 and a prefixed message.
                                            this.owner.state = 2;
                                            PaymentBridge.operation.message = "" + PaymentBridge.operation.message;
                                        }
                                    }
                                }
                                // After a literal is removed, the status is parsed as a number. A
                                // status that is not numeric leaves the code at 0, which matches
                                // no case.
                                int resultCode = 0;
                                try
                                {
                                    resultCode = int.Parse(t2String.Replace("", ""));
                                }
                                catch (Exception)
                                {
                                }
                                switch (resultCode)
                                {
                                    // Code 104 first marks the transaction as not done. When the
                                    // second status string is one of five literals, authorization
                                    // is requested. Otherwise the session closes with closeCode 12
                                    // and the connection is marked down.
                                    case 104:
                                    {
                                        this.transactionDone = false;
                                        string reason = t2String2;
                                        bool flag107 = reason != null && (reason == "" || reason == "" || reason == "" || reason == "" || reason == "");
                                        if (flag107)
                                        {
                                            this.requestAuthorization();
                                        }
                                        else
                                        {
                                            PaymentBridge.closeCode = 12;
                                            PaymentBridge.closeApp = true;
                                            this.pendingCommand = "";
                                            this.isConnected = false;
                                            this.owner.IsBusy = false;
                                        }
                                        break;
                                    }
                                    // These codes always request authorization. Like 104, they go
                                    // through the dispatcher with requestAuthorization.
                                    case 114:
                                    case 115:
                                    case 116:
                                    case 117:
                                    case 461:
                                        this.requestAuthorization();
                                        break;
                                }
                                // PendingClose, which the worker loop sets when it sends a
                                // request, is cleared when its matching status arrives. The
                                // operation may have been set to null earlier in this reply, hence
                                // the null check.
                                bool flag108 = PaymentBridge.library.PendingClose && t2String == "";
                                if (flag108)
                                {
                                    PaymentBridge.library.PendingClose = false;
                                    if (PaymentBridge.operation != null)
                                    {
                                        PaymentBridge.operation.message = "";
                                    }
                                }
                                break;
                            }
                            // Replies to a collection in progress. The cash amount, in minor
                            // units, is stored and reported only when it differs from the last
                            // reported value: 1250 followed by 1250 reports once. A zero amount
                            // leaves collected unchanged. One status always reports a zero amount.
                            case 1:
                            {
                                JToken t2Token2 = PaymentBridge.getT2Token(jtoken, "");
                                int t2Int = PaymentBridge.getT2Int(t2Token2, "");
                                bool flag30 = t2String.Equals("");
                                if (flag30)
                                {
                                    PaymentBridge.RaiseCollectCallback(0);
                                }
                                bool flag31 = t2Int != 0;
                                if (flag31)
                                {
                                    bool flag32 = (double)t2Int / 100.0 != collected;
                                    if (flag32)
                                    {
                                        try
                                        {
                                            PaymentBridge.operation.amount_cash = t2Int;
                                            PaymentBridge.RaiseCollectCallback(t2Int);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                    collected = (double)t2Int / 100.0;
                                }
                                bool flag33 = t2String.Contains("");
                                if (flag33)
                                {
                                    bool flag34 = t2String != "";
                                    if (flag34)
                                    {
                                        flag = false;
                                        this.owner.IsBusy = false;
                                        PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                                    }
                                }
                                break;
                            }
                            // Inventory replies for two commands. Up to 20 denominations are built
                            // into a fixed array, at the same index as their entry in the reply,
                            // and entries whose first integer is zero or less are left null. A
                            // 21st entry throws, and the catch still raises the inventory callback
                            // with the entries built so far. summaryText receives one line per
                            // entry, with the value in major units.
                            case 2:
                            case 3:
                            {
                                t2Token = PaymentBridge.getT2Token(jtoken, "");
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                this.summaryText = "";
                                bool flag35 = t2String == "" || t2String == "";
                                if (flag35)
                                {
                                    JToken t2Token4 = PaymentBridge.getT2Token(jtoken, "");
                                    JArray t2StringArray = PaymentBridge.getT2StringArray(t2Token4, "");
                                    Denomination[] array = new Denomination[20];
                                    // Setting alive to false here marks the session as finished
                                    // before the inventory is reported.
                                    this.alive = false;
                                    try
                                    {
                                        this.summaryText = "" + Resources.txtValor + "" + Resources.txtUnidades + "";
                                        for (int k = 0; k < t2StringArray.Count; k++)
                                        {
                                            bool flag36 = PaymentBridge.getT2Int(t2StringArray[k], "") <= 0;
                                            if (flag36)
                                            {
                                                continue;
                                            }
                                            array[k] = new Denomination(PaymentBridge.getT2Int(t2StringArray[k], ""), PaymentBridge.getT2Int(t2StringArray[k], ""), PaymentBridge.getT2Int(t2StringArray[k], ""), PaymentBridge.operation.currency.ToString(), this.denomDecimals);
                                            this.summaryText = string.Concat(new object[]
                                            {
                                                this.summaryText,
                                                (double)PaymentBridge.getT2Int(t2StringArray[k], "") / 100.0,
                                                "",
                                                PaymentBridge.getT2Int(t2StringArray[k], ""),
                                                PaymentBridge.getT2Int(t2StringArray[k], ""),
                                                ""
                                            });
                                        }
                                        this.owner.IsBusy = false;
                                        this.debug("");
                                        PaymentBridge.RaiseInventoryCallback(array);
                                    }
                                    catch (Exception)
                                    {
                                        PaymentBridge.RaiseInventoryCallback(array);
                                    }
                                    this.transactionDone = true;
                                    this.owner.IsBusy = false;
                                }
                                bool flag37 = t2String.Contains("");
                                if (flag37)
                                {
                                    bool flag38 = t2String != "";
                                    if (flag38)
                                    {
                                        flag = false;
                                        this.owner.IsBusy = false;
                                        PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                                    }
                                }
                                break;
                            }
                            // A totals reply builds a Total from the nested token, raises the
                            // totals callback and closes with closeCode 0. Without that token, the
                            // status chooses closeCode 11 (invalid parameter) or 23 (service
                            // error). Any exception gives closeCode 10 and UNABLE_TO_GET_TOTALS.
                            // Every path marks the transaction done.
                            case 4:
                            {
                                JToken t2Token5 = PaymentBridge.getT2Token(jtoken, "");
                                try
                                {
                                    bool flag39 = t2Token5 != null;
                                    if (flag39)
                                    {
                                        PaymentBridge.totals = new Total(t2Token5);
                                        try
                                        {
                                            PaymentBridge.RaiseTotalsCallback(PaymentBridge.totals);
                                            this.debug("");
                                            PaymentBridge.closeCode = 0;
                                            PaymentBridge.closeApp = true;
                                            this.pendingCommand = "";
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        this.transactionDone = true;
                                        this.owner.IsBusy = false;
                                    }
                                    else
                                    {
                                        t2Token = PaymentBridge.getT2Token(jtoken, "");
                                        t2String = PaymentBridge.getT2String(t2Token, "");
                                        bool flag40 = t2String == "";
                                        if (flag40)
                                        {
                                            try
                                            {
                                                PaymentBridge.RaiseErrorCallback(Message.INVALID_PARAMETER);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                            PaymentBridge.closeCode = 11;
                                            PaymentBridge.closeApp = true;
                                            this.pendingCommand = "";
                                            this.transactionDone = true;
                                            this.owner.IsBusy = false;
                                        }
                                        bool flag41 = t2String.Contains("");
                                        if (flag41)
                                        {
                                            bool flag42 = t2String != "";
                                            if (flag42)
                                            {
                                                try
                                                {
                                                    PaymentBridge.RaiseErrorCallback(Message.SAIMAPAY_ERROR);
                                                }
                                                catch (Exception)
                                                {
                                                }
                                                PaymentBridge.closeCode = 23;
                                                PaymentBridge.closeApp = true;
                                                this.pendingCommand = "";
                                                this.transactionDone = true;
                                                this.owner.IsBusy = false;
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    PaymentBridge.closeCode = 10;
                                    PaymentBridge.closeApp = true;
                                    this.pendingCommand = "";
                                    PaymentBridge.RaiseErrorCallback(Message.UNABLE_TO_GET_TOTALS);
                                    this.transactionDone = true;
                                    this.owner.IsBusy = false;
                                }
                                break;
                            }
                            // A cover reply raises the ticket-ok callback with no ticket on
                            // success, or COVER_NOT_OPEN on an error status. Either way, the owner
                            // is no longer busy.
                            case 5:
                            {
                                t2Token = PaymentBridge.getT2Token(jtoken, "");
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                this.summaryText = "";
                                bool flag43 = t2String.Equals("");
                                if (flag43)
                                {
                                    this.debug("Cover is OK");
                                    PaymentBridge.RaiseTicketOkCallback(null);
                                    this.owner.IsBusy = false;
                                    this.transactionDone = true;
                                }
                                bool flag44 = t2String.Contains("");
                                if (flag44)
                                {
                                    bool flag45 = t2String != "";
                                    if (flag45)
                                    {
                                        this.debug("Cover is NOT Opened");
                                        PaymentBridge.RaiseErrorCallback(Message.COVER_NOT_OPEN);
                                        this.owner.IsBusy = false;
                                        this.transactionDone = true;
                                    }
                                }
                                break;
                            }
                            // Two success statuses are accepted for the cassette. An error status
                            // raises CASSETTE_NOT_RELEASED. Both outcomes mark the transaction
                            // done.
                            case 6:
                            {
                                t2Token = PaymentBridge.getT2Token(jtoken, "");
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                this.summaryText = "";
                                bool flag46 = t2String.Equals("") || t2String.Equals("");
                                if (flag46)
                                {
                                    this.debug("Cassette is OK");
                                    PaymentBridge.RaiseTicketOkCallback(null);
                                    this.owner.IsBusy = false;
                                    this.transactionDone = true;
                                }
                                bool flag47 = t2String.Contains("");
                                if (flag47)
                                {
                                    bool flag48 = t2String != "";
                                    if (flag48)
                                    {
                                        this.debug("Cassette is NOT released");
                                        PaymentBridge.RaiseErrorCallback(Message.CASSETTE_NOT_RELEASED);
                                        this.owner.IsBusy = false;
                                        this.transactionDone = true;
                                    }
                                }
                                break;
                            }
                            // This case reads the status from the token found earlier, not a new
                            // one. Any of four success literals closes with closeCode 0, and an
                            // error status raises CASH_ERROR and sets closeApp.
                            case 7:
                            {
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                bool flag49 = t2String == "" || t2String == "" || t2String == "" || t2String == "";
                                if (flag49)
                                {
                                    PaymentBridge.RaiseTicketOkCallback(null);
                                    try
                                    {
                                        this.debug("");
                                        PaymentBridge.closeCode = 0;
                                        PaymentBridge.closeApp = true;
                                        this.pendingCommand = "";
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    this.transactionDone = true;
                                    this.owner.IsBusy = false;
                                }
                                else
                                {
                                    bool flag50 = t2String.Contains("");
                                    if (flag50)
                                    {
                                        bool flag51 = t2String != "";
                                        if (flag51)
                                        {
                                            PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                                            this.owner.IsBusy = false;
                                            this.transactionDone = true;
                                            PaymentBridge.closeApp = true;
                                            this.pendingCommand = "";
                                        }
                                    }
                                }
                                break;
                            }
                            // Like case 7, but with one success literal, and a success also sets
                            // closeApp.
                            case 8:
                            {
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                bool flag52 = t2String == "";
                                if (flag52)
                                {
                                    PaymentBridge.RaiseTicketOkCallback(null);
                                    this.owner.IsBusy = false;
                                    this.transactionDone = true;
                                    PaymentBridge.closeApp = true;
                                }
                                else
                                {
                                    bool flag53 = t2String.Contains("");
                                    if (flag53)
                                    {
                                        bool flag54 = t2String != "";
                                        if (flag54)
                                        {
                                            PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                                            this.owner.IsBusy = false;
                                            this.transactionDone = true;
                                            PaymentBridge.closeApp = true;
                                            this.pendingCommand = "";
                                        }
                                    }
                                }
                                break;
                            }
                            // On success, with queuedCommand equal to the literal, the session
                            // ends. Otherwise the queued command becomes pendingCommand again. Two
                            // other statuses also restore the queued command. Clearing
                            // dispatchQueued here allows the next authorization request to be
                            // dispatched.
                            case 9:
                            {
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                bool flag55 = t2String == "";
                                if (flag55)
                                {
                                    this.debug("");
                                    this.dispatchQueued = false;
                                    bool flag56 = this.queuedCommand == "";
                                    if (flag56)
                                    {
                                        PaymentBridge.RaiseTicketOkCallback(null);
                                        this.owner.IsBusy = false;
                                        this.transactionDone = true;
                                        PaymentBridge.closeApp = true;
                                        this.pendingCommand = "";
                                    }
                                    else
                                    {
                                        this.debug("" + this.queuedCommand);
                                        PaymentBridge.library.PendingClose = false;
                                        this.transactionDone = true;
                                        this.pendingCommand = this.queuedCommand;
                                        this.refreshPending = false;
                                        this.queuedCommand = "";
                                        PaymentBridge.operation.message = "";
                                    }
                                }
                                else
                                {
                                    bool flag57 = t2String == "" || t2String == "";
                                    if (flag57)
                                    {
                                        this.debug("" + this.queuedCommand);
                                        PaymentBridge.library.PendingClose = false;
                                        this.transactionDone = true;
                                        this.pendingCommand = this.queuedCommand;
                                        this.refreshPending = false;
                                        this.queuedCommand = "";
                                        PaymentBridge.operation.message = "";
                                    }
                                    else
                                    {
                                        bool flag58 = t2String.Contains("");
                                        if (flag58)
                                        {
                                            PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                                            this.debug("");
                                            PaymentBridge.operation.message = "";
                                            PaymentBridge.library.PendingClose = false;
                                            try
                                            {
                                                ZenviTia.PaymentForm.contentController.payment.SetCancelVisible(true);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                            // Any of four statuses aborts the operation locally through
                            // abortOperation, with closeCode 9.
                            case 10:
                            {
                                t2Token = PaymentBridge.getT2Token(jtoken, "");
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                bool flag59 = t2String.Equals("") || t2String.Equals("") || t2String.Equals("") || t2String.Equals("");
                                if (flag59)
                                {
                                    this.abortOperation();
                                }
                                break;
                            }
                            // Withdrawal progress reports the cash amount. Success shows the
                            // withdrawn message and closes the form. An error status reports
                            // CASH_ERROR, then closes the form after 1 s.
                            case 11:
                            {
                                t2Token = PaymentBridge.getT2Token(jtoken, "");
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                this.summaryText = "";
                                bool flag60 = t2String == "";
                                if (flag60)
                                {
                                    int t2Int2 = PaymentBridge.getT2Int(t2Token, "");
                                    PaymentBridge.RaiseCollectCallback(t2Int2);
                                    PaymentBridge.operation.amount_cash = t2Int2;
                                }
                                bool flag61 = t2String.Equals("");
                                if (flag61)
                                {
                                    PaymentBridge.RaiseTicketOkCallback(null);
                                    this.transactionDone = true;
                                    this.owner.IsBusy = false;
                                    PaymentBridge.operation.message = Resources.txtCantidadRetirada;
                                    bool flag62 = PaymentBridge.form != null;
                                    if (flag62)
                                    {
                                        PaymentBridge.form.close();
                                    }
                                }
                                bool flag63 = t2String.Contains("");
                                if (flag63)
                                {
                                    bool flag64 = t2String != "";
                                    if (flag64)
                                    {
                                        try
                                        {
                                            this.owner.IsBusy = false;
                                            this.debug("" + Message.CASH_ERROR);
                                            PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                                            PaymentBridge.operation.message = Resources.txtError;
                                            Thread.Sleep(1000);
                                            bool flag65 = PaymentBridge.form != null;
                                            if (flag65)
                                            {
                                                PaymentBridge.form.close();
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                                break;
                            }
                            // Refund replies. A message field, when present, replaces the
                            // operation message, and amount updates are reported. A success status
                            // with a ticket stores the result, closes with closeCode 0 and sets
                            // the operation to null. A denial, service error or invalid parameter
                            // closes with code 22, 13 or 11. Two cancel statuses close with code 7
                            // and raise TRANSACTION_CANCELLED.
                            case 12:
                            {
                                t2Token = PaymentBridge.getT2Token(jtoken, "");
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                string t2String3 = PaymentBridge.getT2String(t2Token, "");
                                bool flag66 = t2String3 != "";
                                if (flag66)
                                {
                                    PaymentBridge.operation.message = t2String3;
                                }
                                bool flag67 = t2String == "";
                                if (flag67)
                                {
                                    int t2Int3 = PaymentBridge.getT2Int(t2Token, "");
                                    int t2Int4 = PaymentBridge.getT2Int(t2Token, "");
                                    PaymentBridge.RaiseCollectCallback(t2Int3);
                                    PaymentBridge.operation.amount_cash = t2Int3;
                                    PaymentBridge.operation.amount_emv = t2Int4;
                                }
                                bool flag68 = t2String != "";
                                if (flag68)
                                {
                                    JToken t2Token11 = PaymentBridge.getT2Token(jtoken, "");
                                    bool flag69 = t2String == "" || t2String == "";
                                    if (flag69)
                                    {
                                        int t2Int5 = PaymentBridge.getT2Int(t2Token, "");
                                        PaymentBridge.operation.amount_emv = t2Int5;
                                        Ticket ticket = new Ticket();
                                        bool flag70 = ticket.ParseResponse(t2Token11);
                                        if (flag70)
                                        {
                                            this.debug("");
                                            PaymentBridge.operation.ticket = ticket;
                                            try
                                            {
                                                PaymentBridge.RaiseTicketOkCallback(PaymentBridge.operation.ticket);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                        else
                                        {
                                            this.debug("");
                                        }
                                        this.owner.CurrentResult = new OperationTicket(PaymentBridge.operation, ticket);
                                        PaymentBridge.operation.message = Resources.txtDevolucionRealizada;
                                        PaymentBridge.RaiseUrgentMessage(Resources.txtDevolucionRealizada);
                                        PaymentBridge.closeCode = 0;
                                        this.owner.close();
                                        PaymentBridge.operation = null;
                                    }
                                    else
                                    {
                                        bool flag71 = t2String.Equals("");
                                        if (flag71)
                                        {
                                            PaymentBridge.library.Log.Write(0, new string[]
                                            {
                                                "" + PaymentBridge.operation.message
                                            });
                                            PaymentBridge.RaiseErrorCallback(Message.OPERATION_DENIED);
                                            Thread.Sleep(2000);
                                            PaymentBridge.closeCode = 22;
                                            bool flag72 = PaymentBridge.form != null;
                                            if (flag72)
                                            {
                                                PaymentBridge.form.close();
                                            }
                                            PaymentBridge.closeApp = true;
                                            this.pendingCommand = "";
                                            this.alive = false;
                                        }
                                        else
                                        {
                                            bool flag73 = t2String.Contains("");
                                            if (flag73)
                                            {
                                                flag = false;
                                                this.owner.IsBusy = false;
                                                this.debug("");
                                                PaymentBridge.closeCode = 13;
                                                PaymentBridge.closeApp = true;
                                                this.pendingCommand = "";
                                                this.alive = false;
                                                PaymentBridge.RaiseErrorCallback(Message.SAIMAPAY_ERROR);
                                                bool flag74 = PaymentBridge.form != null;
                                                if (flag74)
                                                {
                                                    PaymentBridge.form.close();
                                                }
                                            }
                                            else
                                            {
                                                bool flag75 = t2String == "";
                                                if (flag75)
                                                {
                                                    this.debug("");
                                                    PaymentBridge.RaiseErrorCallback(Message.INVALID_PARAMETER);
                                                    PaymentBridge.closeCode = 11;
                                                    PaymentBridge.closeApp = true;
                                                    this.pendingCommand = "";
                                                }
                                            }
                                        }
                                    }
                                    bool flag76 = t2String.Equals("") || t2String.Equals("");
                                    if (flag76)
                                    {
                                        // The no-change message is used only when the operation
                                        // type equals "2".
                                        bool flag77 = PaymentBridge.operation.type == 2.ToString();
                                        if (flag77)
                                        {
                                            PaymentBridge.operation.message = Resources.txtNoCambio;
                                            this.debug("");
                                        }
                                        flag = false;
                                        this.owner.IsBusy = false;
                                        PaymentBridge.closeCode = 7;
                                        PaymentBridge.closeApp = true;
                                        this.pendingCommand = "";
                                        bool flag78 = PaymentBridge.form != null;
                                        if (flag78)
                                        {
                                            PaymentBridge.form.close();
                                        }
                                        this.alive = false;
                                        PaymentBridge.RaiseErrorCallback(Message.TRANSACTION_CANCELLED);
                                    }
                                }
                                break;
                            }
                            // Like the inventory case, but no entries are filtered out. After the
                            // array is reported, the collect amount read from the reply is
                            // reported too, or 0 if it could not be read, followed by the
                            // ticket-ok callback.
                            case 13:
                            {
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                int num4 = 0;
                                try
                                {
                                    num4 = PaymentBridge.getT2Int(t2Token, "");
                                }
                                catch (Exception)
                                {
                                }
                                bool flag79 = t2String == "" || t2String == "";
                                if (flag79)
                                {
                                    bool flag80 = PaymentBridge.form != null;
                                    if (flag80)
                                    {
                                        PaymentBridge.form.close();
                                    }
                                    JToken t2Token12 = PaymentBridge.getT2Token(jtoken, "");
                                    JArray t2StringArray2 = PaymentBridge.getT2StringArray(t2Token12, "");
                                    Denomination[] array2 = new Denomination[20];
                                    this.alive = false;
                                    try
                                    {
                                        for (int l = 0; l < t2StringArray2.Count; l++)
                                        {
                                            array2[l] = new Denomination(PaymentBridge.getT2Int(t2StringArray2[l], ""), PaymentBridge.getT2Int(t2StringArray2[l], ""), PaymentBridge.getT2Int(t2StringArray2[l], ""), PaymentBridge.operation.currency.ToString(), this.denomDecimals);
                                        }
                                        this.owner.IsBusy = false;
                                        PaymentBridge.library.Log.Write(0, new string[]
                                        {
                                            ""
                                        });
                                        PaymentBridge.RaiseInventoryCallback(array2);
                                    }
                                    catch (Exception)
                                    {
                                        PaymentBridge.RaiseInventoryCallback(array2);
                                    }
                                    PaymentBridge.RaiseCollectCallback(num4);
                                    PaymentBridge.RaiseTicketOkCallback(null);
                                    this.owner.IsBusy = false;
                                    this.transactionDone = true;
                                }
                                bool flag81 = t2String.Contains("");
                                if (flag81)
                                {
                                    bool flag82 = t2String != "";
                                    if (flag82)
                                    {
                                        flag = false;
                                        this.owner.IsBusy = false;
                                        PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                                    }
                                }
                                break;
                            }
                            // Two withdrawal commands share this handler. Completion counts only
                            // when two strings read from the reply are equal. A no-change status
                            // raises NO_CHANGE, and other error statuses raise CASH_ERROR.
                            case 14:
                            case 15:
                            {
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                bool flag83 = t2String == "";
                                if (flag83)
                                {
                                    int t2Int6 = PaymentBridge.getT2Int(t2Token, "");
                                    PaymentBridge.RaiseCollectCallback(t2Int6);
                                    PaymentBridge.operation.amount_cash = t2Int6;
                                }
                                bool flag84 = t2String == "" || t2String == "";
                                if (flag84)
                                {
                                    bool flag85 = PaymentBridge.getT2String(t2Token, "") == PaymentBridge.getT2String(t2Token, "");
                                    if (flag85)
                                    {
                                        PaymentBridge.library.Log.Write(0, new string[]
                                        {
                                            ""
                                        });
                                        PaymentBridge.RaiseTicketOkCallback(null);
                                        this.owner.IsBusy = false;
                                        this.transactionDone = true;
                                        PaymentBridge.operation.message = Resources.txtCantidadRetirada;
                                        bool flag86 = PaymentBridge.form != null;
                                        if (flag86)
                                        {
                                            PaymentBridge.form.close();
                                        }
                                    }
                                }
                                else
                                {
                                    bool flag87 = t2String == "";
                                    if (flag87)
                                    {
                                        PaymentBridge.RaiseErrorCallback(Message.NO_CHANGE);
                                    }
                                    else
                                    {
                                        bool flag88 = t2String.Contains("");
                                        if (flag88)
                                        {
                                            PaymentBridge.RaiseErrorCallback(Message.CASH_ERROR);
                                        }
                                    }
                                }
                                break;
                            }
                            // A ticket query reply. A parsed ticket is stored, printed when
                            // configured and reported, and the session closes with code 0. Error
                            // statuses set flag to false, which closes with closeCode 23. Whatever
                            // the outcome, the transaction ends up done and the owner not busy.
                            case 16:
                            {
                                t2Token = PaymentBridge.getT2Token(jtoken, "");
                                t2String = PaymentBridge.getT2String(t2Token, "");
                                string t2String4 = PaymentBridge.getT2String(t2Token, "");
                                bool flag109 = t2String4 != "";
                                if (flag109)
                                {
                                    JToken t2Token15 = PaymentBridge.getT2Token(jtoken, "");
                                    bool flag110 = t2Token15 != null;
                                    if (flag110)
                                    {
                                        Ticket ticket3 = new Ticket();
                                        bool flag111 = ticket3.ParseResponse(t2Token15);
                                        if (flag111)
                                        {
                                            PaymentBridge.operation.ticket = ticket3;
                                            bool flag112 = this.owner.Config.printTicket;
                                            if (flag112)
                                            {
                                                PaymentBridge.library.Log.Write(0, new string[]
                                                {
                                                    ""
                                                });
                                                PaymentBridge.operation.ticket.printTicket();
                                                this.transactionDone = true;
                                            }
                                        }
                                        PaymentBridge.operation.isLocked = true;
                                        try
                                        {
                                            PaymentBridge.RaiseTicketOkCallback(PaymentBridge.operation.ticket);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        this.owner.CurrentResult = new OperationTicket(PaymentBridge.operation, ticket3);
                                        this.debug("");
                                        PaymentBridge.closeCode = 0;
                                        PaymentBridge.closeApp = true;
                                        this.pendingCommand = "";
                                        this.transactionDone = true;
                                        this.owner.IsBusy = false;
                                    }
                                }
                                bool flag95b = t2String == "";
                                if (flag95b)
                                {
                                    try
                                    {
                                        PaymentBridge.RaiseErrorCallback(Message.SAIMAPAY_ERROR);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    this.transactionDone = true;
                                    this.owner.IsBusy = false;
                                }
                                else
                                {
                                    bool flag96b = t2String == "";
                                    if (flag96b)
                                    {
                                        flag = false;
                                        PaymentBridge.RaiseErrorCallback(Message.TRANSACTION_NOT_FOUND);
                                    }
                                    else
                                    {
                                        bool flag97b = t2String == "";
                                        if (flag97b)
                                        {
                                            flag = false;
                                            PaymentBridge.RaiseErrorCallback(Message.INVALID_PARAMETER);
                                        }
                                        else
                                        {
                                            bool flag98b = t2String.Contains("") && t2String != "";
                                            if (flag98b)
                                            {
                                                flag = false;
                                                PaymentBridge.RaiseErrorCallback(Message.SAIMAPAY_ERROR);
                                            }
                                            else
                                            {
                                                bool flag100b = t2String.Equals("") || t2String.Equals("");
                                                if (flag100b)
                                                {
                                                    flag = false;
                                                    PaymentBridge.RaiseErrorCallback(Message.TRANSACTION_CANCELLED);
                                                }
                                            }
                                        }
                                    }
                                }
                                bool flag101b = !flag;
                                if (flag101b)
                                {
                                    this.debug("");
                                    PaymentBridge.closeCode = 23;
                                    PaymentBridge.closeApp = true;
                                    this.pendingCommand = "";
                                }
                                this.transactionDone = true;
                                this.owner.IsBusy = false;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets refreshPending and queues handleAuthorization on the payment dialog's dispatcher at
        /// idle priority, since it shows UI. While dispatchQueued is true, later requests only set
        /// refreshPending, so a burst of authorization codes opens one prompt.
        /// </summary>
        private void requestAuthorization()
        {
            this.refreshPending = true;
            bool flag = !this.dispatchQueued;
            if (flag)
            {
                this.dispatchQueued = true;
                PaymentDialog.form.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(this.handleAuthorization));
            }
        }

        /// <summary>
        /// Shows the keypad as a modal dialog. This must run on the dispatcher thread, which is
        /// where handleAuthorization calls it. When the dialog is accepted, the entry is copied
        /// into the target only if its exact type is TextBox, and true is returned only if the
        /// entry equals the decrypted stored password. Any exception, including from decryption,
        /// makes the result false.
        /// </summary>
        internal bool promptPassword(object target)
        {
            bool flag = false;
            try
            {
                passwordPad = new Passwordpad(PaymentDialog.form, false);
                passwordPad.Topmost = true;
                passwordPad.Activate();
                flag = passwordPad.ShowDialog().Value;
                bool flag2 = flag;
                if (flag2)
                {
                    bool flag3 = target.GetType() == typeof(TextBox);
                    if (flag3)
                    {
                        (target as TextBox).Text = passwordPad.Result;
                    }
                    flag = (passwordPad.Result == this.decryptSetting(PaymentBridge.library.Config.storedPassword));
                }
            }
            catch (Exception)
            {
            }
            return flag;
        }

        /// <summary>
        /// Decodes the value from Base64 and decrypts it with TripleDES in ECB mode with PKCS7
        /// padding. The key is the 16-byte MD5 hash of a settings value, used as a two-key
        /// TripleDES key. The plaintext bytes are read as UTF-8. Invalid Base64 or bad padding
        /// throws to the caller.
        /// </summary>
        internal string decryptSetting(string value)
        {
            byte[] array;
            byte[] array2 = Convert.FromBase64String(value);
            new AppSettingsReader();
            string text = (string)Settings.Default[""];
            MD5CryptoServiceProvider md5CryptoServiceProvider = new MD5CryptoServiceProvider();
            array = md5CryptoServiceProvider.ComputeHash(Encoding.UTF8.GetBytes(text));
            md5CryptoServiceProvider.Clear();
            TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
            tripleDESCryptoServiceProvider.Key = array;
            tripleDESCryptoServiceProvider.Mode = CipherMode.ECB;
            tripleDESCryptoServiceProvider.Padding = PaddingMode.PKCS7;
            ICryptoTransform cryptoTransform = tripleDESCryptoServiceProvider.CreateDecryptor();
            byte[] bytes = cryptoTransform.TransformFinalBlock(array2, 0, array2.Length);
            tripleDESCryptoServiceProvider.Clear();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// The ThreadStart target for the worker thread.
        /// </summary>
        private void workerEntry()
        {
            this.runWorkerLoop();
        }

        /// <summary>
        /// The ThreadStart target for the reader thread. readLoop reads from serverStream.
        /// </summary>
        private void readerEntry()
        {
            this.readLoop(this.tcpClient);
        }

        /// <summary>
        /// Runs only while the operation is in cash-input mode 2. Otherwise it does nothing and
        /// dispatchQueued stays set. When printing is disabled, a correct password sends the
        /// authorization literal. Otherwise a watcher thread is started and authorization is
        /// granted straight away. A grant parks pendingCommand in queuedCommand and marks it
        /// started, so the worker loop waits until case 9 restores it. A refusal shows the cancel
        /// button again and sets noEMV.
        /// </summary>
        private void handleAuthorization()
        {
            bool flag = PaymentBridge.operation.input == 2;
            if (flag)
            {
                bool granted = true;
                ZenviTia.PaymentForm.contentController.payment.SetCancelVisible(false);
                // PendingClose marks the authorization as in progress. The watcher thread polls
                // it, and the case-0 handler clears it when the matching status arrives.
                PaymentBridge.library.PendingClose = true;
                bool printDisabled = PaymentBridge.library.Config.printDisabled;
                if (printDisabled)
                {
                    PaymentBridge.operation.message = "";
                    if (this.promptPassword(ZenviTia.PaymentForm.contentController.payment.inputBox))
                    {
                        PaymentBridge.operation.message = "";
                        this.sendMessage("");
                    }
                    else
                    {
                        granted = false;
                    }
                }
                else
                {
                    PaymentBridge.operation.message = "";
                    if (authorizationWatch == null)
                    {
                        authorizationWatch = new ThreadStart(ServerConnection.watchAuthorization);
                    }
                    Thread thread = new Thread(authorizationWatch);
                    thread.Start();
                }
                if (granted)
                {
                    this.queuedCommand = this.pendingCommand;
                    this.operationStarted = true;
                    this.pendingCommand = "";
                }
                else
                {
                    PaymentBridge.operation.message = "";
                    PaymentBridge.library.PendingClose = false;
                    PaymentBridge.operation.noEMV = true;
                    ZenviTia.PaymentForm.contentController.payment.SetCancelVisible(true);
                }
            }
        }

        /// <summary>
        /// Checks PendingClose once a second for up to 180 s. If PendingClose is cleared earlier,
        /// for example at 42 s, the loop ends and nothing else happens. If it is still set after
        /// 180 s, it is cleared, noEMV is set and the cancel button is shown again.
        /// </summary>
        private static void watchAuthorization()
        {
            int num = 0;
            while (num < 180)
            {
                Thread.Sleep(1000);
                bool pendingClose = PaymentBridge.library.PendingClose;
                if (!pendingClose)
                {
                    break;
                }
                num++;
            }
            bool flag2 = PaymentBridge.library.PendingClose;
            if (flag2)
            {
                PaymentBridge.operation.message = "";
                PaymentBridge.library.PendingClose = false;
                PaymentBridge.operation.noEMV = true;
                ZenviTia.PaymentForm.contentController.payment.SetCancelVisible(true);
            }
        }

        /// <summary>
        /// processMessage fills this with the parsed reply objects and empties it in the same call.
        /// The queue is static, so all instances share it.
        /// </summary>
        public static ConcurrentQueue<JToken> queueJTokenIn = new ConcurrentQueue<JToken>();

        public static ConcurrentQueue<JToken> queueJTokenOut = new ConcurrentQueue<JToken>();
    }
}
