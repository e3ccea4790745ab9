/*
 * MainWindow registers with the ZenviTia library and polls it every 200 ms. On the first tick it
 * reads a fixed input file, splits it into a command and fields, validates them, deletes the file
 * and dispatches one library call. Later ticks wait for the library to report that it has to
 * close. The process then writes a ticket and exits with the library's close code. A missing or
 * invalid input file ends the process with code 99.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MimeVio;
using System.IO;
using Logging;

namespace LorroZa
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, MimeVioCallbacks
    {
        DispatcherTimer timer;
        /// <summary>
        /// Set to null just before every exit.
        /// </summary>
        ZenviTia payLib;
        string content, who, billNum;
        int amount, currency, type, closeCode;
        /// <summary>
        /// Keeps the input file from being processed more than once after reset.
        /// </summary>
        bool InCallback;
        bool hasError;
        string inputFile = @"c:\Plugin\Input.txt";
        string cmd = "";
        string currencyText = "";
        string amountText = "";
        string typeText = "";
        string transId = "";
        string date = "";
        /// <summary>
        /// Shown unless the optional seventh field matches a decoded value, and showCard works the
        /// same way with the eighth field.
        /// </summary>
        bool showCash = true;
        bool showCard = true;

        internal LogWriter logger = new LogWriter("PayCS_Trace.txt");

        public MainWindow()
        {

            InitializeComponent();
            // Starts the library and the timer that drives everything else.
            reset();
        }
        
        public void reset() {
            payLib = new ZenviTia();
            payLib.register(this,
                63,
                true,
                @"C:\Plugin\Parameters.txt",
                -1
                );
            
            InCallback = false;
            timer = new DispatcherTimer();
            timer.Tick += timer_Tick;
            // Polling interval of 200 ms.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            timer.Start();
        }

        void timer_Tick(object sender, EventArgs e)
        {
            if (payLib != null)
            {
                // The close check runs first, so a finished library exits before any input
                // handling on the same tick.
                if (payLib.hasToClose())
                {
                    payLib.createFileTicket();
                    closeCode = payLib.getCloseCode();
                    payLib = null;
                    Environment.Exit(closeCode);
                }
            }
            if (!InCallback){
                // When Check returns false here, the file is missing, because an invalid file
                // already exits inside Check.
                if (Check())
                {
                    Execute();
                    InCallback = true;
                }
                else
                {
                    logger.Write(0, "Input file " + inputFile + " not found");
                    closeCode = 99;
                    payLib = null;
                    Environment.Exit(closeCode);
                }
            }
            // Set by CSFileCheck, for example when the amount does not parse.
            if (hasError)
            {
                closeCode = 99;
                payLib = null;
                Environment.Exit(closeCode);
            }
        }

        bool Check()
        {
            bool ok = false;
            if (File.Exists(inputFile))
            {
                logger.Write(0, "Input file " + inputFile + " found");
                if (CSFileCheck())
                {
                    try
                    {
                        // The file is deleted only after a successful parse, and a failed delete
                        // is ignored.
                        File.Delete(inputFile);

                    }catch(Exception)
                    {
                    }
                    ok = true;
                }
                else
                {
                    logger.Write(0, "Csprotocol of input file " + inputFile + " not valid");
                    closeCode = 99;
                    payLib = null;
                    Environment.Exit(closeCode);
                }
            }
            return ok;
        }

        /// <summary>
        /// Sets the command fields from the file and returns false for an unknown command or too
        /// few fields. The pay and REFUND commands put amount and currency in opposite order. For
        /// example, "REFUND:T1:D:B:100:978:1" gives transId T1, date D, billNum B, amount 100,
        /// currency 978 and type 1.
        /// </summary>
        bool CSFileCheck()
        {
            bool res = true;
            string[] splitChar = { StringDecoder.Decode(":") };
            string[] param;

            who = "";
            content = File.ReadAllText(inputFile);

            param = content.Split(splitChar, StringSplitOptions.None);


            try
            {
                cmd = param[0];
            }
            catch (Exception)
            {
            }
            if (cmd == null)
            {
                return false;
            }
            if (cmd == StringDecoder.Decode("sţɸ") && param.Length > 5)
            {
                billNum = param[1];
                currencyText = param[2];
                amountText = param[3];
                who = param[4];
                typeText = param[5];
                if (param.Length > 6)
                {
                    showCash = param[6] != StringDecoder.Decode("1");
                }
                if (param.Length > 7)
                {
                    showCard = param[7] != StringDecoder.Decode("1");
                }
            }
            else if (cmd == "REFUND" && param.Length > 6)
            {
                transId = param[1];
                date = param[2];
                billNum = param[3];
                amountText = param[4];
                currencyText = param[5];
                typeText = param[6];
            }
            else if (cmd == StringDecoder.Decode("qūɷͣѭ") && param.Length > 1)
            {
                date = param[1];
            }
            else if (cmd == "PRINTTRANS" && param.Length > 2)
            {
                transId = param[1];
                date = param[2];
            }
            else
            {
                return false;
            }


            // An empty amount skips validation, and a negative amount fails without setting
            // hasError until the last step.
            if (amountText != null && amountText != "")
            {
                try
                {
                    amount = int.Parse(amountText);
                }
                catch (Exception)
                {
                    hasError = true;
                    res = false;
                }
                if (amount < 0)
                {
                    res = false;
                }
            }
            if (currencyText != null && currencyText != "")
            {
                if (!int.TryParse(currencyText, out currency))
                {
                    res = false;

                }
            }
            // The type is required only for the pay and REFUND commands.
            if ((cmd == StringDecoder.Decode("sţɸ") || cmd == "REFUND") && !int.TryParse(typeText, out type))
            {
                res = false;
            }
            // Records any validation failure so that timer_Tick also exits with 99.
            hasError = !res;
            return res;
        }

        void Execute()
        {
            if (cmd == null)
            {
                return;
            }
            if (cmd == StringDecoder.Decode("sţɸ"))
            {
                logger.Write(0, "Pay request detected.");
                payLib.pay(billNum, currency, amount, who, type, showCash, showCard);
            }
            else if (cmd == "REFUND")
            {
                logger.Write(0, "Refund request detected.");
                payLib.refund(transId, date, billNum, amount, currency, type);
            }
            else if (cmd == StringDecoder.Decode("qūɷͣѭ"))
            {
                logger.Write(0, "Collect request detected.");
                payLib.getTotal(date);
            }
            else if (cmd == "PRINTTRANS")
            {
                logger.Write(0, "PrintTrans request detected.");
                payLib.printTrans(transId, date);
            }
        }
    


        /// <summary>
        /// The callback bodies are empty, so library results do not change this window, and closing
        /// depends only on polling hasToClose.
        /// </summary>
        public void handleCollectCallback(int count) // implementazione stub
        {

        }
        public void handleErrorCallback(Message message)
        {
        }

        public void handleInventoryCallback(Denomination[] deno) // implementazione stub
        {
        }
        public void handleTicketOKCallback(Ticket t)
        {
        }
        public void handleTotalsCallback(Total total)
        {
        }
        public void handleUrgentMessage(string msg)
        {
       }
        public void handleCSWSCallback(string msg)
        {
        }

        public void handleButtonPressed(int msg)
        {
        }
    }
}
