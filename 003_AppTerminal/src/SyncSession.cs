/*
 * Runs the two directions of a session with the payment server over one TcpClient and SslStream.
 * ReceiveLoop reads ASCII text, splits it into brace-balanced JSON objects and enqueues them on
 * TerminalService.requestTokens. SendLoop drains TerminalService.statusTokens and then sends at
 * most one responseTokens item per pass, each as compact JSON plus a fixed suffix. Both loops
 * block their caller until their flag is set through StopReceiving or StopSending, the stream
 * closes or the socket disconnects. Writes go through the PaymentHelpers.SyncRoot lock, and
 * traffic in either direction calls TerminalService.SignalHeartbeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Newtonsoft.Json.Linq;

using QuateLio;

namespace App.Terminal
{
    /// <summary>
    /// Each instance has its own stop flags, but the queues, lock and heartbeat it uses are static
    /// members of other classes, so all instances share them.
    /// </summary>
    class SyncSession
    {
        /// <summary>
        /// Each loop also clears its own flag on entry, so a Stop call made before a loop starts
        /// has no effect on it.
        /// </summary>
        internal SyncSession()
        {
            receiveStopped = false;
            sendStopped = false;
        }

        /// <summary>
        /// A message is written only when level is at or below PaymentHelpers.LogLevel, so smaller
        /// numbers mean more important messages. The returned flag is LogFile's result, or false
        /// when the level was filtered out, which lets callers fall back to a shorter message.
        /// </summary>
        internal static Boolean WriteLog(int level, params string[] messages)
        {
            string prefix = PaymentHelpers.ServiceDirectory;
            if (level <= PaymentHelpers.LogLevel) {
                return LogFile.WriteLog(prefix + StringDecoder.Decode("") + DateTime.Now.ToString(StringDecoder.Decode("YYYY-MM-dd hh:mm:ss.fff ")) + StringDecoder.Decode("*ůɭͦ"), messages);
            }
            return false;
        }

        /*
         * EVENT: Listen a incomint data from SaimaPay Payment server.
         * Send data to Pays Queue.
         * @param client TcpClient Object with Payment server reference.
         * @param sslStream SslStream reference to read incoming data.
         */
        internal void ReceiveLoop(TcpClient client, SslStream sslStream)
        {
            byte[] messageIn = new byte[bufferSize];
            string reply = StringDecoder.Decode("");
            // Holds the text of an object still open at the end of one read, so it is put in front
            // of the next read's text.
            string pending = StringDecoder.Decode("");
            receiveStopped = false;
            WriteLog(3, StringDecoder.Decode("¼ĕŻɟ") + System.Threading.Thread.CurrentThread.Name + StringDecoder.Decode("-Ĭȯ"));
            try
            {
                while (!receiveStopped)
                {
                    reply = StringDecoder.Decode("");
                    byte[] answer = new byte[bufferSize];
                    try
                    {
                        // Read blocks until data arrives; a length of zero means the peer closed
                        // the stream, so the loop ends after this pass.
                        int len = sslStream.Read(answer, 0, bufferSize);
                        if (len == 0)
                        {
                            receiveStopped = true;
                        }
                        // Trimming to the bytes read keeps unused zero bytes out of the decoded
                        // text. Encoding.ASCII turns any non-ASCII byte into '?'.
                        Array.Resize(ref answer, len);
                        reply = pending + Encoding.ASCII.GetString(answer);
                        pending = StringDecoder.Decode("");
                        if (reply.Length > 1)
                        {
                            TerminalService.SignalHeartbeat();
                            //-----------------------Parse message
                            reply = reply.Trim();
                            if (reply.Length > 1)
                            {
                                // j is the start of the current top-level object, ibrack the brace
                                // depth, and end the index just past the last complete object.
                                Int32 i = 0;
                                Int32 j = 0;
                                Int32 RegLen = reply.Length;
                                Int32 ibrack = 0;
                                Int32 end = 0;
                                Boolean find_bracket = false;

                                // Braces are counted without regard to JSON string quoting.
                                // Example: for {"a":{"b":1}}{"c" the depth goes 1, 2, 1, 0 at
                                // index 12, so characters 0 to 12 are parsed and end becomes 13;
                                // the '{' at 13 sets j to 13, the depth stays 1 and {"c" is kept.
                                for (i = 0; i < RegLen; i++)
                                {
                                    if (reply[i] == '{')
                                    {
                                        if (0 == ibrack) { j = i; }
                                        ibrack++;
                                        find_bracket = true;
                                    }
                                    else if (reply[i] == '}')
                                    {
                                        ibrack--;
                                    }
                                    if (find_bracket && (0 == ibrack))
                                    {
                                        WriteLog(3, StringDecoder.Decode(">ġ") + reply.Substring(j, i + 1 - j));
                                        try
                                        {
                                            // Each object goes onto the shared request queue for
                                            // other code to consume; a parse failure logs the
                                            // fragment at level 0 and the scan continues after it.
                                            TerminalService.requestTokens.Enqueue(JToken.Parse(reply.Substring(j, i + 1 - j)));
                                        }
                                        catch (Newtonsoft.Json.JsonReaderException)
                                        {
                                            WriteLog(0, StringDecoder.Decode("¡×ǜЯ") + reply.Substring(j, i + 1 - j));
                                        }
                                        find_bracket = false;
                                        end = i + 1;
                                    }
                                }
                                // An unclosed object is carried over from its first brace.
                                // Otherwise any non-blank text after the last complete object is
                                // logged and dropped. Text before the first brace is dropped
                                // without a log entry.
                                if (find_bracket)
                                {
                                    pending = reply.Substring(j);
                                }
                                else if (reply.Substring(end).Trim().Length > 0)
                                {
                                    WriteLog(0, StringDecoder.Decode("¡×ǜЯ") + reply);
                                }
                            }
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        // An IOException from Read is logged and the loop continues to the
                        // connection check instead of exiting.
                        WriteLog(0, StringDecoder.Decode("¡×ƝɎϱϥ"));
                    }
                    Thread.Sleep(10);
                    //Check if connection is closed.
                    if ((!client.Connected) || (!sslStream.CanRead))
                    {
                        // A dropped socket or unreadable stream ends the loop and closes the
                        // stream that SendLoop also writes to.
                        receiveStopped = true;
                        
                        try
                        {
                            WriteLog(10, StringDecoder.Decode("£ũ"));
                            sslStream.Close();
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (System.ObjectDisposedException e1)
            {
                //Normal return.
                WriteLog(0, StringDecoder.Decode("¡×МǹΈ") + e1.Message + StringDecoder.Decode("Ɂ"));
            }
            catch (Exception e)
            {
                // The full exception is logged at level 10. When that level is filtered out,
                // WriteLog returns false and only the message is logged at level 0.
                if (!WriteLog(10, StringDecoder.Decode("¡×ϫњ¿") + e.ToString()))
                {
                    WriteLog(0, StringDecoder.Decode("¡×ϫњ¿") + e.Message);
                }
            }
            WriteLog(3, StringDecoder.Decode("¼ŭɱϹÿͳ") + System.Threading.Thread.CurrentThread.Name);
        }

        /// <summary>
        /// Polls for PaymentHelpers.SyncRoot every 20 ms instead of blocking, then writes the whole
        /// buffer while holding it. If Write throws, the method exits without Monitor.Exit, so the
        /// lock stays with this thread and the callers' catch blocks release it.
        /// </summary>
        void SendData(byte[] data, SslStream sslStream)
        {
            bool sent = false;
            do
            {
                if (!Monitor.TryEnter(PaymentHelpers.SyncRoot))
                {
                    Thread.Sleep(20);
                }
                else
                {
                    sslStream.Write(data, 0, data.Length);
                    Monitor.Exit(PaymentHelpers.SyncRoot);
                    sent = true;
                }
            }
            while (!sent);
        }

        /*
         * EVENT: Waits for incomint data to send to SaimaPay Payment server.
         * Read data from Payments Queue.
         * @param client TcpClient Object with Payment server reference.
         * @param sslStream SslStream reference to write outcomin data.
         */
        internal void SendLoop(TcpClient client, SslStream sslStream)
        {
            sendStopped = false;
            WriteLog(3, StringDecoder.Decode("¼ŭɱϹ") + System.Threading.Thread.CurrentThread.Name + StringDecoder.Decode("-Ĭȯ"));
            try
            {
                while (false == sendStopped)
                {
                    if (0 < TerminalService.statusTokens.Count)
                    {
                        // The copy taken before each send lets a failed write restore the queue.
                        // Example: with A, B, C queued, the copy is A, B, C; A is sent, and the
                        // copy becomes B, C; B then fails, so statusTokens becomes B, C and B is
                        // sent again on a later pass.
                        TerminalService.statusBackup = new System.Collections.Concurrent.ConcurrentQueue<JToken>(TerminalService.statusTokens);
                    }
                    JToken reply;
                    string replyParsed;
                    byte[] message;

                    // All waiting status tokens are sent before the single response token of this
                    // pass.
                    while (TerminalService.statusTokens.TryDequeue(out reply))
                    {
                        replyParsed = reply.ToString(Newtonsoft.Json.Formatting.None);

                        WriteLog(0, StringDecoder.Decode("<ġ") + replyParsed);

                        message = System.Text.Encoding.ASCII.GetBytes(replyParsed + StringDecoder.Decode("\u000B"));
                        try
                        {
                            SendData(message, sslStream);

                            // When a recovery id is set, the sent token is checked. If one of its
                            // integer fields equals IdRecovery, the record selected by that id is
                            // updated with the current date and Constants.Status.Recovery, and
                            // IdRecovery is reset to 0 so this happens only once.
                            if (0 < TerminalService.CurrentTerminal.IdRecovery)
                            {
                                try
                                {
                                    JToken jsonRet = PaymentHelpers.GetJsonToken(reply, StringDecoder.Decode(""));
                                    if (null != jsonRet)
                                    {
                                        int cmd = PaymentHelpers.GetIntValue(jsonRet, StringDecoder.Decode("kť"));
                                        if (cmd == TerminalService.CurrentTerminal.IdRecovery)
                                        {
                                            TerminalService.CurrentTerminal.Database.update(StringDecoder.Decode("hŬɥͲ"), new string[] { StringDecoder.Decode(""), StringDecoder.Decode("") }, new string[] { TerminalService.CurrentTerminal.Database.dateNow(), Constants.Status.Recovery.ToString() }, StringDecoder.Decode("lŠȣ̿С") + TerminalService.CurrentTerminal.IdRecovery);
                                            TerminalService.CurrentTerminal.IdRecovery = 0;
                                        }
                                    }
                                }
                                catch (System.Exception)
                                {

                                }
                            }
                            TerminalService.SignalHeartbeat();
                        }
                        catch (System.IO.IOException)
                        {
                            WriteLog(0, StringDecoder.Decode("¡×ƝϰͧϚ"));
                            // Leaving the drain here still lets this pass try a response token and
                            // check the connection; the lock held since the failed Write is
                            // released first.
                            TerminalService.statusTokens = TerminalService.statusBackup;
                            Monitor.Exit(PaymentHelpers.SyncRoot);
                            break;
                        }
                        Thread.Sleep(50);
                        if (0 < TerminalService.statusTokens.Count)
                        {
                            TerminalService.statusBackup = new System.Collections.Concurrent.ConcurrentQueue<JToken>(TerminalService.statusTokens);
                        }
                    }

                    // A failed response write is logged, and that token is not put back on the
                    // queue.
                    if (TerminalService.responseTokens.TryDequeue(out reply))
                    {
                        replyParsed = reply.ToString(Newtonsoft.Json.Formatting.None);

                        WriteLog(0, StringDecoder.Decode("<ġ") + replyParsed);

                        message = System.Text.Encoding.ASCII.GetBytes(replyParsed + StringDecoder.Decode("\u000B"));
                        try
                        {
                            SendData(message, sslStream);
                            TerminalService.SignalHeartbeat();
                        }
                        catch (System.IO.IOException)
                        {
                            WriteLog(0, StringDecoder.Decode("¡×ƝϰͧϚ"));
                            Monitor.Exit(PaymentHelpers.SyncRoot);
                        }
                    }
                    
                    Thread.Sleep(10);

                    //Check if connection is closed.
                    if ((!client.Connected) || (!sslStream.CanWrite))
                    {
                        sendStopped = true;
                        try
                        {
                            sslStream.Close();
                            WriteLog(10, StringDecoder.Decode("£ũ"));
                        }
                        catch(Exception)
                        { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Level -1 passes the filter whenever LogLevel is -1 or more.
                WriteLog(-1, StringDecoder.Decode("") + ex.ToString());
                try {
                    // Releases SyncRoot in case the exception came from Write inside SendData. If
                    // this thread does not hold the lock, Monitor.Exit throws
                    // SynchronizationLockException, which is caught here.
                    Monitor.Exit(PaymentHelpers.SyncRoot);
                }
                catch (Exception)
                {
                    WriteLog(-1, StringDecoder.Decode("Σэё̣ŉϰϸϷͯũ"));
                }
            }
            WriteLog(3, StringDecoder.Decode("¼ŭɱύ") + System.Threading.Thread.CurrentThread.Name);
        }

        /// <summary>
        /// Only sets the flag. ReceiveLoop sees it after its current Read returns, so it can stay
        /// blocked until data arrives or the stream closes.
        /// </summary>
        internal void StopReceiving()
        {
            receiveStopped = true;
        }

        /// <summary>
        /// SendLoop sees the flag at its next outer pass, after the current drain and sleep.
        /// </summary>
        internal void StopSending()
        {
            sendStopped = true;
        }

        internal void LogMessage(int i, string message)
        {
            WriteLog(i, message);
        }

        /// <summary>
        /// Static, so every instance shares it; it starts unsignaled.
        /// </summary>
        internal static ManualResetEvent ShutdownEvent = new ManualResetEvent(false);
        bool receiveStopped;
        bool sendStopped;
        /// <summary>
        /// Each Read takes at most 1400 bytes, so a large object can span several reads, which the
        /// pending text joins back together.
        /// </summary>
        int bufferSize = 1400;
    }
}
