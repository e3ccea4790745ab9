using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SelnoLia
{
    /// <summary>
    /// Lógica de interacción para Settings.xaml
    /// </summary>
    public partial class Settings : UserControl
    {
        internal static Settings form;
        //Clave del registro del cliente, abierta para escritura
        internal static RegistryKey registro;
        internal bool printTicket;

        private Settings()
        {
            InitializeComponent();
        }

        public static Settings getInstance(bool show = false)
        {
            if (form == null)
            {
                form = new Settings();
            }
            return form;
        }

        //Cargar el PIN y las opciones del registro; falso si no se puede abrir para escritura
        internal bool loadSettings()
        {
            try
            {
                RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                registro = baseKey.CreateSubKey("SOFTWARE\\Cytevia\\CyteviaPayCS\\Client");
                MainWindow.form.password = (registro.GetValue("PIN") ?? MainWindow.form.password).ToString();
                printTicket = Convert.ToString(registro.GetValue("printTicket")) == "1";
                chkPrintTicket.IsChecked = printTicket;
                chkShowKeypad.IsChecked = showKeypad();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static bool showKeypad()
        {
            return registro != null && Convert.ToString(registro.GetValue("showKeypad")) == "1";
        }

        private void btnPIN_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.form.ContentArea.Content = new ChangePIN();
        }

        private void btnGuardar_Click(object sender, RoutedEventArgs e)
        {
            printTicket = chkPrintTicket.IsChecked == true;
            registro.SetValue("printTicket", printTicket ? "1" : "0");
            registro.SetValue("showKeypad", chkShowKeypad.IsChecked == true ? "1" : "0");
            MainWindow.form.ContentArea.Content = Tools.getInstance();
        }

        private void btnAtras_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.form.ContentArea.Content = Tools.getInstance();
        }
    }
}
