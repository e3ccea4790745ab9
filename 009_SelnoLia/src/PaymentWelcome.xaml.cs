namespace SelnoLia
{
    using QuateLio;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
	using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using System.Windows.Controls.Primitives;
    using Microsoft.Surface.Presentation.Controls;

    public partial class PaymentWelcome : UserControl
    {
        private static PaymentWelcome form = null;

        public static Grid grd2;

        private string colorBackground = "#000";

        private PaymentWelcome()
        {
            InitializeComponent();

            grd2 = grd;

            try
            {
                colorBackground = MainWindow.getKey("backgroundcolor");
            }
            catch (Exception)
            {
                colorBackground = "#000";
            }

            // Add image logo
            try
            {
                Uri fileUri = new Uri(MainWindow.getKey("welcomeimage"));
                MyImage.Source = new BitmapImage(fileUri);
            }
            catch (Exception) { }

            //Add background color
            try
            {
                this.Background = (Brush)new BrushConverter().ConvertFrom(colorBackground);
            }
            catch (Exception) { }
        }

        public static PaymentWelcome getInstance(bool show = false)
        {
            if (form == null)
            {
                form = new PaymentWelcome();
            }

            if (show)
            {
                MainWindow.form.border.Background = form.Background;
            }

            return form;
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            MainWindow.form.ContentArea.Content = MainWindow.tpvCargar;

            if (MainWindow.tpvCargar.GetType() == typeof(TPVBarcode))
            {
                MainWindow.form.ContentArea.Content = TPVBarcode.getInstance(true);
                return;
            }

            MainWindow.form.ContentArea.Content = MainWindow.tpvCargar;
            MainWindow.form.border.Background = MainWindow.tpvCargar.Background;
        }
        private void Grid_KeyUp(object sender, KeyEventArgs e)
        {
            MainWindow.form.ContentArea.Content = MainWindow.tpvCargar;
            MainWindow.form.border.Background = MainWindow.tpvCargar.Background;
            
            if (MainWindow.tpvCargar.GetType() == typeof(TPVBarcode))
            {
                MainWindow.form.ContentArea.Content = TPVBarcode.getInstance(true);
                return;
            }


            MainWindow.form.ContentArea.Content = MainWindow.tpvCargar;
            MainWindow.form.border.Background = MainWindow.tpvCargar.Background;
        }
        private void UserControl_KeyUp(object sender, KeyEventArgs e)
        {
            if (MainWindow.tpvCargar.GetType() == typeof(TPVBarcode))
            {
                MainWindow.form.ContentArea.Content = TPVBarcode.getInstance(true);
                return;
            }

            MainWindow.form.ContentArea.Content = MainWindow.tpvCargar;
            MainWindow.form.border.Background = MainWindow.tpvCargar.Background;
        }
        private void grd_KeyDown(object sender, KeyEventArgs e)
        {

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            grd2.Focus();
        }
    }
}
