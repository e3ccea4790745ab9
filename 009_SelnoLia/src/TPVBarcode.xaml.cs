/*
 * A kiosk payment screen that turns a scanned barcode into a payment request and hands it to an
 * external program through files. procesarBarcode splits a barcode typed or scanned into the
 * amount box into terminal, ticket and cent-amount fields. pagar writes those fields as one
 * semicolon-separated line to messageFilePath and launches the external executable on a worker
 * thread. That thread waits for the process to exit, reports success, cancellation or error
 * through Dispatcher.Invoke, and restarts a one-second timer that re-enables input once a file at
 * responseFilePath exists. A PIN typed into lblPassword is checked against MainWindow's stored
 * password and then opens the tools screen or ends the application, depending on which control set
 * operacion.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SelnoLia {
    
    
    /// <summary>
    /// TPVBarcode
    /// </summary>
    public partial class TPVBarcode : System.Windows.Controls.UserControl {
        
        /// <summary>
        /// Polls once a second for the response file; it is started after each payment outcome and
        /// stopped by its own tick handler.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer dispatcherTimer ;
        
        /// <summary>
        /// Holds the most recently created instance; getInstance replaces it on every call.
        /// </summary>
        private static TPVBarcode form = null;
        
        /// <summary>
        /// Worker thread that starts and waits on the external payment program, so the UI thread is
        /// not blocked.
        /// </summary>
        public System.Threading.Thread th;
        
        /// <summary>
        /// Always builds a fresh control, so the timer, parsed barcode fields and operacion of an
        /// earlier screen are not carried over; the argument does not change the result.
        /// </summary>
        public static TPVBarcode getInstance(bool show = false)
        {
            return form = new TPVBarcode();
        }
        
        /// <summary>
        /// Absolute path for the request file, so it does not depend on the working directory.
        /// </summary>
        private string messageFilePath = @"c:\Plugin\Input.txt";
        /// <summary>
        /// Relative path, resolved against the process's current working directory; its appearance
        /// is what the timer waits for.
        /// </summary>
        private string responseFilePath = "RESPONSE.txt";
        
        /// <summary>
        /// ARGB hex string that BrushConverter turns into a brush when the "operation started"
        /// message is shown.
        /// </summary>
        private String blue = "#FF063380";

        /// <summary>
        /// Set to "tools" or "exit" by the control that opened the PIN pad; lblPassword_TextChanged
        /// reads it to decide what a correct PIN does.
        /// </summary>
        private String operacion = "";

        private TPVBarcode()
        {
            this.InitializeComponent();
            // The timer is created here but not started; only the payment outcome handlers start
            // it.
            this.dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            this.dispatcherTimer.Tick += new System.EventHandler(this.dispatcherTimer_Tick);
            this.dispatcherTimer.Interval = new System.TimeSpan(0, 0, 1);

            // Exactly one of the back and settings buttons stays visible, chosen by
            // MainWindow.form.bar.
            if (!MainWindow.form.bar)
            {
                btnAtras.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                btnSettings.Visibility = System.Windows.Visibility.Hidden;
            }

            // A missing key or an invalid URI for the welcome image leaves the image empty instead
            // of failing construction.
            try
            {
                var uriSource = new Uri(MainWindow.getKey("welcomeimage"));
                MyImage.Source = new System.Windows.Media.Imaging.BitmapImage(uriSource);
            }
            catch (Exception) { }

            // Removes request and response files left from an earlier run, since an existing
            // response file would satisfy the timer's check at once.
            borrarFicheros();

            txtImporte.Focus();
            txtImporte.SelectAll();
            System.Windows.Input.Keyboard.Focus(txtImporte);
        }

        /// <summary>
        /// Deletes both exchange files if present; any I/O exception, such as a file held open, is
        /// swallowed and the files stay as they are.
        /// </summary>
        private void borrarFicheros()
        {
            try
            {
                if (System.IO.File.Exists(messageFilePath))
                {
                    System.IO.File.Delete(messageFilePath);
                }
                if (System.IO.File.Exists(responseFilePath))
                {
                    System.IO.File.Delete(responseFilePath);
                }
            }
            catch (Exception)
            { }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // On the first tick where the response file exists, polling stops and the amount box
            // and pay button are enabled again.
            if (System.IO.File.Exists(responseFilePath))
            {
                dispatcherTimer.Stop();
                txtImporte.IsEnabled = true;
                btnPagar.IsEnabled = true;
            }
        }

        /// <summary>
        /// Formats number with the invariant culture and returns what follows the decimal point:
        /// 12.345 gives "12.345", split on "." into "12" and "345", so "345"; 450 has no separator
        /// and gives "".
        /// </summary>
        public string fractionPart(double number)
        {
            string result = string.Empty;

            CultureInfo ci = CultureInfo.InvariantCulture;
            string[] parts = number.ToString(ci).Split(new string[] { ci.NumberFormat.NumberDecimalSeparator }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Count() > 1)
            {
                result = parts[1];
            }

            return result;
        }

        /// <summary>
        /// Parses and pays the current text, then disables the pay button; the worker thread
        /// enables it again once the external program ends.
        /// </summary>
        private void btnPagar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            procesarBarcode();
            btnPagar.IsEnabled = false;
        }

        /// <summary>
        /// Requires procesarBarcode to have set ticket, terminal and importeDouble first, because
        /// the request line is built from those fields and not from the parsed text.
        /// </summary>
        private void pagar()
        {
            double importe = 0;
            bool valido = true;
            bool notFound = false;
            // The text is reset to the scanned barcode, so the value checked below is the barcode
            // digits.
            txtImporte.Text = "" + this.barcode;

            try
            {
                // Dots become commas before parsing with the current culture; a digits-only
                // barcode parses as a whole number and passes the decimal check.
                txtImporte.Text = txtImporte.Text.Replace(".", ",");
                importe = Double.Parse(txtImporte.Text);
            }
            catch (Exception) { valido = false; }

            // Empty text does nothing here: no files are touched and no message changes.
            if (txtImporte.Text.Length > 0)
            {
                if (valido)
                {
                    string parteDecimal = fractionPart(importe);
                    // More than two digits after the point marks the input invalid; the files are
                    // still cleared below, but nothing is written into the new request file.
                    if (parteDecimal.Length > 2)
                    {
                        valido = false;
                    }

                    borrarFicheros();

                    // File.Create makes an empty request file, and the using block closes it
                    // before the external program is started.
                    using(System.IO.FileStream fs = System.IO.File.Create(messageFilePath))
                    {
                        txtImporte.Text = txtImporte.Text.Replace(".", ",");
                        byte[] info = null;

                        try
                        {
                            // For barcode 2105123004500, procesarBarcode sets terminal "05",
                            // ticket "123" and 450 cents, so the line written is
                            // "pay;123;978;450;05;-1".
                            info = new System.Text.UTF8Encoding(true).GetBytes("pay;" + this.ticket + ";978;" + this.importeDouble + ";" + this.terminal + ";-1");
                        }
                        catch (Exception)
                        {
                            valido = false;
                        }

                        if(valido)
                            fs.Write(info, 0, info.Length);
                    }

                    if (valido)
                    {
                        // Every UI access inside this thread goes through Dispatcher.Invoke,
                        // because the controls belong to the UI thread.
                        this.th = new System.Threading.Thread(() =>
                        {
                            System.Diagnostics.Process p = null;

                            try
                            {
                                // Any exception from Process.Start sets notFound, which sends this
                                // thread to the not-found message below.
                                p = System.Diagnostics.Process.Start("LorroZa.exe", "");
                            }
                            catch (Exception)
                            {
                                notFound = true;
                            }

                            if (!notFound)
                            {
                                lblMessage.Dispatcher.Invoke(
                                    System.Windows.Threading.DispatcherPriority.Send,
                                    new Action(
                                        delegate ()
                                        {
                                            lblMessage.Foreground = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(blue);
                                            lblMessage.Content = SelnoLia.Properties.Resources.txtOperacionIniciada;
                                            // The amount box stays disabled while the external
                                            // program runs, so no new barcode can be entered.
                                            txtImporte.IsEnabled = false;
                                        }
                                    )
                                );
                                // Blocks only this worker thread until the external program exits.
                                p.WaitForExit();

                                this.Dispatcher.Invoke(
                                    System.Windows.Threading.DispatcherPriority.Send,
                                    new Action(
                                        delegate ()
                                        {
                                            txtImporte.IsEnabled = true;
                                            txtImporte.Focus();
                                            txtImporte.SelectAll();
                                            System.Windows.Input.Keyboard.Focus(txtImporte);
                                        }
                                     )
                                );

                                // The exit code is read before Dispose; 0 means paid, 9 means
                                // cancelled by the user, and any other value is a payment error.
                                int exitCode = p.ExitCode;
                                p.Dispose();

                                if (exitCode == 0)
                                {
                                    lblMessage.Dispatcher.Invoke(
                                        System.Windows.Threading.DispatcherPriority.Send,
                                        new Action(
                                            delegate ()
                                            {
                                                // When welcomescreen is "1", a successful payment
                                                // also swaps the main content to the goodbye screen
                                                // and starts its timer.
                                                if (MainWindow.getKey("welcomescreen") == "1")
                                                {
                                                    MainWindow.form.ContentArea.Content = PaymentGoodbye.getInstance();
                                                    PaymentGoodbye.dispatcherTimer.Start();
                                                }
                                                lblMessage.Foreground = MainWindow.form.brushGreen;
                                                lblMessage.Content = SelnoLia.Properties.Resources.txtPagoCorrecto;
                                                // Each outcome restarts polling for the response
                                                // file.
                                                dispatcherTimer.Start();
                                                txtImporte.Text = "";
                                                txtImporte.Focus();
                                            }
                                        )
                                    );
                                }
                                else if (exitCode == 9)
                                {
                                    // Cancel and error updates run at SystemIdle priority, after
                                    // other pending UI work, while success uses Send; Invoke still
                                    // makes the worker wait for them.
                                    lblMessage.Dispatcher.Invoke(
                                        System.Windows.Threading.DispatcherPriority.SystemIdle,
                                        new Action(
                                            delegate ()
                                            {
                                                lblMessage.Foreground = MainWindow.form.brushRed;
                                                lblMessage.Content = SelnoLia.Properties.Resources.txtPagoCanceladoPorUsuario;
                                                dispatcherTimer.Start();
                                                txtImporte.Text = "";
                                                txtImporte.Focus();
                                            }
                                        )
                                    );
                                }
                                else
                                {
                                    lblMessage.Dispatcher.Invoke(
                                        System.Windows.Threading.DispatcherPriority.SystemIdle,
                                        new Action(
                                            delegate ()
                                            {
                                                lblMessage.Foreground = MainWindow.form.brushRed;
                                                lblMessage.Content = SelnoLia.Properties.Resources.txtErrorPago;
                                                dispatcherTimer.Start();
                                                btnPagar.Focus();
                                            }
                                        )
                                    );
                                }

                                // After any exit of a started program, the pay button is enabled
                                // again and repainted green.
                                btnPagar.Dispatcher.Invoke(
                                    System.Windows.Threading.DispatcherPriority.SystemIdle,
                                    new Action(
                                        delegate ()
                                        {
                                            btnPagar.IsEnabled = true;
                                            btnPagar.Background = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#FF75C745");
                                        }
                                    )
                                );
                            }
                            else
                            {
                                lblMessage.Dispatcher.Invoke(
                                    System.Windows.Threading.DispatcherPriority.SystemIdle,
                                    new Action(
                                        delegate ()
                                        {
                                            lblMessage.Foreground = MainWindow.form.brushRed;
                                            lblMessage.Content = SelnoLia.Properties.Resources.txtProgramaNoEncontrado;
                                            dispatcherTimer.Start();
                                            btnPagar.Focus();
                                        }
                                    )
                                );
                            }
                        });

                        if (!notFound)
                        {
                            th.Start();
                        }
                    }

                    if(notFound)
                    {
                        lblMessage.Content = SelnoLia.Properties.Resources.txtProgramaNoEncontrado;
                    }
                }
            }

            // A failed parse, more than two decimals or a failed encoding of the request focuses
            // and selects the amount box, disables paying and shows the not-valid message.
            if (!valido)
            {
                txtImporte.Focus();
                txtImporte.SelectAll();
                btnPagar.IsEnabled = false;
                valido = true;
                lblMessage.Content = SelnoLia.Properties.Resources.txtNumeroNoValido;
            }
        }

        /// <summary>
        /// The pay button is enabled only while the amount box holds text.
        /// </summary>
        private void txtImporte_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (txtImporte.Text.Length > 0)
            {
                btnPagar.IsEnabled = true;
            }
            else
            {
                btnPagar.IsEnabled = false;
            }
        }

        /// <summary>
        /// Also reads the amount box's text, so the pay button follows the same rule as
        /// txtImporte_TextChanged.
        /// </summary>
        private void txtAlbaran_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (txtImporte.Text.Length > 0)
            {
                btnPagar.IsEnabled = true;
            }
            else
            {
                btnPagar.IsEnabled = false;
            }
        }

        /// <summary>
        /// On Return, text of 13 or more characters is processed as a full barcode and shorter text
        /// is cleared. A type "22" barcode needs 15 characters, so one of 13 or 14 reaches
        /// procesarBarcode and fails there with the incorrect-barcode message.
        /// </summary>
        private void txtImporte_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key.ToString().Equals("Return"))
            {
                if (txtImporte.Text.Length >= 13)
                {
                    procesarBarcode();
                }
                else
                {
                    txtImporte.Text = "";
                }
            }
        }

        // Propiedades que obtenemos del barcode
        private string barcode;
        /// <summary>
        /// Filled by procesarBarcode and read by pagar when it builds the request line.
        /// </summary>
        private string terminal;
        private string ticket;
        private string amountStr;
        /// <summary>
        /// Cent amount parsed from the five-character amount field.
        /// </summary>
        private int importeCent;
        private int importe;
        /// <summary>
        /// Float copy of the cent amount; it goes into the request unchanged, still in cents.
        /// </summary>
        private float importeDouble;

        /// <summary>
        /// Picks a layout by the two-character type prefix and calls pagar only if every field
        /// parsed. Type "21" has the terminal at 2–3, the ticket at 4–6 and the amount at 7–11;
        /// type "22" has the terminal at 2–3, the ticket at 4–9 and the amount at 10–14.
        /// </summary>
        private void procesarBarcode()
        {
            bool error = false;
            // Stays "21" when the text is shorter than two characters; the "21" substrings then
            // throw and the incorrect-barcode message is shown.
            string type = "21";
            barcode = txtImporte.Text;

            try
            {
                type = barcode.Substring(0, 2);
            } catch (Exception) 
            { }

            try
            {
                switch (type)
                {
                    case "21":
                        terminal = barcode.Substring(2, 2);
                        ticket = barcode.Substring(4, 3);
                        amountStr = barcode.Substring(7, 5);
                        importeCent = int.Parse(amountStr);
                        break;
                    case "22":
                        terminal = barcode.Substring(2, 2);
                        ticket = barcode.Substring(4, 6);
                        amountStr = barcode.Substring(10, 5);
                        importeCent = int.Parse(amountStr);
                        break;
                    default:
                        // Any other prefix takes the same error path as a short or non-numeric
                        // barcode.
                        throw new FormatException();
                }

                importeDouble = importeCent;
            } 
            catch (Exception) 
            {
                // Fields assigned before the failing step keep their new values, and pagar is not
                // called.
                error = true;
                lblMessage.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.SystemIdle,
                    new Action(
                        delegate ()
                        {
                            lblMessage.Foreground = MainWindow.form.brushRed;
                            lblMessage.Content = SelnoLia.Properties.Resources.txtCodigoBarrasIncorrecto;
                            txtImporte.Focus();
                            txtImporte.SelectAll();
                        }
                    )
                );
            }

            if (!error)
            {
                pagar();
            }
        }

        private void txtAlbaran_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return in the albaran box moves focus to the pay button.
            if (e.Key.ToString().Equals("Return"))
            {
                btnPagar.Focus();
            }
        }

        /// <summary>
        /// Switches the main content to the payment welcome screen.
        /// </summary>
        private void Button_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.form.ContentArea.Content = PaymentWelcome.getInstance();
        }

        /// <summary>
        /// Focus goes back to the amount box each time the control loads, so typed or scanned input
        /// lands there without a click.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            txtImporte.Focus();
            txtImporte.SelectAll();
            System.Windows.Input.Keyboard.Focus(txtImporte);
        }

        private void txtImporte_PreviewLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Marking this preview event handled cancels each focus change away from the amount
            // box, so it stays the keyboard target.
            e.Handled = true;
        }
        
        /// <summary>
        /// Pressing or releasing the mouse on the image asks for the PIN with operacion "exit"; if
        /// the pad is not shown, the prompt is cleared.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            lblMessage.Content = SelnoLia.Properties.Resources.lblIntroduzcaPin;
            operacion = "exit";

            if (!MainWindow.form.showPasswordpad(lblPassword))
            {
                lblMessage.Content = "";
            }
        }

        private void Image_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            lblMessage.Content = SelnoLia.Properties.Resources.lblIntroduzcaPin;
            operacion = "exit";

            if (!MainWindow.form.showPasswordpad(lblPassword))
            {
                lblMessage.Content = "";
            }
        }

        /// <summary>
        /// Back goes to the stored TPV screen when backToTPV is set, otherwise to a fresh TPVBar
        /// instance.
        /// </summary>
        private void btnAtras_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (MainWindow.form.backToTPV)
            {
                MainWindow.form.ContentArea.Content = MainWindow.tpvCargar;
            }
            else
            {
                MainWindow.form.ContentArea.Content = TPVBar.getInstance();
            }
        }

        /// <summary>
        /// Asks for the PIN with operacion "tools"; if the pad is not shown, the prompt is cleared.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            lblMessage.Content = SelnoLia.Properties.Resources.lblIntroduzcaPin;
            operacion = "tools";

            if (!MainWindow.form.showPasswordpad(lblPassword))
            {
                lblMessage.Content = "";
            }
        }

        /// <summary>
        /// Runs on every change of the PIN field and acts only when the whole text equals the
        /// decoded stored password. "tools" sets backToTPV, so back from the tools screen returns
        /// here; "exit" ends the process with code 0.
        /// </summary>
        private void lblPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (lblPassword.Text.Equals(MainWindow.form.decodePassword(MainWindow.form.password)))
            {
                switch (operacion)
                {
                    case "tools":
                        MainWindow.form.backToTPV = true;
                        MainWindow.form.ContentArea.Content = Tools.getInstance();
                        lblMessage.Content = "";
                        break;
                    case "exit":
                        lblMessage.Content = SelnoLia.Properties.Resources.txtCerrando;
                        System.Environment.Exit(0);
                        break;
                }

                // The field is cleared after a match so the next PIN starts empty.
                lblPassword.Text = "";
            }
            else
            {
                // A non-matching partial PIN shows the incorrect-PIN message only while a message
                // longer than one character is showing, so a cleared message stays empty.
                if (lblMessage.Content.ToString().Length > 1)
                {
                    lblMessage.Content = SelnoLia.Properties.Resources.txtPINIncorrecto;
                }
            }
        }
    }
}
