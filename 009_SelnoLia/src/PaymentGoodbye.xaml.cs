/*
 * Shows a goodbye screen that, once its timer runs, returns to the PaymentWelcome screen after a
 * few seconds, or switches to MainWindow.tpvCargar as soon as the user clicks or releases a key.
 * getInstance creates one shared instance on first use. The background color is read in the
 * constructor, so the first getInstance(true) call both builds the control and applies that color.
 * The counter and timer are static, so the tick and every input handler share one state.
 */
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

	public partial class PaymentGoodbye : UserControl
    {
        /// <summary>
        /// The single lazily created instance that getInstance returns.
        /// </summary>
        private static PaymentGoodbye form = null;
        private static string colorBackground = "#00000000";
        private static int seconds = 0;
        public static Grid grd2;
        public static DispatcherTimer dispatcherTimer;

        public PaymentGoodbye()
        {
            InitializeComponent();
            grd2 = grd;

            // Add logo
            try
            {
                Uri fileUri = new Uri(MainWindow.getKey("welcomeimage"));
                MyImage.Source = new BitmapImage(fileUri);
            }
            catch (Exception) { }

            // Add background color
            try
            {
                // A failing lookup and an empty value both fall back to the default color, so
                // getInstance always has a string to convert.
                colorBackground = MainWindow.getKey("backgroundcolor");
            }
            catch (Exception)
            {
                colorBackground = "#00000000";
            }

            if (colorBackground == "")
            {
                colorBackground = "#00000000";
            }

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 1);
            seconds = 0;
        }

        public static PaymentGoodbye getInstance(bool show = false)
        {
            if (form == null)
            {
                form = new PaymentGoodbye();
            }

            if (show)
            {
                try
                {
                    // BrushConverter throws on a malformed color string, and the catch then leaves
                    // both backgrounds as they were.
                    MainWindow.form.border.Background = (Brush)new BrushConverter().ConvertFrom(colorBackground);
                    form.Background = (Brush)new BrushConverter().ConvertFrom(colorBackground);
                }
                catch (Exception) { }
            }

            return form;
        }

        private static void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The check runs before the increment. Ticks one to four raise the count to 4, so
                // the fifth tick switches screens, about five seconds after the timer starts.
                if (seconds >= 4)
                {
                    seconds = 0;
                    dispatcherTimer.Stop();

                    MainWindow.form.ContentArea.Content = PaymentWelcome.getInstance();
                    PaymentWelcome.grd2.Focus();
                }
                // This also runs after the reset, so the count is 1 right after a switch.
                seconds++;
            }
            catch (Exception) { }
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A mouse release ends the countdown early. Restoring the white border undoes the
            // color that getInstance(true) painted.
            dispatcherTimer.Stop();
            seconds = 0;
            MainWindow.form.border.Background = MainWindow.form.brushWhite;
            MainWindow.form.ContentArea.Content = MainWindow.tpvCargar;
        }

        private void Grid_KeyUp(object sender, KeyEventArgs e)
        {
            // A key release on the grid exits the same way as a mouse release.
            dispatcherTimer.Stop();
            seconds = 0;
            MainWindow.form.border.Background = MainWindow.form.brushWhite;
            MainWindow.form.ContentArea.Content = MainWindow.tpvCargar;
        }
        private void UserControl_KeyUp(object sender, KeyEventArgs e)
        {
            dispatcherTimer.Stop();
            seconds = 0;
            MainWindow.form.border.Background = MainWindow.form.brushWhite;
            MainWindow.form.ContentArea.Content = MainWindow.tpvCargar;
        }
        private void grd_KeyDown(object sender, KeyEventArgs e)
        {

        }
    }
}
