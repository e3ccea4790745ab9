/*
 * Main window of a cash-handling terminal. It drives a device library through a numbered exchange
 * state machine and reacts to the callbacks that library sends back. On construction it sets the
 * UI culture from the registry and exits if another copy of the program is running. It then reads
 * command-line switches and builds the first screen, and reset() registers this window with the
 * library and starts two 50 ms DispatcherTimers. One timer refreshes the status label and opens
 * the exchange screen. The other calls cambiarEfectivo, which moves pasoExchange through
 * collecting, stopping, reading inventory and paying out. The handle*Callback methods move
 * pasoExchange forward or back to 0 and update the UI through the dispatcher, and the static form
 * field lets other screens reach this one instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using KeyPad;
using MimeVio;
using System.Windows.Threading;
using QuateLio;
using SelnoLia.Welcome;
using Xceed.Wpf.Toolkit;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using SelnoLia.Properties;
using System.Reflection;
using System.ServiceProcess;
using System.Management;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Data.OleDb;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Configuration;
using System.Diagnostics;
using System.Resources;

namespace SelnoLia
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, MimeVioCallbacks
    {
        //Librería principal
        public static ZenviTia library;
        /// <summary>
        /// Set by other screens; when it is not null, handleErrorCallback clears the collected
        /// amounts and swaps ContentArea back to the blank usercontrol.
        /// </summary>
        public static Exchange exchangeForm = null;
        //Contador de cantidad recogida en cada momento
        public static int amountCollected = 0;
        /// <summary>
        /// True while an automatic pickup chosen by decideAutoExchange is paying out. During that
        /// time timer_Tick shows the running withdrawn amount, and the ticket and error callbacks
        /// clear this flag together with result.
        /// </summary>
        public static bool sacando = false;
        //Contador de segundos usado en los TimeOut
        internal int seconds;
        //El control usado en cada TPV
        internal static UserControl tpvCargar = null;
        internal static UserControl tpvOrigen = null;
        //MainWindow de la herramienta de servicio técnico
        public static MainWindow form;
        /// <summary>
        /// Raw "tpv" registry value: "2" and "3" pick the simple and barcode TPV screens, and any
        /// other value picks the standard TPV.
        /// </summary>
        String typeTpv;
        /// <summary>
        /// Set only by the /bar command-line switch, which also swaps the start screen to TPVBar.
        /// </summary>
        internal Boolean bar;

        /// <summary>
        /// Full command line from Environment.GetCommandLineArgs, so element 0 is the program path
        /// and only the last element is tested as a switch.
        /// </summary>
        public static string[] openParam;
        //Ventana anterior que se abrirá al volver
        internal Boolean backToTPV = false;
        //Estado de bienvenida, falso al llegar y cuando se acaba la operación de cambio
        public static Boolean welcome = false;
        //Estados en los que se realiza un cambio de efectivo
        public static int pasoExchange = 0;

        /// <summary>
        /// Starts as the HKLM base key for the OS bitness. The startup worker replaces it with the
        /// client subkey opened read-only, and getKey and getValor read from whatever it holds at
        /// that point.
        /// </summary>
        internal static RegistryKey registro;

        //Opciones de la herramienta de servicio técnico
        internal Tools tools;
        //Opciones despedida del cliente
        internal PaymentGoodbye paymentGoodbye;
        //Opciones bienvenida al cliente
        internal PaymentWelcome paymentWelcome;

        //Estado de relleno
        internal Boolean rellenando = false;

        /// <summary>
        /// Status timer: every 50 ms it runs timer_Tick to refresh the label and possibly open the
        /// exchange screen.
        /// </summary>
        internal DispatcherTimer timer;
        /// <summary>
        /// State-machine timer: every 50 ms it calls cambiarEfectivo, so each value of pasoExchange
        /// is acted on within one tick of being set.
        /// </summary>
        internal DispatcherTimer timerExchange;

        /// <summary>
        /// Rebuilds the exchange table, re-creates the library when asked, restarts both timers and
        /// clears the collect state. With deleteLib false an existing library is kept, which
        /// handleTicketOKCallback relies on at the end of an operation. Controls are reached
        /// through the static form, so form must be set before the first call, as the constructor
        /// does.
        /// </summary>
        public void reset(bool deleteLib = true)
        {
            // Each entry maps one origin value to up to four destination rows of [value, count],
            // and in every entry the rows add up to the origin, e.g. 500×1 + 200×2 + 100×1 = 1000.
            // decideAutoExchange tries the entries in list order, so an earlier split for the same
            // origin wins whenever stock covers it.
            exchangeList = new List<Exchanges>();
            //Añadimos los cambios
            Exchanges exchanges = new Exchanges();
            exchanges.origen = 1000;
            exchanges.destino[0, 0] = 500;
            exchanges.destino[0, 1] = 1;
            exchanges.destino[1, 0] = 200;
            exchanges.destino[1, 1] = 2;
            exchanges.destino[2, 0] = 100;
            exchanges.destino[2, 1] = 1;
            exchangeList.Add(exchanges);

            // Second split for 1000, tried when the first cannot be covered: 500×1 + 100×5. Row 1
            // is left unset.
            Exchanges exchanges1 = new Exchanges();
            exchanges1.origen = 1000;
            exchanges1.destino[0, 0] = 500;
            exchanges1.destino[0, 1] = 1;
            exchanges1.destino[2, 0] = 100;
            exchanges1.destino[2, 1] = 5;
            exchangeList.Add(exchanges1);

            Exchanges exchanges2 = new Exchanges();
            exchanges2.origen = 2000;
            exchanges2.destino[0, 0] = 500;
            exchanges2.destino[0, 1] = 1;
            exchanges2.destino[1, 0] = 1000;
            exchanges2.destino[1, 1] = 1;
            exchanges2.destino[2, 0] = 100;
            exchanges2.destino[2, 1] = 5;
            exchangeList.Add(exchanges2);

            Exchanges exchanges3 = new Exchanges();
            exchanges3.origen = 200;
            exchanges3.destino[0, 0] = 100;
            exchanges3.destino[0, 1] = 2;
            exchangeList.Add(exchanges3);

            Exchanges exchanges4 = new Exchanges();
            exchanges4.origen = 500;
            exchanges4.destino[0, 0] = 100;
            exchanges4.destino[0, 1] = 1;
            exchanges4.destino[1, 0] = 200;
            exchanges4.destino[1, 1] = 2;
            exchangeList.Add(exchanges4);

            Exchanges exchanges5 = new Exchanges();
            exchanges5.origen = 500;
            exchanges5.destino[0, 0] = 100;
            exchanges5.destino[0, 1] = 5;
            exchangeList.Add(exchanges5);

            // Two splits for 5000: 2000×2 + 500×1 + 100×5, and then 2000×2 + 500×1 + 200×2 + 50×2
            // as the alternative.
            Exchanges exchanges6 = new Exchanges();
            exchanges6.origen = 5000;
            exchanges6.destino[0, 0] = 2000;
            exchanges6.destino[0, 1] = 2;
            exchanges6.destino[1, 0] = 500;
            exchanges6.destino[1, 1] = 1;
            exchanges6.destino[2, 0] = 100;
            exchanges6.destino[2, 1] = 5;
            exchangeList.Add(exchanges6);

            Exchanges exchanges7 = new Exchanges();
            exchanges7.origen = 5000;
            exchanges7.destino[0, 0] = 2000;
            exchanges7.destino[0, 1] = 2;
            exchanges7.destino[1, 0] = 500;
            exchanges7.destino[1, 1] = 1;
            exchanges7.destino[2, 0] = 200;
            exchanges7.destino[2, 1] = 2;
            exchanges7.destino[3, 0] = 50;
            exchanges7.destino[3, 1] = 2;
            exchangeList.Add(exchanges7);

            seconds = 0;

            //Preparar la librería
            if (library != null)
            {
                // Closes the current library and registers a fresh one, with the same register
                // arguments that rellenar uses.
                if (deleteLib)
                {
                    library.close();

                    library = new ZenviTia();
                    library.register(this, 63, true, "", -1);
                }
            }
            else
            {
                // First call: no library exists yet, so one is created and this window, which
                // implements the callback interface, is registered with it.
                library = new ZenviTia();
                library.register(this, 63, true, "", -1);
            }
            // With its default enable=true, this call re-enables every control in gridButtons.
            form.disableButtons(null);

            //Status del cajón de monedas
            form.timer?.Stop();
            // Stopping the old timer before replacing it keeps only one status timer ticking after
            // repeated resets.
            form.timer = new DispatcherTimer();
            form.timer.Tick += new EventHandler(timer_Tick);
            form.timer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            form.timer.Start();

            // Clears showInventory so the next inventory callback does not pop up a message box.
            form.showInventory = false;
            form.timerExchange?.Stop();
            form.timerExchange = new DispatcherTimer();
            form.timerExchange.Tick += new EventHandler(timerExchange_Tick);
            form.timerExchange.Interval = new TimeSpan(0, 0, 0, 0, 50);
            form.timerExchange.Start();

            form.rellenando = false;
            form.vaciando = false;
            //Estados usados en la pantalla
            pasoExchange = 0;
            //Si se quita es posible que no salten los gifs
            form.loadingRellenado = false;
            // amountCollected holds the raw amount in cents from the collect callback, unlike
            // result, which is in currency units.
            amountCollected = 0;
            // content is put back onto btnExchange only when something has been stored in it.
            if (content != null)
            {
                btnExchange.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => {
                    btnExchange.Content = content;
                }));
            }
            // Restores the refill button to its idle green colour and label after an operation
            // that turned it red.
            btnRellenar.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => {
                btnRellenar.Background = brushGreen;
                btnRellenar.Content = Properties.Resources.btnRellenar;
            }));
            form.disableButtons(null);

        }

        /// <summary>
        /// Kept in encoded form; the /PIN switch compares keypad input with decodePassword of this
        /// value.
        /// </summary>
        internal String password = "PASSWORD";

        //Para saber la operacion que se esta realizando
        internal String oper = "";
        /// <summary>
        /// Text shown together with the status name when handleErrorCallback fires; it is set
        /// before each step that can fail.
        /// </summary>
        internal String operError = "";
        //Para saber la ventana a abrir al acabar de recoger cambio
        internal String openWindow = "";
        internal static String culture = "es";
        /// <summary>
        /// Blank control swapped into ContentArea to clear the screen after an operation ends or
        /// fails.
        /// </summary>
        internal System.Windows.Controls.UserControl usercontrol = new System.Windows.Controls.UserControl();
        internal System.Windows.Controls.Button btnClone = new System.Windows.Controls.Button();
        /// <summary>
        /// Message box style carrying localized Yes/No button texts, filled by
        /// crearEstiloMessageBox and shared by the inventory and totals dialogs.
        /// </summary>
        internal System.Windows.Style estiloMessageBox = new System.Windows.Style();
        /// <summary>
        /// The static colour strings are initialized before any instance field, so these brushes
        /// can use them even though they are declared near the end of the class.
        /// </summary>
        internal System.Windows.Media.Brush brushRed = (Brush)new BrushConverter().ConvertFrom(red);
        internal System.Windows.Media.Brush brushGreen = (Brush)new BrushConverter().ConvertFrom(green);
        internal System.Windows.Media.Brush brushBlack = (Brush)new BrushConverter().ConvertFrom(black);
        internal System.Windows.Media.Brush brushWhite = (Brush)new BrushConverter().ConvertFrom(white);

        /// <summary>
        /// The culture is set before InitializeComponent so resource lookups made while loading use
        /// it. The window then shows LoadingWindow while the startup worker builds the real
        /// screens.
        /// </summary>
        public MainWindow()
        {
            // getRegistryClient returns null when the key or value is missing. Null passes the
            // empty-string test, but SetDefaultCulture still falls back to es because new
            // CultureInfo(null) throws.
            culture = getRegistryClient("culture");
            if(culture == "")
            {
                culture = "es";
            }
            SetDefaultCulture(culture);
            InitializeComponent();

            // Counts processes by name, this one included, so a count above one means another copy
            // is running; this copy then exits with code -1.
            Process[] processes = Process.GetProcessesByName("SelnoLia");
            if (processes.Count() > 1)
            {
                System.Windows.MessageBox.Show("Sólo se puede abrir una instancia del programa SelnoLia", "SelnoLia", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(-1);
            }

            openParam = Environment.GetCommandLineArgs();
            //Lo primero que se inicia es un objeto SelnoLia
            form = this;
            crearEstiloMessageBox();

            this.Topmost = true;
            this.Activate();
          
            ContentArea.Content = LoadingWindow.getInstance();
        
            // Picks the registry view matching the OS so that a 32-bit process still reads the
            // 64-bit HKLM hive on a 64-bit system.
            if (Environment.Is64BitOperatingSystem)
            {
                registro = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                registro = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
            // DoWork only hands its body to the UI dispatcher with Invoke. Screen creation
            // therefore still runs on the UI thread while the worker thread waits, and
            // RunWorkerCompleted then picks the first screen.
            BackgroundWorker worker = new BackgroundWorker() { WorkerReportsProgress = true };
           
            worker.DoWork += (s, e) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Send,
                     (Action)(() =>
                    {
                        Settings ajustes = Settings.getInstance();
                        // reset runs before the screens are built so the library and timers exist
                        // when TPV, Tools and the payment screens load.
                        reset();
                        // The standard TPV is the default when the registry has no tpv value or
                        // the subkey cannot be opened.
                        tpvCargar = TPV.getInstance(false);
                        if (MainWindow.registro != null)
                        {
                            // Replaces the shared base key with the client subkey. If the subkey
                            // is missing, registro becomes null and later getKey calls return an
                            // empty string.
                            registro = registro.OpenSubKey("SOFTWARE\\Cytevia\\CyteviaPayCS\\Client", false);
                            if (registro != null)
                            {
                                Object value = registro.GetValue("tpv");
                                if (value != null)
                                {
                                    typeTpv = value.ToString();
                                    if (typeTpv == null)
                                    {
                                        typeTpv = "";
                                    }
                                    switch (typeTpv)
                                    {
                                        case "1":
                                            tpvCargar = TPV.getInstance(false);
                                            break;
                                        case "2":
                                            tpvCargar = TPVSencillo.getInstance(false);
                                            break;
                                        case "3":
                                            tpvCargar = TPVBarcode.getInstance(false);
                                            break;

                                        default:
                                            tpvCargar = TPV.getInstance(false);
                                            break;
                                    }
                                }
                            }
                        }
                        
                        // Both instances are created now, but the results go to locals that shadow
                        // the fields of the same name.
                        PaymentWelcome paymentWelcome = PaymentWelcome.getInstance(false);
                        PaymentGoodbye paymentGoodbye = PaymentGoodbye.getInstance(false);
                        tools = Tools.getInstance(false);
                        // Measure and Arrange force a layout pass at the viewbox's desired size
                        // before these controls are first shown.
                        tools.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                        tools.Arrange(new Rect(this.viewbox.DesiredSize));
                        tpvCargar.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                        tpvCargar.Arrange(new Rect(this.viewbox.DesiredSize));
                    }
                    ));
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                // Only the last command-line argument is checked; with no arguments, the TPV
                // chosen above is shown.
                if (openParam.Count() > 1)
                {
                    // /settings opens Tools directly without a PIN and returns before the
                    // welcome-screen check below.
                    if (openParam[openParam.Length - 1] == "/settings")
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send,
                            new Action(() =>
                            {
                            })).Wait();
                        ContentArea.Content = tools;
                        form.border.Background = tools.Background;
                        return;
                    }
                    else if (openParam[openParam.Length - 1] == "/PIN")
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send,
                            new Action(() =>
                            {
                            })).Wait();
                        // /PIN asks for the password on the password pad. A match opens Tools,
                        // while a wrong entry or a cancel exits the program with code 0.
                        System.Windows.Controls.TextBox textBox = new System.Windows.Controls.TextBox();
                        if (showPasswordpad(textBox))
                        {
                            if (textBox.Text.Equals(decodePassword(password)))
                            {
                                ContentArea.Content = tools;
                                form.border.Background = tools.Background;
                                return;
                            }
                            else
                            {
                                Environment.Exit(0);
                            }

                        }
                        else
                        {
                            Environment.Exit(0);
                        }
                    }
                    else if (openParam[openParam.Length - 1] == "/bar")
                    {
                        // /bar loads the bar TPV and then still falls through to the
                        // welcome-screen check.
                        this.bar = true;
                        tpvCargar = TPVBar.getInstance();
                        ContentArea.Content = tpvCargar;
                        form.border.Background = tpvCargar.Background;
                    }
                }
                else if (tpvCargar != null)
                {
                    ContentArea.Content = tpvCargar;
                    form.border.Background = tpvCargar.Background;
                }
                // A welcomescreen value of "1" replaces whichever TPV screen was just set, except
                // on the /settings and /PIN paths, which returned earlier.
                if (getKey("welcomescreen") == "1")
                {
                    ContentArea.Content = PaymentWelcome.getInstance();
                    PaymentWelcome.grd2.Focus();
                }
            };
            worker.RunWorkerAsync();
        }

        //Para saber el valor de una clave del registro
        internal static String getKey(String key)
        {
            // Any failure, such as a null registro or a missing value, gives an empty string
            // instead of an exception.
            String valor = "";
            try
            {
                valor = registro.GetValue(key).ToString();
            }
            catch (Exception) { valor = ""; }
            return valor;
        }
      
        /// <summary>
        /// Calls Abort on the TPV instance's th member when it is set, ignoring any exception, and
        /// then calls Tools.close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if(TPV.getInstance(false).th != null)
                {
                    TPV.getInstance(false).th.Abort();    
                }
            }catch(Exception) { }
            Tools.close();
        }

        //Coger un valor de la clave del registro
        internal static String getValor(String clave)
        {
            // Same lookup as getKey but without relying on exceptions: a null registro or a
            // missing value both give an empty string.
            String valor = "";
            Object val = registro?.GetValue(clave);
            if (val != null)
            {
                valor = val.ToString();
            }
            return valor;
        }

        //Coger un valor de la clave del registro
        public static String getRegistryClient(String key)
        {
            // Opens its own base key on each call, independent of the shared registro field, so it
            // works before the constructor sets that field. It returns the trimmed value, or null
            // when the subkey or value is missing, since ToString on a missing value throws and is
            // caught.
            RegistryKey registro;
            if (Environment.Is64BitOperatingSystem)
            {

                registro = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                {
                    registro = registro.OpenSubKey("SOFTWARE\\Cytevia\\CyteviaPayCS\\Client");

                    if (registro != null)
                    {
                        try
                        {
                            return registro.GetValue(key).ToString().Trim();
                        }
                        catch (Exception) { }
                    }
                }
            }
            else
            {
                registro = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                {
                    registro = registro.OpenSubKey("SOFTWARE\\Cytevia\\CyteviaPayCS\\Client");
                    {
                        if (registro != null)
                        {
                            try
                            {
                                return registro.GetValue(key).ToString().Trim();
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Shows the modal on-screen keypad only when the showKeypad value is "1". OK copies the
        /// typed text into lbl, cancel leaves lbl unchanged, and any exception is ignored.
        /// </summary>
        internal static void showKeypad(System.Windows.Controls.TextBox lbl, String text)
        {
            if (getValor("showKeypad") == "1")
            {
                try
                {
                    KeyPad.Keypad keyPad = new KeyPad.Keypad(form, "Introduzca " + text + ":");
                    keyPad.Topmost = true;
                    keyPad.Activate();
                    keyPad.Focus();
                    Boolean? resultado = keyPad.ShowDialog();
                    if (resultado.GetValueOrDefault() && resultado != null)
                    {
                        lbl.Text = keyPad.Result;
                    }
                }
                catch (Exception) { }
            }
        }
        public bool HasTouchInput()
        {
            return Settings.showKeypad();
        }
        /// <summary>
        /// Shows the modal password pad and keeps it in the static passPad. On OK it writes the
        /// result into lbl when lbl is exactly a PasswordBox or TextBox, and leaves other types
        /// untouched. It returns whether OK was pressed, or false if showing the pad throws.
        /// </summary>
        internal bool showPasswordpad(System.Object lbl)
        {
            bool OkSelected = false;
            try
            {
                passPad = new KeyPad.Passwordpad(this, false);
                passPad.Topmost = true;
                passPad.Activate();
                OkSelected = passPad.ShowDialog().Value;
                if (OkSelected)
                {
                    if (lbl.GetType() == typeof(System.Windows.Controls.PasswordBox))
                    {
                        ((PasswordBox)lbl).Password = passPad.Result;
                    }
                    if (lbl.GetType() == typeof(System.Windows.Controls.TextBox))
                    {
                        ((System.Windows.Controls.TextBox)lbl).Text = passPad.Result;
                    }
                }
            }
            catch (Exception) { }
            return OkSelected;
        }

        //Comenzar el rellenado
        internal void rellenar(System.Windows.Controls.TextBlock lblRellenar)
        {
            // The error text is set first so that a failure reported right after startCollect
            // shows the refill message.
            operError = Properties.Resources.txtRellenadoNoRealizado;
            lblRellenar.Text = Properties.Resources.txtIniciandoRellenado;

            // Creates and registers the library if reset has not run yet.
            if (library == null)
            {
                library = new ZenviTia();
                library.register(form, 63, true, "", -1);
            }
           
            // The exchange flag tells the library whether this collect is for an exchange or a
            // plain refill; the end of collecting arrives later through handleTicketOKCallback.
            library.startCollect(exchange);
         
        }
        //Parar el rellenado
        internal void pararRellenado()
        {
            // Assumes a library already exists, which holds once rellenar or reset has run.
            library.stopCollect(exchange);
        }

        /// <summary>
        /// True when the current collect belongs to an exchange; set by btnExchangeClick and read
        /// by the state machine and the callbacks.
        /// </summary>
        internal Boolean exchange = false;
        internal Boolean loadingRellenado = false;
        internal Boolean vaciando = false;
        internal Boolean esperando = false;
        internal object content;

        /// <summary>
        /// Last inventory received; OpenWindow waits until it is non-null before opening the
        /// exchange screen.
        /// </summary>
        public static MimeVio.Denomination[] inventario;
        /// <summary>
        /// Set by handleInventoryCallback when the inventory arrives while rellenando is true;
        /// decideAutoExchange reads it as the inserted origin.
        /// </summary>
        internal MimeVio.Denomination[] denominaciones;
        /// <summary>
        /// Set by handleInventoryCallback when rellenando is false; decideAutoExchange checks
        /// destination stock against it.
        /// </summary>
        internal MimeVio.Denomination[] denominacionesInventario;
        internal System.Windows.Controls.Button btn;
        internal List<Exchanges> exchangeList;
        public static QuateLio.CyteviaPayDB database;
        internal static KeyPad.Passwordpad passPad;
        /// <summary>
        /// Current amount in currency units, computed as amount / 100.0 in handleCollectCallback;
        /// for example 2550 gives 25.50.
        /// </summary>
        internal double result;

        //Botón solicitar cambio
        internal void btnExchangeClick()
        {
            // Clears the messages and the last inventory so OpenWindow cannot reopen the exchange
            // screen with stale data.
            oper = "";
            operError = "";
            showInventory = false;
            inventario = null;
            btn = btnExchange;
            exchange = true;
            form.gridButtons = gridButtons;

            // At step 0 a click starts an exchange by moving to step 1, unless a refill is running
            // without loadingRellenado. The counters are cleared in either case.
            if (pasoExchange == 0)
            {
                if (!rellenando || loadingRellenado)
                {
                    pasoExchange = 1;
                }
                result = 0;
                amountCollected = 0;
            }

            // At step 2 a second click asks to stop collecting. exchange was set true just above,
            // so the test always passes and step 3 follows.
            if (pasoExchange == 2)
            {
                if (rellenando || exchange)
                {
                    pasoExchange = 3;
                }
            }
        }


        internal System.Windows.Controls.Button btnExchange;
        internal System.Windows.Controls.Button btnRellenar = new System.Windows.Controls.Button();

        internal int canclickTimeout;
        internal System.Windows.Controls.TextBlock lblRellenar;
        internal System.Windows.Controls.Grid gridButtons = new System.Windows.Controls.Grid();

        //Comprobar si se puede clickar el botón
        internal Boolean canClick()
        {
            // Clicks are allowed at steps 0 to 3 and at any unlisted value. They are refused at
            // steps 4 to 8, while the library is stopping, reading inventory or paying out.
            switch (pasoExchange)
            {
                case 0:
                    return true;
                case 1:
                    return true;
                case 2:
                    return true;
                case 3:
                    return true;
                case 4:
                    return false;
                case 5:
                    return false;
                case 6:
                    return false;
                case 7:
                    return false;
                case 8:
                    return false;
            }
            return true;

        }

        //Método de cambio por pasos
        internal void cambiarEfectivo()
        {
            // Called on every timerExchange tick. Steps 1, 3, 5 and 7 act once and advance; steps
            // 2, 4, 6 and 8 only reset seconds and wait. The ticket callback moves 2 or 4 to 5 and
            // 8 to 0, the inventory callback moves 6 to 7, and a click moves 2 to 3.
            switch (pasoExchange)
            {
                // Step 0 refreshes the buttons on every tick. When idle everything is enabled,
                // loading or waiting disables everything, and a running refill leaves only the
                // refill button active so the refill can be stopped.
                case 0:
                    //PasoExchange 0, si no se está haciendo nada
                    if (!rellenando && !loadingRellenado && !vaciando && !esperando)
                    {
                        //Se desactivan todos los botones para que al pulsar no empiece un cambio
                        disableButtons(null);
                    }
                    else
                    {
                        if (loadingRellenado || esperando)
                        {
                            disableButtons(null, false);
                        }
                        else
                        {
                            //Se activa para que se pueda cancelar un rellenado
                            btnRellenar.Dispatcher.Invoke((DispatcherPriority.Send), new Action(() =>
                            {
                                btnRellenar.IsEnabled = true;
                            }));
                            //Se desactiva todo menos el rellenado para que no puedan solicitar cambio
                            disableButtons(btnRellenar);
                        }
                    }
                    break;

                case 1:
                    //PasoExchange 1
                    seconds = 0;
                    // The step advances before rellenar is called so the next tick cannot start a
                    // second collect.
                    pasoExchange++;
                    disableButtons(null, false);
                    operError = Properties.Resources.txtRellenadoNoRealizado;
                    lblRellenar.Text = Properties.Resources.txtIniciandoRellenado;
                    rellenando = true;
                    this.rellenar(lblRellenar);
                    break;
                case 2:
                    //PasoExchange 2, se reestablecen los segundos de TimeOut 
                    seconds = 0;
                    break;
                case 3:
                    //PasoExchange 3, se reestablecen los segundos de TimeOut y se desactiva el botón de cambios
                    seconds = 0;
                    // btnExchange is disabled before stopCollect so no further click arrives while
                    // the stop is pending; step 4 then waits for the ticket callback.
                    btnExchange.Dispatcher.Invoke((DispatcherPriority.Send), new Action(() =>
                    {
                        btnExchange.IsEnabled = false;
                    }));
                    pasoExchange++;
                    pararRellenado();
                    break;

                case 4:
                    //Paso 4, se reestablecen los segundos de TimeOut
                    seconds = 0;
                    break;

                case 5:
                    //Paso 5
                    rellenando = false;

                    //Desactivado para que no de usuarios finales pero si para hacer pruebas, con esto el cambio no se hace cuando no se pone nada
                    if (amountCollected != 0 || !exchange)
                    {
                        seconds = 0;
                        pasoExchange++;
                        lblRellenar.Foreground = brushBlack;
                        rellenando = false;
                        oper = Properties.Resources.txtObteniendoInventario;
                        operError = Properties.Resources.txtInventarioNoRecibido;
                        library.getInventory(this.exchange);
                        lblRellenar.Text = Properties.Resources.lblCargando;
                        break;
                    }
                    seconds = 0;
                    pasoExchange = 0;
                    lblRellenar.Foreground = brushBlack;
                    reset();
                    if (Tools.form != null)
                    {
                        Tools.form.reset();
                    }
                    this.lblRellenar.Text = SelnoLia.Properties.Resources.txtCambio0;
                    break;
                case 6:
                    seconds = 0;

                    rellenando = false;
                    break;
                case 7:
                    // Step 7 runs once per exchange because pasoExchange moves to 8 first. If an
                    // automatic split succeeds, the label shows the payout, Tools gets the target
                    // in cents (result × 100, e.g. 10.00 becomes 1000) and sacando starts the
                    // progress display. Otherwise openWindow asks for the manual exchange screen.
                    pasoExchange++;
                    rellenando = false;


                    if (exchange)
                    {
                        oper = Properties.Resources.txtCambioCorrecto;
                        operError = Properties.Resources.txtCambioNoRealizado;
                        if (this.decideAutoExchange())
                        {
                            lblRellenar.Text = SelnoLia.Properties.Resources.txtDevolviendoCambioAuto;
                            if (Tools.form != null)
                            {
                                Tools.form.cantidadARetirar = (result * 100);
                            }
                            result = 0;
                            sacando = true;
                            break;
                        }
                    }
                    openWindow = "exchange";
                    seconds = 0;
                    break;

                case 8:
                    seconds = 0;
                    break;
                // 99 is accepted and ignored.
                case 99:
                    break;
            }
        }

        /// <summary>
        /// Picks an automatic split when exactly one item was inserted: den[0] must have quantity 1
        /// and equal an entry's origin, and every stocked row must be covered by inv. Example: den
        /// = [1000×1] and stock is 500×3, 200×1, 100×10. The first 1000 entry fails on 200×2 and
        /// the second passes, so pickup(1000, [500×1, 100×5]) runs and true is returned. No match,
        /// any other count, or an exception returns false.
        /// </summary>
        private bool decideAutoExchange()
        {
            try
            {
                var den = denominaciones;
                var inv = denominacionesInventario;
                if (denominaciones.Count() == 1)
                {
                    foreach (Exchanges exchange in exchangeList)
                    {

                        // The local result and exchange shadow the fields of the same name.
                        // toPickup collects only the rows found in stock, and its later slots stay
                        // null.
                        Denomination[] toPickup = new Denomination[20];
                        int i = 0;
                        bool result = true;
                        if ((exchange.origen == den[0].val) && den[0].quantity == 1)
                        {
                            if (result)
                                for (int a = 0; a < exchange.destino.Length / 2; a++)
                                {
                                    if (!result)
                                    {
                                        break;
                                    }
                                    //Para todas las denominaciones
                                    foreach (Denomination denomination in inv)
                                    {
                                        if (!result)
                                        {
                                            break;
                                        }
                                        // The first inventory entry with the row's value decides:
                                        // enough stock adds the row to toPickup, and too little
                                        // rejects this whole exchange entry.
                                        if (denomination.val == exchange.destino[a, 0])
                                        {
                                            if (denomination.quantity >= exchange.destino[a, 1])
                                            {
                                                result = true;
                                                toPickup[i] = new Denomination(exchange.destino[a, 0], exchange.destino[a, 1]);
                                                i++;
                                                break;
                                            }
                                            else
                                            {
                                                result = false;
                                                break;
                                            }

                                        }
                                    }
                                }
                            if (result)
                            {
                                // Hands the origin and the chosen rows to the library and stops at
                                // the first entry that works.
                                library.pickup(exchange.origen, toPickup);
                                return true;
                            }

                        }
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }


        private void OpenWindow()
        {

            // Opens the exchange screen only once the inventory has arrived, then clears
            // openWindow so later ticks do nothing.
            switch (openWindow)
            {
                case "exchange":
                    if (inventario != null)
                    {
                        openWindow = "";
                        ContentArea.Content = SelnoLia.Exchange.getInstance(exchange);
                    }
                    break;
                default:
                    break;
            }
        }


        #region TIMERS
        //Para saber si se puede sacar cambio, timer para saber el status del cajón
        void timer_Tick(object sender, EventArgs e)
        {
            // During an automatic payout the label shows the amount paid out against the target.
            // cantidadARetirar was stored as result × 100, so dividing it by 100 shows it in the
            // same units as result.
            if (sacando)
            {
                if (Tools.form != null)
                {
                    lblRellenar.Text = Properties.Resources.txtRetirando + " " + result.ToString("0.00") + " / " + (Tools.form.cantidadARetirar / 100).ToString("0.00") + "€";
                }
                try
                {
                    if (Exchange.form != null)
                    {
                        Exchange.form.lblIntroducido.Content = Exchange.form.message + result.ToString("0.00") + " €";
                    }
                }
                catch (Exception) { }
            }
            else
            {
                // While collecting, a zero result shows the loading text only if loadingRellenado
                // is set. Once money arrives, the label shows the running total with the refill or
                // exchange suffix.
                if (this.rellenando)
                {
                    if (result == 0)
                    {
                        if (loadingRellenado)
                        {
                            lblRellenar.Text = Properties.Resources.lblCargando;
                            lblRellenar.Foreground = brushBlack;
                        }
                    }
                    else
                    {
                        if (exchange)
                        {
                            btnExchange.Dispatcher.Invoke((DispatcherPriority.Send), new Action(() =>
                            {
                                // The content is compared before it is set so the button is not
                                // rewritten on every 50 ms tick.
                                if (btnExchange.Content.ToString() != Properties.Resources.btnSolicitarCambio)
                                {
                                    btnExchange.Content = Properties.Resources.btnSolicitarCambio;
                                }
                            }));
                        }

                        if (!exchange)
                        {
                            lblRellenar.Text = Properties.Resources.txtIntroducidos + " " + result.ToString("0.00") + " € " + Properties.Resources.txtParaRellenado;
                        }
                        else
                        {
                            lblRellenar.Text = Properties.Resources.txtIntroducidos + " " + result.ToString("0.00") + " € " + Properties.Resources.txtParaCambio;
                        }
                    }
                }
            }

            // Checked on every tick so the exchange screen opens on the first tick after the
            // inventory arrives.
            this.OpenWindow();

        }
        void timerTimeOut_Tick(object sender, EventArgs e)
        {


        }

        void timerExchange_Tick(object sender, EventArgs e)
        {
            this.cambiarEfectivo();

        }
        #endregion

        #region FIND CHILDREN

        /// <summary>
        /// Walks the visual tree depth first and yields each descendant of type T, descending below
        /// matches as well; a null root yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
        #endregion FIND CHILDREN

        #region HELP METHODS

        //Desactivar todos los botones excepto el parámetro
        internal void disableButtons(System.Windows.Controls.Button b, bool enable = true)
        {
            // With a button b, every other SurfaceButton and all tab items, text boxes, date
            // pickers and radio buttons in gridButtons get the opposite of b's current IsEnabled,
            // so an enabled b locks the rest; this branch also shows lblRellenar and clears btn.
            // With b null, every such control is set to enable on the dispatcher, which by default
            // means enabled.
            if (b != null)
            {
                Boolean disable = b.IsEnabled;

                lblRellenar.Visibility = Visibility.Visible;
                foreach (System.Windows.Controls.Button i in FindVisualChildren<Microsoft.Surface.Presentation.Controls.SurfaceButton>(gridButtons))
                {
                    if (i != b)
                    {
                        i.IsEnabled = !disable;
                    }
                }
                foreach (System.Windows.Controls.TabItem i in FindVisualChildren<System.Windows.Controls.TabItem>(gridButtons))
                {
                    {
                        i.IsEnabled = !disable;
                    }
                }
                foreach (System.Windows.Controls.TextBox i in FindVisualChildren<System.Windows.Controls.TextBox>(gridButtons))
                {
                    {
                        i.IsEnabled = !disable;
                    }
                }
                foreach (Xceed.Wpf.Toolkit.DateTimePicker i in FindVisualChildren<Xceed.Wpf.Toolkit.DateTimePicker>(gridButtons))
                {
                    {
                        i.IsEnabled = !disable;
                    }
                }
                foreach (System.Windows.Controls.RadioButton i in FindVisualChildren<System.Windows.Controls.RadioButton>(gridButtons))
                {
                    i.IsEnabled = !disable;
                }
                btn = null;
            }
            else
            {
                gridButtons.Dispatcher.Invoke((DispatcherPriority.Send), new Action(() =>
                {
                    foreach (System.Windows.Controls.Button i in FindVisualChildren<Microsoft.Surface.Presentation.Controls.SurfaceButton>(gridButtons))
                    {
                        i.IsEnabled = enable;
                    }
                    foreach (System.Windows.Controls.TabItem i in FindVisualChildren<System.Windows.Controls.TabItem>(gridButtons))
                    {
                        i.IsEnabled = enable;
                    }
                    foreach (System.Windows.Controls.TextBox i in FindVisualChildren<System.Windows.Controls.TextBox>(gridButtons))
                    {
                        i.IsEnabled = enable;
                    }
                    foreach (Xceed.Wpf.Toolkit.DateTimePicker i in FindVisualChildren<Xceed.Wpf.Toolkit.DateTimePicker>(gridButtons))
                    {
                        i.IsEnabled = enable;
                    }
                    foreach (System.Windows.Controls.RadioButton i in FindVisualChildren<System.Windows.Controls.RadioButton>(gridButtons))
                    {
                        i.IsEnabled = enable;
                    }
                }));
            }
        }

        /// <summary>
        /// When true, the next inventory callback shows the inventory in a message box and clears
        /// this flag.
        /// </summary>
        internal Boolean showInventory = false;

        //Codificar contraseña
        internal String codePassword(String password)
        {
            byte[] key;
            // Encrypts with TripleDES in ECB mode with PKCS7 padding, keyed by the MD5 hash of the
            // SecurityKey setting, and returns Base64. decodePassword reverses this with the same
            // derived key, so both must read the same setting.
            byte[] data = Encoding.UTF8.GetBytes(password);
            // Get the key from config file
            string KEY = (string)Properties.Settings.Default["SecurityKey"];
            MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider();
            // The MD5 digest is 16 bytes, which is a valid two-key TripleDES key length.
            key = provider.ComputeHash(Encoding.UTF8.GetBytes(KEY));
            provider.Clear();

            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
            tripleDES.Key = key;
            tripleDES.Mode = CipherMode.ECB;
            tripleDES.Padding = PaddingMode.PKCS7;
            //Transform the specified region of bytes array to resultArray
            ICryptoTransform cTransform = tripleDES.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(data, 0, data.Length);
            tripleDES.Clear();
            //Return the encrypted data into unreadable string format
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }
        //Decodificar contraseña
        internal String decodePassword(String password)
        {
            byte[] key;
            // The input must be Base64 text as produced by codePassword; a FormatException from
            // bad input is not caught in this method.
            byte[] data = Convert.FromBase64String(password);
            string KEY = (string)Properties.Settings.Default["SecurityKey"];
            MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider();
            key = provider.ComputeHash(Encoding.UTF8.GetBytes(KEY));
            provider.Clear();
            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
            tripleDES.Key = key;
            tripleDES.Mode = CipherMode.ECB;
            tripleDES.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = tripleDES.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(data, 0, data.Length);
            tripleDES.Clear();
            return Encoding.UTF8.GetString(resultArray);
        }

        private void crearEstiloMessageBox()
        {
            // Gives the shared message box style localized texts for its Yes and No buttons.
            estiloMessageBox.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.YesButtonContentProperty, SelnoLia.Properties.Resources.txtSi));
            estiloMessageBox.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.NoButtonContentProperty, SelnoLia.Properties.Resources.txtNo));
        }

        #endregion HELP METHODS
        #region SAIMAPAY CALLBACK

        /// <summary>
        /// Receives the running amount in cents. An amount of 0 outside a payout marks the start of
        /// intake: before step 4 it turns the refill button red as an end-refill button, or during
        /// an exchange enables btnExchange as Cancel, and it shows the insert-cash prompt in green.
        /// Every call stores amount / 100.0 in result, but amountCollected only while collecting.
        /// </summary>
        public void handleCollectCallback(int amount)
        {
            //Se reinician los segundos de TimeOut al recibir un amount
            seconds = 0;
            loadingRellenado = false;
            if (amount == 0 && !sacando)
            {
                lblRellenar.Dispatcher.Invoke((DispatcherPriority.Send), new Action(() =>
                {
                    lblRellenar.Visibility = Visibility.Visible;
                }));
                rellenando = true;
                if (pasoExchange < 4)
                {
                    if (!this.exchange)
                    {
                        btnRellenar.Dispatcher.Invoke((DispatcherPriority.Send), new Action(() =>
                        {
                            //Cambiar botón null a fin rellenado si no se está cambiando, rellenando oscuro(brushRed)
                            btnRellenar.Background = brushRed;
                            btnRellenar.Content = Properties.Resources.btnFinRellenado;
                        }));
                    }
                    else
                    {
                        loadingRellenado = false;
                        btnExchange.Dispatcher.Invoke((DispatcherPriority.Send), new Action(() =>
                        {
                            //Cambiar botón de cambio a fin cambio si se está cambiando
                            btnExchange.IsEnabled = true;
                            btnExchange.Content = Properties.Resources.btnCancelar;
                        }));

                    }
                    lblRellenar.Dispatcher.Invoke((DispatcherPriority.Send), new Action(() =>
                    {
                        lblRellenar.Text = Properties.Resources.txtIntroduzcaEfectivo;
                        lblRellenar.Foreground = brushGreen;
                    }));
                }
            }
            //Actualizar el resultado, como el amount está en c es necesario dividirlo entre cien, se mantiene en representando céntimos
            result = amount / 100.0;
            if (rellenando)
            {
                // amountCollected keeps the raw cents, e.g. 2550, which handleErrorCallback can
                // dispense back.
                amountCollected = amount;
            }
        }

        /// <summary>
        /// Ends any payout and shows operError with the status name, with underscores turned into
        /// spaces. It refunds money held at step 6 and clears the exchange screen if one is
        /// registered. It always returns the machine to step 0 through reset, which also re-creates
        /// the library.
        /// </summary>
        public void handleErrorCallback(Message status)
        {
            esperando = false;
            if (sacando)
            {
                sacando = false;
                result = 0;
            }
            seconds = 0;
            lblRellenar.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                {
                    //Mostrar mensaje de error en lgoRellenar al cortarse la comunicación

                    lblRellenar.Text = operError + " (" + status.ToString().Replace("_", " ") + ")";

                }));
            Thread.Sleep(200);
            // At step 6 the cash is already inside while the inventory is pending, so the
            // collected cents are dispensed back; for example 1500 appears as 15€ in the failure
            // text.
            if (pasoExchange == 6 && amountCollected != 0)
            {
                oper = Properties.Resources.txtDevolucionRealizada;
                operError = Properties.Resources.txtDevolucionNoRealizada + " (" + (amountCollected / 100d) + "€)";
                library.dispense(amountCollected, "LorroZaSettings", "Dispense exchange due to error");
            }
            if (exchangeForm != null)
            {
                result = 0;
                amountCollected = 0;
                inventario = null;
                form.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                {
                    form.ContentArea.Content = usercontrol;
                }));
            }
            rellenando = false;
            pasoExchange = 0;
            loadingRellenado = false;
            reset();
        }
        public void handleInventoryCallback(Denomination[] inventory)
        {
            // Stores the inventory and routes it: while rellenando it becomes denominaciones,
            // otherwise denominacionesInventario. At step 6 it advances to 7 so cambiarEfectivo
            // can decide the payout, and a pending showInventory request shows the text from
            // inventoryToString.
            esperando = false;
            this.seconds = 0;
            String invString = library.inventoryToString(inventory);
            if (showInventory)
            {
                form.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                 {
                     Xceed.Wpf.Toolkit.MessageBox.Show(form, invString, Properties.Resources.txtInventario, MessageBoxButton.OK, MessageBoxImage.Information, estiloMessageBox);
                     showInventory = false;
                 }));
            }
            lblRellenar.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
            {
                lblRellenar.Text = "";
            }));
            inventario = inventory;
            if (rellenando)
            {
                denominaciones = inventory;
            }
            else
            {
                denominacionesInventario = inventory;
            }
            if (pasoExchange == 6)
            {
                pasoExchange++;
            }

        }
        public void handleTicketOKCallback(Ticket ticket)
        {
            // A null ticket marks the end of a library operation and moves the state machine on. A
            // real ticket ends the operation at step 0 and is printed when the Settings form has
            // printTicket set. The status text oper is written last in both cases.
            esperando = false;
            if (sacando)
            {
                sacando = false;
                result = 0;
            }
            this.seconds = 0;
            if (ticket == null)
            {
                //Si se está cambiando e la librería ha acabado, ir a paso 5, obtener inventario
                if (pasoExchange == 2)
                {
                    pasoExchange = 5;
                }
                //Si se estaba realizando un intento de cambio
                if (pasoExchange == 8)
                {
                    pasoExchange = 0;
                }
                // This else-if chain runs after the two checks above, so a step just changed from
                // 8 to 0 also gets the step-0 cleanup below.
                if (pasoExchange == 4)
                {
                    pasoExchange++;
                }
                else if (pasoExchange == 0)
                {
                    // A finished plain refill reports the collected total, e.g. 2550 cents shown
                    // as 25.5€ by the float division. It then restores the refill button and
                    // clears the counters.
                    if (rellenando)
                    {
                        loadingRellenado = false;
                        rellenando = false;
                        btnRellenar.Dispatcher.Invoke((DispatcherPriority.Send), new Action(() =>
                        {
                            btnRellenar.Background = brushGreen;
                            btnRellenar.Content = Properties.Resources.btnRellenar;
                            disableButtons(btnRellenar);
                        }));
                        result = 0;

                        if (!exchange)
                        {
                            oper = Properties.Resources.txtRellenadoRealizado + " (" + (amountCollected / 100f) + "€)";

                            form.Dispatcher.Invoke((DispatcherPriority.Send), new Action(() =>
                            {
                                lblRellenar.Foreground = brushBlack;
                            }));
                        }
                        amountCollected = 0;
                        result = 0;
                    }
                    inventario = null;

                    vaciando = false;
                    form.Dispatcher.Invoke((DispatcherPriority.Send), new Action(() =>
                     {
                         form.ContentArea.Content = usercontrol;
                     }));
                    // reset(false) keeps the current library instead of re-creating it.
                    reset(false);
                }
            }
            else
            {
                pasoExchange = 0;
                if (Settings.form.printTicket)
                {
                    ticket.printTicket();
                }
            }
            // SystemIdle is the lowest dispatcher priority, so this update runs after the other
            // queued UI work, and Invoke still blocks until it has run.
            lblRellenar.Dispatcher.Invoke((DispatcherPriority.SystemIdle), new Action(() =>
            {
                lblRellenar.Text = oper;
                if(ContentArea.Content is Tools && Tools.form != null)
                {
                    Tools.form.lblRellenar.Text = oper;
                    Tools.form.reset();
                }
            }));
        }
        public void handleTotalsCallback(Total t)
        {
            // An empty total is only shown. Otherwise the user is asked whether to print, and the
            // label reports either success or no paper, depending on printTotal.
            esperando = false;
            if (oper != "")
            {
                lblRellenar.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                {
                    lblRellenar.Text = oper;

                }));
            }

            if (t.isEmpty)
            {
                form.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show(form, t.ToString(true), Properties.Resources.txtTotalizacion, MessageBoxButton.OK, MessageBoxImage.Information, estiloMessageBox);

                }));
            }
            else
            {
                form.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                {
                    if (Xceed.Wpf.Toolkit.MessageBox.Show(form, t.ToString(false) + Properties.Resources.txtDeseaImprimir, Properties.Resources.txtTotalizacion, MessageBoxButton.YesNo, MessageBoxImage.Question, estiloMessageBox) == MessageBoxResult.Yes)
                    {
                        bool impreso = t.printTotal();
                        lblRellenar.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                        {
                            if (impreso)
                            {
                                lblRellenar.Text = Properties.Resources.txtTotalizacionImpresa;
                            }
                            else
                            {
                                lblRellenar.Text = Properties.Resources.txtNoPaper;
                            }
                        }));
                    }
                }));
            }
        }

        public void handleUrgentMessage(string msg)
        {
            lblRellenar.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
            {
                lblRellenar.Text = msg;
            }));
        }

        public void handleCSWSCallback(String json)
        {
        }
        public void handleButtonPressed(int button)
        {
        }
        #endregion SAIMAPAY CALLBACK
        #region COLORES
        /// <summary>
        /// ARGB hex strings that BrushConverter parses into the instance brushes.
        /// </summary>
        internal static String red = "#FFCB4D4D";
        internal static String green = "#FF3A9C1D";
        internal static String black = "#FF000000";
        internal static String white = "#FFFFFFFF";
        /// <summary>
        /// Lists every culture that has its own resource set for Resources, without falling back to
        /// parent cultures, and skips the invariant culture.
        /// </summary>
        private static List<CultureInfo> getCultures()
        {
            List<CultureInfo> cultures = new List<CultureInfo>();
            var resourceManager = new ResourceManager(typeof(SelnoLia.Properties.Resources));

            CultureInfo[] allCultures = CultureInfo.GetCultures(CultureTypes.AllCultures);

            foreach (CultureInfo culture in allCultures)
            {
                try
                {
                    if (culture.Equals(CultureInfo.InvariantCulture))
                    {
                        continue; //do not use "==", won't work
                    }

                    // createIfNotExists true loads the culture's resources, and tryParents false
                    // makes a culture without its own resources return null.
                    var rs = resourceManager.GetResourceSet(culture, true, false);
                    if (rs != null)
                    {
                        cultures.Add(culture);
                    }
                }
                catch (CultureNotFoundException)
                {
                }
            }
            return cultures;
        }
        /// <summary>
        /// Culture finally applied by SetDefaultCulture.
        /// </summary>
        internal static CultureInfo cultureInfo = null;
        /// <summary>
        /// Uses cultureStr only if it parses and has its own resource set; otherwise it falls back
        /// to es. The choice is then written by reflection into CultureInfo's non-public static
        /// user-default fields. If that write throws, the catch only resets the variables to es.
        /// </summary>
        public static void SetDefaultCulture(String cultureStr)
        {
            List<CultureInfo> cultures = getCultures();
            cultureInfo = null;
            try
            {
                cultureInfo = new CultureInfo(cultureStr);
                // A culture without its own resource set is rejected by throwing into the catch
                // below, which selects es.
                if (culture == null || !cultures.Contains(cultureInfo))
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                cultureInfo = new CultureInfo("es");
                culture = "es";
            }

            Type type = typeof(CultureInfo);
            try
            {
                type.InvokeMember("s_userDefaultCulture",
                    BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.Static,
                    null, cultureInfo, new object[] { cultureInfo });

                type.InvokeMember("s_userDefaultUICulture",
                    BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.Static,
                    null, cultureInfo, new object[] { cultureInfo });
            }
            catch (Exception)
            {
                cultureInfo = new CultureInfo("es");
                culture = "es";
            }
        }

        #endregion COLORES




    }

}
