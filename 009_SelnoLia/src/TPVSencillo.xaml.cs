using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelnoLia
{
    /// <summary>
    /// TPV sencillo: cobro de un importe sin albarán
    /// </summary>
    public partial class TPVSencillo : UserControl
    {
        private static TPVSencillo form;

        private TPVSencillo()
        {
            InitializeComponent();
        }

        public static TPVSencillo getInstance(bool show = false)
        {
            if (form == null)
            {
                form = new TPVSencillo();
            }
            form.btnAtras.Visibility = MainWindow.form.bar ? Visibility.Visible : Visibility.Hidden;
            if (show)
            {
                MainWindow.form.border.Background = form.Background;
            }
            return form;
        }

        private void btnPagar_Click(object sender, RoutedEventArgs e)
        {
            TPV.getInstance().th = TPV.pagar(this, lblRellenar, txtImporte, "");
        }

        private void txtImporte_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            MainWindow.showKeypad(txtImporte, Properties.Resources.lblImporte);
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            TPV.abrirTools(lblRellenar, txtPassword);
        }

        private void btnAtras_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.form.ContentArea.Content = TPVBar.getInstance();
        }
    }
}
