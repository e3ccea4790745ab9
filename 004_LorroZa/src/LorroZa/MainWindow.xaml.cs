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
        ZenviTia payLib;
        string content, csType, transactionId;
        int protocolVersion, amount, priceValue, closeCode;
        bool InCallback;
        bool hasError;
        string inputFile = @"c:\Plugin\Input.txt";
        string cmd = "";
        string amountText = "";
        string csProtocolVersion = "";
        string price = "";
        string referenceId = "";
        string sha1 = "";
        bool firstFlag = true;
        bool secondFlag = true;

        internal LogWriter logger = new LogWriter("PayCS_Trace.txt");

        public MainWindow()
        {

            InitializeComponent();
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
            timer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            timer.Start();
        }

        void timer_Tick(object sender, EventArgs e)
        {
            if (payLib != null)
            {
                if (payLib.hasToClose())
                {
                    payLib.createFileTicket();
                    closeCode = payLib.getCloseCode();
                    payLib = null;
                    Environment.Exit(closeCode);
                }
            }
            if (!InCallback){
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

        bool CSFileCheck()
        {
            bool res = true;
            string[] splitChar = { StringDecoder.Decode(":") };
            string[] param;

            csType = "";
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
                transactionId = param[1];
                amountText = param[2];
                csProtocolVersion = param[3];
                csType = param[4];
                price = param[5];
                if (param.Length > 6)
                {
                    firstFlag = param[6] != StringDecoder.Decode("1");
                }
                if (param.Length > 7)
                {
                    secondFlag = param[7] != StringDecoder.Decode("1");
                }
            }
            else if (cmd == "REFUND" && param.Length > 6)
            {
                referenceId = param[1];
                sha1 = param[2];
                transactionId = param[3];
                csProtocolVersion = param[4];
                amountText = param[5];
                price = param[6];
            }
            else if (cmd == StringDecoder.Decode("qūɷͣѭ") && param.Length > 1)
            {
                sha1 = param[1];
            }
            else if (cmd == "PRINTTRANS" && param.Length > 2)
            {
                referenceId = param[1];
                sha1 = param[2];
            }
            else
            {
                return false;
            }


            if (csProtocolVersion != null && csProtocolVersion != "")
            {
                try
                {
                    protocolVersion = int.Parse(csProtocolVersion);
                }
                catch (Exception)
                {
                    hasError = true;
                    res = false;
                }
                if (protocolVersion < 0)
                {
                    res = false;
                }
            }
            if (amountText != null && amountText != "")
            {
                if (!int.TryParse(amountText, out amount))
                {
                    res = false;

                }
            }
            if ((cmd == StringDecoder.Decode("sţɸ") || cmd == "REFUND") && !int.TryParse(price, out priceValue))
            {
                res = false;
            }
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
                payLib.pay(transactionId, amount, protocolVersion, csType, priceValue, firstFlag, secondFlag);
            }
            else if (cmd == "REFUND")
            {
                logger.Write(0, "Refund request detected.");
                payLib.refund(referenceId, sha1, transactionId, protocolVersion, amount, priceValue);
            }
            else if (cmd == StringDecoder.Decode("qūɷͣѭ"))
            {
                logger.Write(0, "Collect request detected.");
                payLib.getTotal(sha1);
            }
            else if (cmd == "PRINTTRANS")
            {
                logger.Write(0, "PrintTrans request detected.");
                payLib.printTrans(referenceId, sha1);
            }
        }
    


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
