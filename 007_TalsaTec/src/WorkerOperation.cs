/*
 * Polls a shared request state and, whenever its Id differs from the current state's Id, copies
 * the request across and dispatches on Action and ActionType to calls on the payment device
 * library in Main.library. Card and cash payments run on a separate foreground STA thread. That
 * thread watches the library's own payment thread, mirrors its state into currentState, and
 * forwards stop, EMV, hardware-reset and cancel requests while the payment runs. The class is also
 * the library's callback sink: most callbacks set the current Action back to 0, and the JSON and
 * button callbacks push JToken replies onto Service.queueJTokenOut. Two flags, sock_stop and
 * stopWorker, pause dispatching and end the polling loop.
 */
using System;
using System.Threading;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using MimeVio;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
namespace TalsaTec
{
    /// <summary>
    /// Implements the library's callback interface, so the instance registered in pay receives the
    /// library's events. The static fields are shared by every instance and by the payment thread.
    /// </summary>
    public class WorkerOperation : MimeVioCallbacks
    {
        /// <summary>
        /// Guards pay against starting a second payment thread. It is set on entry and cleared only
        /// when the watcher loop ends.
        /// </summary>
        internal static bool paying = false;
        /// <summary>
        /// Holds the last amount read from currentOp or currentCash. It feeds pay, dispense,
        /// exchange and pickup.
        /// </summary>
        private static int amount_total = 0;
        /// <summary>
        /// While true, the worker loop keeps sleeping and polling but dispatches nothing.
        /// shutdownSocket and shutdownWorkerOperation set it; socketUp clears it.
        /// </summary>
        private static bool sock_stop = false;
        public static Thread threadPay;
        /// <summary>
        /// Per-instance stop flag, so it only ends the WorkerThread loop of this object, after its
        /// current iteration.
        /// </summary>
        private bool stopWorker;
        internal static void updateAmountCall(int details)
        {

        }
        /// <summary>
        /// Formats the inventory through the library and shows it in a modal message box, which
        /// blocks the calling thread until the box is dismissed.
        /// </summary>
        internal static void getInventory(Denomination[] inventory)
        {
            MessageBox.Show(Main.library.inventoryToString(inventory), "Inventario SafePay", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        public WorkerOperation() { }
        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature and returns true only when no
        /// SSL policy errors were reported.
        /// </summary>
        public bool AcceptValidCertificates(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// input is passed through as the fifth argument of library.pay. WorkerThread passes 2 for
        /// ActionType 2 and 1 for ActionType 1.
        /// </summary>
        private void pay(int input)
        {
            // If a payment is already in progress, the call returns without doing anything.
            if (!paying)
            {                
                paying = true;
                Service.objThread.currentState.ActionType = ObjThread.ACTIONTYPE.AUTO_PAY;
                // These three values are copied into locals that the lambda captures. amount_total
                // is a static field and User is read when the thread runs, so those two are taken
                // at that later moment instead.
                int currency_num = Service.objThread.currentOp.Currency;
                String bill_number = Service.objThread.currentOp.BillNumber;
                bool autoExchange = Service.objThread.currentOp.AutoExchange;
                amount_total = Service.objThread.currentOp.Amount;
                // An empty user is replaced with "test" before the library sees it. Reading Length
                // means User must not be null here.
                if (Service.objThread.User.Length == 0)
                {
                    Service.objThread.User = "test";
                }
                // Registers this worker (MainWindow.instance.WOperation) as the callback target before
                // every payment, passing the current operation's Print flag.
                Main.library.register(MainWindow.instance.WOperation, 255, true, "", Service.objThread.currentOp.Print);
                threadPay = new Thread(() =>
                {
                    // After this call the loop polls Main.library.threadPay. If that thread is
                    // null or already finished when first checked, the loop is skipped and the
                    // state is reset at once.
                    Main.library.pay(bill_number, currency_num, amount_total, Service.objThread.User, input, autoExchange, true);
                    // cardMirrored and autoMirrored are latches, so each library state is mirrored into
                    // currentState only once. State 1 writes ActionType 1 and re-arms state 2;
                    // state 2 writes ActionType 2. Example: states 1,1,2,2,1 produce one write for
                    // the first 1 and one for the first 2. The later 1 is ignored unless the EMV
                    // or reset branch has cleared cardMirrored.
                    bool cardMirrored = false;
                    bool autoMirrored = false;
                    while (Main.library.threadPay != null && Main.library.threadPay.IsAlive)
                    {
                        try
                        {
                            if (Main.library.state == 1 && !cardMirrored)
                            {
                                cardMirrored = true;
                                autoMirrored = false;
                                Service.objThread.currentState.Action = ObjThread.ACTIONS.EMV;
                                Service.objThread.currentState.ActionType = ObjThread.ACTIONTYPE.ONLINE_PAY;
                            }
                            else if(Main.library.state == 2 && !autoMirrored)
                            {
                                autoMirrored = true;
                                Service.objThread.currentState.Action = ObjThread.ACTIONS.EMV;
                                Service.objThread.currentState.ActionType = ObjThread.ACTIONTYPE.AUTO_PAY;
                            }
                            // Requests are checked in priority order: Stop, then Action 4 with
                            // ActionType 1, then ActionType 75, then Action 2. Only one is handled
                            // per 50 ms tick.
                            if (Service.objThread.requestUpdOper.Stop)
                            {
                                // Stop is cleared before finishPayment so the request fires only
                                // once, even when the call throws.
                                Service.objThread.requestUpdOper.Stop = false;
                                Main.library.finishPayment();
                            }
                            else if (Service.objThread.requestState.Action == ObjThread.ACTIONS.UPDOP && Service.objThread.requestState.ActionType == ObjThread.ACTIONTYPE.ONLINE_PAY)
                            {
                                // Clearing cardMirrored lets the next library state 1 be mirrored again after
                                // switching to EMV.
                                cardMirrored = false;
                                Service.objThread.requestState.Action = ObjThread.ACTIONS.EMV;
                                Main.library.toEMV();
                            }
                            else if (Service.objThread.requestState.ActionType == ObjThread.ACTIONTYPE.CASH_CHANGEREFILL)
                            {
                                // ActionType is moved off 75 so the reset branch does not fire
                                // again on the next tick.
                                Service.objThread.requestState.ActionType = 200;
                                cardMirrored = false;
                                Service.objThread.requestState.Action = ObjThread.ACTIONS.EMV;
                                Main.library.resetHardware();
                            }
                            else if (Service.objThread.requestState.Action == ObjThread.ACTIONS.CANCEL)
                            {
                                // Action is reset to 0 so cancel is issued once per request.
                                Service.objThread.requestState.Action = ObjThread.ACTIONS.NONE;
                                Main.library.cancel(true);
                            }
                        }
                        catch (Exception e) { Service.log.Write(-1, "WO - pay: " + e.Message); }
                        Thread.Sleep(50);
                    }
                    // Runs once the library's payment thread has ended. It frees pay for the next
                    // payment and leaves currentState at ActionType 2, Action 0.
                    paying = false;
                    Service.objThread.currentState.ActionType = ObjThread.ACTIONTYPE.AUTO_PAY;
                    Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                });

                // A foreground thread keeps the process alive until the watcher finishes, and it
                // runs in the STA apartment.
                threadPay.IsBackground = false;
                threadPay.SetApartmentState(ApartmentState.STA);
                threadPay.Start();
            }
        }
        /// <summary>
        /// Blocking loop meant to run on its own thread. It polls every 50 ms until
        /// shutdownWorkerOperation sets stopWorker.
        /// </summary>
        public void WorkerThread()
        {
            // FileOut.startId++ bumps a static counter, so each start is logged with a new Id.
            Service.log.Write(2, "WO: Start. Id: " + FileOut.startId++);
            stopWorker = false;
            Service.log.Write(10, "WO: Stating bucle");
            while (!stopWorker)
            {               
                // Work is dispatched only on an Id mismatch. requestToCurrent runs before the
                // switch reads currentState, so each Id is handled once as long as that call
                // brings the two Ids into line.
                if (!sock_stop && Service.objThread.requestState.Id != Service.objThread.currentState.Id)
                {
                    Service.objThread.requestToCurrent();
                    String date = "";
                    // Action 1 holds payments, refunds, totals and reprints keyed by ActionType.
                    // Action 2 cancels, Action 3 covers cash-unit operations, and Action 4 is only
                    // logged.
                    switch (Service.objThread.currentState.Action)
                    {
                        case ObjThread.ACTIONS.EMV:
                            {
                                switch (Service.objThread.currentState.ActionType)
                                {
                                    case ObjThread.ACTIONTYPE.AUTO_PAY:
                                        {
                                            Service.objThread.OnlyEmv = false;
                                            // The currency is resolved through Global.getCurrency
                                            // before the payment starts. ActionType 1 skips this
                                            // step.
                                            Global.getCurrency(Service.objThread.currentOp.Currency);
                                            pay(2);

                                        } break;
                                    case ObjThread.ACTIONTYPE.ONLINE_PAY:
                                        {
                                            Service.objThread.OnlyEmv = true;
                                            amount_total = Service.objThread.currentOp.Amount;
                                            pay(1);
                                        } break;
                                    case ObjThread.ACTIONTYPE.AUTO_REFUND:
                                        {
                                            Global.getCurrency(Service.objThread.currentOp.Currency);
                                            // amount_total is taken from currentCash here, but
                                            // refund is given currentOp.Amount. The date is passed
                                            // unchanged, and the last argument is 2 where
                                            // ActionType 3 passes 1.
                                            amount_total = Service.objThread.currentCash.Amount;
                                            Main.library.refund(Service.objThread.currentOp.TransNt, Service.objThread.currentOp.Date, Service.objThread.currentOp.BillNumber, Service.objThread.currentOp.Amount, Service.objThread.currentOp.Currency, 2);
                                        } break;

                                    case ObjThread.ACTIONTYPE.ONLINE_REFUND:
                                        {
                                            amount_total = Service.objThread.currentCash.Amount;
                                            date = "";
                                            try
                                            {
                                                // Rewrites a "dd-MM-yyyy HH:mm:ss" date with slashes
                                                // instead of dashes. Any date not in exactly that
                                                // form, including null, reaches refund unchanged
                                                // through the catch.
                                                DateTime parsed = DateTime.ParseExact(Service.objThread.currentOp.Date, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                                date = parsed.ToString("dd/MM/yyyy HH:mm:ss");
                                            }
                                            catch (Exception e)
                                            {
                                                date = Service.objThread.currentOp.Date;
                                            }

                                            Main.library.refund(Service.objThread.currentOp.TransNt, date, Service.objThread.currentOp.BillNumber, Service.objThread.currentOp.Amount, Service.objThread.currentOp.Currency, 1);
                                        } break;
                                    case ObjThread.ACTIONTYPE.TOTALS_SET:
                                        {
                                            Main.library.getTotal(Service.objThread.currentOp.Date);
                                        } break;
                                    case ObjThread.ACTIONTYPE.PRINT_TRANS:
                                        {
                                            Main.library.printTrans(Service.objThread.currentOp.TransNt,Service.objThread.currentOp.Date);
                                        } break;
                                    default: { } break;
                                }
                                // Action is reset to 0 right after every Action 1 subtype. Because
                                // pay returns immediately, this happens while the payment thread
                                // may still write Action 1 on later state changes.
                                Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                            } break;
                        case ObjThread.ACTIONS.UPDOP:
                            // Action 4 is only logged, at level 8. Action is not reset, and
                            // nothing else happens.
                            Service.log.Write(8, "WO UPDATE OPER: NOT FOUND!!");
                          break;
                        case ObjThread.ACTIONS.CASH:
                            switch (Service.objThread.currentState.ActionType)
                            {
                                // ActionTypes 70 and 71 are accepted without any library call, and
                                // Action is left as it was.
                                case ObjThread.ACTIONTYPE.COINS_RESTORE_INVENTORY:
                                case ObjThread.ACTIONTYPE.COINS_GET_INVENTORY:
                                    break;
                                case ObjThread.ACTIONTYPE.CASH_ENABLE:
                                    {
                                        // Collection starts on its own foreground STA thread so
                                        // the loop keeps polling. Unlike 52 and 68, this case does
                                        // not reset Action.
                                        var collectThread = new Thread(() =>
                                        {
                                            Main.library.startCollect(ObjThreadSafe.exchange);
                                        });
                                        collectThread.IsBackground = false;
                                        collectThread.SetApartmentState(ApartmentState.STA);
                                        collectThread.Start();
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_DISABLE_FINISH:
                                    {
                                        var stopThread = new Thread(() =>
                                        {
                                            // ActionType 52 calls stopCollect(false) and 68 calls
                                            // stopCollect(true). In both cases Action is reset as
                                            // soon as the thread starts, not when it finishes.
                                            Main.library.stopCollect(false);
                                        });
                                        stopThread.IsBackground = false;
                                        stopThread.SetApartmentState(ApartmentState.STA);
                                        stopThread.Start();
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_FINISH:
                                    {
                                        var stopThread = new Thread(() =>
                                        {
                                            Main.library.stopCollect(true);
                                        });
                                        stopThread.IsBackground = false;
                                        stopThread.SetApartmentState(ApartmentState.STA);
                                        stopThread.Start();
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_DISABLE:
                                    {
                                        // From here on the calls run directly on the worker
                                        // thread, so the loop waits for each one to return before
                                        // its next poll.
                                        Main.library.openCover();
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_COLLECT:
                                    {
                                        Main.library.releaseCassette(1);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_RETURN_COINS:
                                    {
                                        Main.library.releaseCassette(2);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASHBOX_CHECK:
                                    {
                                        amount_total = Service.objThread.currentCash.Amount;
                                        // Dispenses the currentCash amount, passing two empty
                                        // strings.
                                        Main.library.dispense(amount_total, "", "");
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.COINS_SET_INVENTORY:
                                    {
                                        amount_total = Service.objThread.currentCash.Amount;
                                        // Exchange and pickup both pass the currentCash amount
                                        // together with the denomination array from its inventory.
                                        Main.library.exchange(amount_total, Service.objThread.currentCash.inventory.Denomination);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.BILLS_SET_INVENTORY:
                                    {
                                        amount_total = Service.objThread.currentCash.Amount;
                                        Main.library.pickup(amount_total, Service.objThread.currentCash.inventory.Denomination);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_TEST:
                                    {
                                        // ActionTypes 58 to 65 map to dumpNotes arguments 1 to 8,
                                        // always the ActionType minus 57; for example, 60 gives 3.
                                        Main.library.dumpNotes(1);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_WITHDRAW:
                                    {
                                        Main.library.dumpNotes(2);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_STORE:
                                    {
                                        Main.library.dumpNotes(3);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_RESTORE:
                                    {
                                        Main.library.dumpNotes(4);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_RETURN:
                                    {
                                        Main.library.dumpNotes(5);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_CAPS_INOUT:
                                    {
                                        Main.library.dumpNotes(6);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_SYNC:
                                    {
                                        Main.library.dumpNotes(7);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_RESET:
                                    {
                                        Main.library.dumpNotes(8);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.COIN_CONTROL:
                                    {
                                        // ActionType 67 calls getInventory(false) and 72 calls
                                        // getInventory(true).
                                        Main.library.getInventory(false);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.EXTERNAL_INVENTORY:
                                    {
                                        Main.library.getInventory(true);
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_SETAMOUNT:
                                    {
                                        Main.library.resetCounters();
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                case ObjThread.ACTIONTYPE.CASH_CHANGEREFILL:
                                    {
                                        Main.library.resetHardware();
                                        Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                                    } break;
                                default:
                                    // Level -1 is at or below every threshold FileOut can hold,
                                    // since negative settings are raised to -1, so this line is
                                    // always written.
                                    Service.log.Write(-1, "WO: CASH NOT FOUND!!");
                                    break;
                            }

                            break;
                        case ObjThread.ACTIONS.CANCEL:
                            // cancel(true) runs on the worker thread, and then the state is marked
                            // idle.
                            Main.library.cancel(true);
                            Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                            break;
                        default:
                            break;
                    }
                }
                // Fixed 50 ms poll interval. After shutdown is requested, the loop exits within
                // one interval plus any blocking call.
                Thread.Sleep(50);
            }
            Service.log.Write(5, "WO: Shut down done");
        }
        public String getCurrentDate()
        {
            // Local time as 14 digits, year first, with no separators.
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }
        public void socketUp()
        {
            sock_stop = false;
        }
        /// <summary>
        /// Also sets Service.stopKeepalive. Only sock_stop is cleared again by socketUp.
        /// </summary>
        public void shutdownSocket()
        {
            sock_stop = true;
            Service.stopKeepalive = true;
        }
        public void shutdownWorkerOperation()
        {
            Service.log.Write(5, "WO: Shutting down");
            // Both flags are set, so dispatching stops at once and the loop exits on its next
            // check.
            sock_stop = true;
            stopWorker = true;
        }
        void MimeVioCallbacks.handleCollectCallback(int amount)
        {

        }

        void MimeVioCallbacks.handleErrorCallback(MimeVio.Message status)
        {
            // The error, inventory, ticket and totals callbacks all mark the operation idle by
            // setting Action to 0, and ignore their payloads.
            Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
        }

        public void handleInventoryCallback(Denomination[] inventory)
        {
            Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
        }

        void MimeVioCallbacks.handleTicketOKCallback(MimeVio.Ticket ticket)
        {
            Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
        }

        void MimeVioCallbacks.handleTotalsCallback(MimeVio.Total t)
        {
            Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
        }

        void MimeVioCallbacks.handleUrgentMessage(String msg)
        {

        }

        /// <summary>
        /// Splits a string of one or more concatenated JSON objects into top-level objects by
        /// counting braces, and enqueues each parsed object. Example: {"a":1}{"b":2} yields two
        /// tokens. Empty input enqueues nothing, and text after the last closing brace is dropped.
        /// If a segment is not valid JSON, JToken.Parse throws back to the library.
        /// </summary>
        void MimeVioCallbacks.handleCSWSCallback(String json)
        {
            int pos = 0;
            int start = 0;
            int length = json.Length;
            int braces = 0;
            bool inside = false;
            // A leading '{' is added when the text does not already start with one.
            if (json.Length > 0 && json[0] != '{')
            {
                json = '{' + json;
                length = json.Length;
            }
            while (pos < length)
            {
                if (json[pos] == '{')
                {
                    // start records where an object starts, but only at depth 0, so nested objects
                    // stay inside their parent.
                    if (braces == 0)
                        start = pos;
                    braces++;
                    inside = true;
                }
                else if (json[pos] == '}')
                {
                    braces--;
                }

                pos++;
                // The check comes after pos++, so the substring of length pos - start includes the
                // closing brace.
                if (inside && braces == 0)
                {
                    Service.queueJTokenOut.Enqueue(JToken.Parse(json.Substring(start, pos - start)));
                    inside = false;
                }
            }
        }
        /// <summary>
        /// Buttons 1, 2, 4 and 5 enqueue cancel, updoper, endPayment and endRefill messages. Button
        /// 3 shuts both sockets, and button 6 marks the operation idle.
        /// </summary>
        public void handleButtonPressed(int button)
        {
            switch (button)
            {
                case 1:
                    Service.queueJTokenOut.Enqueue(JToken.Parse("{\"action\":\"cancel\"}"));
                    break;
                case 2:
                    Service.queueJTokenOut.Enqueue(JToken.Parse("{\"action\":\"updoper\"}"));
                    break;
                case 3:
                    Service.sock.shutdownSockIn();
                    Service.sock.shutdownSockOut();
                    break;
                case 4:
                    Service.queueJTokenOut.Enqueue(JToken.Parse("{\"action\":\"endPayment\"}"));
                    break;
                case 5:
                    Service.queueJTokenOut.Enqueue(JToken.Parse("{\"action\":\"endRefill\"}"));
                    break;
                case 6:
                    Service.objThread.currentState.Action = ObjThread.ACTIONS.NONE;
                    break;
                default:
                    break;
            }
        }

    }
}
