/*
 * A single shared start screen for the point-of-sale view. Each fetch hands its controls to the
 * main window and creates the shared library object if it is missing. The first button closes that
 * library and opens one of three till screens, chosen by the registry value "tpv". The exchange
 * button passes control to the main window's exchange flow. The settings button and the image open
 * a PIN pad whose correct entry either opens tools or exits.
 */
namespace SelnoLia
{
    using System;
    using System.Data;
    using System.IO.Ports;
	using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
	using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using System.Threading;



    using QuateLio;
    using MimeVio;

    public partial class TPVBar : UserControl
    {
        public Thread th;

        /// <summary>
        /// Created on first use and reused by every later call to getInstance.
        /// </summary>
        private static TPVBar form;

        public static TPVBar getInstance()
        {
            if (form == null)
            {
                form = new TPVBar();
            }

            // These references are set again on every call, not only on first creation, so the
            // main window acts on this screen's controls each time it is shown.
            MainWindow.form.gridButtons = form.gridButtons;
            MainWindow.form.usercontrol = form;
            MainWindow.form.btnExchange = form.btnExchange;
            MainWindow.form.btnClone = form.btnExchange;
            MainWindow.form.lblRellenar = form.lblRellenar;
            MainWindow.form.content = form.btnExchange.Content;
            MainWindow.form.content = form.btnExchange.Content;

            // Button_Click closes the library and sets it to null, so the next fetch of this
            // screen creates and registers a new one.
            if (MainWindow.library == null)
            {
                MainWindow.library = new ZenviTia();
                MainWindow.library.register(MainWindow.form, 63, true);
            }



            return form;
        }

        /// <summary>
        /// This is the action a correct PIN runs: "tools" or "exit", set by whichever control last
        /// opened the pad.
        /// </summary>
        string operacion = "tools";
        private TPVBar()
        {
            InitializeComponent();

            // Any failure while building the URI or bitmap is swallowed, so the control is still
            // created, just without the welcome image.
            try
            {
                Uri fileUri = new Uri(MainWindow.getKey("welcomeimage"));
                MyImage.Source = new BitmapImage(fileUri);
            }
            catch (Exception)
            {
            }

        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.library != null)
            {
                MainWindow.library.close();
                MainWindow.library = null;
            }

            lblRellenar.Text = "";

            object modoTpv = MainWindow.registro?.GetValue("tpv");
            string typeTpv = "";
            UserControl tpv;

            // "1" or any unknown value gives TPV, "2" gives TPVSencillo and "3" gives TPVBarcode.
            // With no value or no registry, TPVSencillo is used.
            if (modoTpv != null)
            {
                typeTpv = modoTpv.ToString() ?? "";
                switch (typeTpv)
                {
                    case "1":
                        tpv = TPV.getInstance();
                        break;
                    case "2":
                        tpv = TPVSencillo.getInstance();
                        break;
                    case "3":
                        tpv = TPVBarcode.getInstance();
                        break;
                    default:
                        tpv = TPV.getInstance();
                        break;
                }

            }
            else
            {
                tpv = TPVSencillo.getInstance();
            }

            MainWindow.form.ContentArea.Content = tpv;
            MainWindow.form.border.Background = tpv.Background;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            MainWindow.tpvOrigen = this;

            btnCobro.IsEnabled = false;
            btnSettings.IsEnabled = false;

            if (!MainWindow.form.loadingRellenado)
            {
                MainWindow.form.btn = this.btnExchange;

                // The caption is saved as the one to restore only at exchange step zero, and only
                // when it is neither the cash-exchange nor the cancel caption. This keeps a
                // temporary caption from being stored mid-flow.
                if (MainWindow.pasoExchange == 0)
                {
                    if (this.btnExchange.Content.ToString() != Properties.Resources.btnCambiarEfectivo && this.btnExchange.Content.ToString() != Properties.Resources.btnCancelar)
                    {
                        MainWindow.form.btnExchange = this.btnExchange;
                        MainWindow.form.content = this.btnExchange.Content;
                    }
                }
            }

            // The bookkeeping above always runs, even when canClick blocks the exchange action.
            if (MainWindow.form.canClick())
            {
                MainWindow.form.btnExchangeClick();
            }
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            lblRellenar.Text = Properties.Resources.lblIntroduzcaPin;

            operacion = "tools";

            if (!MainWindow.form.showPasswordpad(lblPassword))
            {
                lblRellenar.Text = "";
            }


        }

        private void lblPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The check runs on every keystroke, so the action fires as soon as the typed text
            // equals the decoded stored password.
            if (lblPassword.Text.Equals(MainWindow.form.decodePassword(MainWindow.form.password)))
            {
                switch (operacion)
                {
                    case "tools":
                        MainWindow.form.ContentArea.Content = new Tools();
                        lblRellenar.Text = "";
                        break;
                    case "exit":
                        lblRellenar.Text = Properties.Resources.txtCerrando;
                        Environment.Exit(0);
                        break;
                }
                lblPassword.Text = "";
            }
            else
            {
                // Any mismatch counts, including a partial entry, but the message appears only
                // while the label holds a prompt longer than one character.
                if (lblRellenar.Text.Length > 1)
                {
                    lblRellenar.Text = Properties.Resources.txtPINIncorrecto;
                }
            }
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            lblRellenar.Text = Properties.Resources.lblIntroduzcaPin;
            // Here the same PIN check ends the process instead of opening tools.
            operacion = "exit";

            if (!MainWindow.form.showPasswordpad(lblPassword))
            {
                lblRellenar.Text = "";
            }
        }
    }
}
