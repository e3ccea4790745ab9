/*
 * Reads terminal and payment settings when each object is built. Both constructors open
 * HKEY_LOCAL_MACHINE in the view matching the OS bitness, open a subkey and read a database path.
 * When useDatabase is set, TerminalConfig loads its fields from a static CyteviaPayDB and returns
 * early; otherwise it reads registry values. PaymentFlags checks that same flag to choose its
 * source. Reads are wrapped in try blocks, so a missing or unreadable value leaves fields at their
 * defaults.
 */
using System;
using Microsoft.Win32;

using MimeVio;
using static App.Dialogs.PaymentBridge;
using static MimeVio.Properties.Resources;
using QuateLio;
using System.Windows.Media;
using System.Windows.Controls;
using System.Drawing.Imaging;
using System.Drawing;
using System.Windows.Media.Imaging;


namespace App.Dialogs
{
    class TerminalConfig
    {
        /// <summary>
        /// The show flags and debug start true, and settings can only clear the show flags;
        /// printTicket and printDisabled start false and can only be set.
        /// </summary>
        internal bool printTicket, debug = true, printDisabled, showCashPayment = true, showCardPayment = true, noFinishButton;

        /// <summary>
        /// Returns the copy count as text, e.g. 2 gives "2".
        /// </summary>
        public string getPrintTicket()
        {
            return this.printCopies.ToString();
        }

        internal string cultureName = "gŲ";
        internal string merchantName = "";
        internal string storedPassword = "";
        internal string configuredHost = "";
        internal string dbPath = "";
        /// <summary>
        /// Fallback copy count; a value that does not parse as an integer also resets it to 1.
        /// </summary>
        internal int printCopies = 1;

        internal System.Windows.Media.Imaging.BitmapImage contactlessImage;
        private System.Drawing.Bitmap contactlessBitmap;
        private Microsoft.Win32.RegistryKey registryKey;

        /// <summary>
        /// Static, so one choice of source and one database connection apply to every
        /// TerminalConfig.
        /// </summary>
        internal static bool useDatabase = false;
        internal static bool useLegacy = false;
        internal static QuateLio.CyteviaPayDB database;

        public TerminalConfig()
        {
            try
            {

                this.contactlessBitmap = MimeVio.Properties.Resources.contactless;
                // If the resource load or the conversion fails, contactlessImage stays null.
                this.contactlessImage = ConvertImage(this.contactlessBitmap);
            }
            catch (Exception e)
            {
            }

            // Choosing the view by OS bitness makes a 32-bit process read the 64-bit hive on
            // 64-bit Windows instead of the redirected one.
            if (System.Environment.Is64BitOperatingSystem)
            {
                this.registryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                this.registryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            // The base key is disposed once the subkey is open; if the subkey is missing,
            // OpenSubKey returns null and every later read throws and is caught.
            using (Microsoft.Win32.RegistryKey baseKey = this.registryKey)
                this.registryKey = baseKey.OpenSubKey("");

            try
            {
                this.dbPath = this.registryKey.GetValue("").ToString();
            }
            catch (Exception e)
            { }

            if (useDatabase)
            {
                string text = "";
                try
                {
                    // Created only once across instances; if creation fails it stays null and the
                    // lookups below throw, leaving the defaults.
                    if (database == null)
                    {
                        database = new CyteviaPayDB(this.dbPath + "");
                    }
                }
                catch (Exception ex)
                { }

            
                try
                {
                    text = database.lookup("", "", "");
                    this.configuredHost = ((text == "") ? "" : text);

                    text = database.lookup("", "", "");
                    if (text == "1")
                    {
                        this.showCashPayment = false;
                    }

                    text = database.lookup("", "", "");
                    if (text == "1")
                    {
                        this.showCardPayment = false;
                    }

                    text = database.lookup("", "", "");
                    if (text == "0")
                    {
                        this.printTicket = true;
                    }

                    // The last lookup stays in text and is parsed below as the copy count; if an
                    // earlier lookup throws, text keeps the previous result.
                    text = database.lookup("", "", "");
                }
                catch (Exception ex)
                { }

                try
                {
                    // TryParse writes 0 on failure, so the value is put back to 1; for example "3"
                    // gives 3 copies and "abc" gives 1.
                    if (!Convert.ToBoolean(int.TryParse(text, out this.printCopies)))
                    {
                        this.printCopies = 1;
                    }
                }
                catch (Exception ex) { }
                // Returning here skips the registry reads, so in database mode the password,
                // culture, merchant name and printDisabled keep their defaults.
                return;
            }


            try
            {
                // The two-argument GetValue returns the supplied default instead of null when the
                // value is absent.
                this.configuredHost = this.registryKey.GetValue("", "").ToString();
            }
            catch (Exception e)
            { }

            try
            {
                this.storedPassword = this.registryKey.GetValue("Sŋɏ", "").ToString();
            }
            catch (Exception e)
            { }

            try
            {
                // Equals compares the stored object, so only a string equal to "1" matches; an
                // absent value gives null and the call throws, which is ignored.
                if (this.registryKey.GetValue("").Equals("1"))
                {
                    this.showCashPayment = false;
                }
            }
            catch (Exception e)
            { }
            try
            {
                if (this.registryKey.GetValue("").Equals("1"))
                {
                    this.showCardPayment = false;
                }
            }
            catch (Exception e)
            { }
            try
            {
                if (this.registryKey.GetValue("").Equals("0"))
                {
                    this.printDisabled = true;
                }
            }
            catch (Exception e)
            { }
            try
            {
                this.cultureName = this.registryKey.GetValue("").ToString();
            }
            catch (Exception e)
            {
                // Restores the field default when the value is absent or the subkey could not be
                // opened.
                this.cultureName = "gŲ";
            }
            try
            {
                this.merchantName = this.registryKey.GetValue("").ToString();
            }
            catch (Exception e)
            {
                this.merchantName = "";
            }
            try
            {
                if (this.registryKey.GetValue("").Equals("0"))
                {
                    this.printTicket = true;
                }
            }
            catch (Exception e)
            {
            }
            try
            {
                // An absent value throws before parsing and keeps the field default of 1; "2"
                // gives 2 and "x" gives 1.
                if (int.TryParse(this.registryKey.GetValue("").ToString(), out this.printCopies))
                {
                    this.printCopies = int.Parse(this.registryKey.GetValue("").ToString());
                    return;
                }
                this.printCopies = 1;
                return;
            }
            catch (Exception e)
            {
            }
        }

    }

    class PaymentFlags
    {
        /// <summary>
        /// Cash and card start false and, like QR, transfer and refund, are only enabled by a
        /// matching setting.
        /// </summary>
        internal bool featureCash, featureCard, featureQr = false, featureTransfer = false, featureRefund = false, singleOperation;

        /// <summary>
        /// A separate static field from TerminalConfig.database, so each class opens its own
        /// connection.
        /// </summary>
        internal static QuateLio.CyteviaPayDB database;

        private string dbPath = "";

        private Microsoft.Win32.RegistryKey registryKey;
        public PaymentFlags()
        {

            if (System.Environment.Is64BitOperatingSystem)
            {
                this.registryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                this.registryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry32);
            }


            using (Microsoft.Win32.RegistryKey baseKey = this.registryKey)
                this.registryKey = baseKey.OpenSubKey("");
            try
            {
                this.dbPath = this.registryKey.GetValue("").ToString();
            }
            catch (Exception e)
            { }

            if (!TerminalConfig.useDatabase)
            {
                try
                {
                    // All five checks share one try, so the first absent value stops the rest and
                    // later flags keep their defaults.
                    if (this.registryKey.GetValue("").Equals("0"))
                    {
                        this.featureQr = true;
                    }
                    if (this.registryKey.GetValue("").Equals("0"))
                    {
                        this.featureCash = true;
                    }
                    if (this.registryKey.GetValue("").Equals("0"))
                    {
                        this.featureCard = true;
                    }
                    if (this.registryKey.GetValue("").Equals("0"))
                    {
                        this.featureTransfer = true;
                    }
                    if (this.registryKey.GetValue("").Equals("3"))
                    {
                        this.featureRefund = true;
                    }
                }
                catch (Exception e)
                { }
                try
                {
                    // Refund is checked again in its own try so it can still be enabled when an
                    // earlier check threw.
                    if (this.registryKey.GetValue("").Equals("3"))
                    {
                        this.featureRefund = true;
                    }
                }
                catch (Exception e)
                { }
                return;
            }
            string text = "";
            try
            {
                if (database == null)
                {
                    database = new CyteviaPayDB(dbPath + "");
                }
            }
            catch (Exception ex)
            {

            }
            try
            {
                // In database mode only featureQr is read; cash, card, transfer and refund stay
                // false.
                text = database.lookup("", "", "");
                if (text == "0")
                {
                    this.featureQr = true;
                }
                return;
            }
            catch (Exception e)
            { }

        }
    }

}
