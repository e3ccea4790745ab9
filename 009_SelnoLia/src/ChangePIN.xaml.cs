/*
 * Lets the user change the stored PIN. The confirm handler checks, in order, that the current PIN
 * matches the decoded stored one, that both new entries match, and that the new PIN is four
 * characters long; the first failed check shows its resource message. On success the new PIN is
 * encoded and stored under "PIN", and the content area returns to the settings view, as cancel
 * does.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuateLio;

namespace SelnoLia
{
    /// <summary>
    /// Lógica de interacción para ChangePIN.xaml
    /// </summary>
    public partial class ChangePIN : UserControl
    {
        public ChangePIN()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.lblPinActual.Password == MainWindow.form.decodePassword(MainWindow.form.password))
            {
                if (this.lblNuevoPIN.Password == this.lblNuevoPinRepetir.Password)
                {
                    if (this.lblNuevoPIN.Password.Length == 4)
                    {
                        guardar();
                    }
                    else
                    {
                        lblRellenar.Text = SelnoLia.Properties.Resources.txtPINNot4;
                    }                    
                }
                else
                {
                    lblRellenar.Text = SelnoLia.Properties.Resources.txtPINNotMatch;
                }
            }
            else
            {
                lblRellenar.Text = SelnoLia.Properties.Resources.txtPINIncorrecto;
                // Focus goes back to the current-PIN box so it can be retyped.
                lblPinActual.Focus();
            }
        }

        private void guardar()
        {
            // The value is saved encoded, and the check above compares against it through
            // decodePassword.
            Settings.registro.SetValue("PIN", MainWindow.form.codePassword(lblNuevoPIN.Password));
            MainWindow.form.ContentArea.Content = Settings.getInstance();
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.form.ContentArea.Content = Settings.getInstance();
        }

        private void lblPinActual_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((PasswordBox)sender).Password = "";
            lblRellenar.Text = "";
            // Clicking a box clears it and the old message before the on-screen pad opens for that
            // box.
            MainWindow.form.showPasswordpad(sender);
        }
    }
}
