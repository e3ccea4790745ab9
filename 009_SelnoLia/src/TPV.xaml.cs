using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MimeVio;

namespace SelnoLia
{
    /// <summary>
    /// TPV: cobro de un importe con su albarán
    /// </summary>
    public partial class TPV : UserControl
    {
        private static TPV form;
        //Hilo del pago en curso
        public Thread th;

        private TPV()
        {
            InitializeComponent();
        }

        public static TPV getInstance(bool show = false)
        {
            if (form == null)
            {
                form = new TPV();
            }
            form.btnAtras.Visibility = MainWindow.form.bar ? Visibility.Visible : Visibility.Hidden;
            if (show)
            {
                MainWindow.form.border.Background = form.Background;
            }
            return form;
        }

        //Cobrar el importe en céntimos; el resultado llega a los callbacks de MainWindow
        internal static Thread pagar(UserControl tpv, TextBlock lblRellenar, TextBox txtImporte, string albaran)
        {
            double importe = 0;
            try
            {
                importe = double.Parse(txtImporte.Text.Replace(".", ","));
            }
            catch (Exception) { }
            if ((int)Math.Round(importe * 100) <= 0)
            {
                lblRellenar.Text = Properties.Resources.txtNumeroNoValido;
                return null;
            }
            if (MainWindow.library == null)
            {
                MainWindow.library = new ZenviTia();
                MainWindow.library.register(MainWindow.form, 63, true, "", -1);
            }
            MainWindow.form.usercontrol = tpv;
            MainWindow.form.lblRellenar = lblRellenar;
            MainWindow.form.oper = Properties.Resources.txtPagoCorrecto;
            MainWindow.form.operError = Properties.Resources.txtErrorPago;
            lblRellenar.Text = Properties.Resources.txtOperacionIniciada;
            MainWindow.library.pay(albaran, 978, (int)Math.Round(importe * 100), "");
            txtImporte.Text = "";
            return MainWindow.library.threadPay;
        }

        //Pedir el PIN para abrir la herramienta de servicio técnico
        internal static void abrirTools(TextBlock lblRellenar, TextBox txtPassword)
        {
            lblRellenar.Text = Properties.Resources.lblIntroduzcaPin;
            if (MainWindow.form.showPasswordpad(txtPassword) && txtPassword.Text == MainWindow.form.decodePassword(MainWindow.form.password))
            {
                MainWindow.form.backToTPV = true;
                lblRellenar.Text = "";
                Tools tools = Tools.getInstance();
                MainWindow.form.usercontrol = tools;
                MainWindow.form.lblRellenar = tools.lblRellenar;
                MainWindow.form.ContentArea.Content = tools;
            }
            else
            {
                lblRellenar.Text = Properties.Resources.txtPINIncorrecto;
            }
            txtPassword.Text = "";
        }

        private void btnPagar_Click(object sender, RoutedEventArgs e)
        {
            th = pagar(this, lblRellenar, txtImporte, txtAlbaran.Text);
            txtAlbaran.Text = "";
        }

        private void txtImporte_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            MainWindow.showKeypad(txtImporte, Properties.Resources.lblImporte);
        }

        private void txtAlbaran_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            MainWindow.showKeypad(txtAlbaran, Properties.Resources.lblAlbaran);
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            abrirTools(lblRellenar, txtPassword);
        }

        private void btnAtras_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.form.ContentArea.Content = TPVBar.getInstance();
        }
    }
}
