using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace App.Dialogs
{
    /// <summary>
    /// Interaction logic for PaymentDialog.xaml
    /// </summary>
    internal partial class PaymentDialog : Window
    {
        public OperationMenu contentController = new OperationMenu();
        public static PaymentDialog form;
        public bool cancel = false;
        private DispatcherTimer timer;

        internal PaymentDialog()
        {
            this.InitializeComponent();
            contentController = new OperationMenu();
            form = this;
            this.timer = new DispatcherTimer();
            this.timer.Tick += new EventHandler(generalTimer_Tick);
            this.timer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            this.timer.Start();
            form.Activate();
        }
        void generalTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (cancel)
                {
                    cancel = false;
                    Close();
                };
            }
            catch (Exception)
            {
            }
        }
        internal void ShowPrompt(string pageName = "payment", bool showDialog = true)
        {
            contentController.Navigate(pageName);
            Topmost = false;
            Topmost = true;

            try
            {
                if (showDialog)
                {
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(() => this.Visibility = Visibility.Visible));
                    this.Activate();
                    ShowDialog();
                }
                else
                {
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(() => this.Visibility = Visibility.Hidden));
                    Show();
                    System.Windows.Threading.Dispatcher.Run();
                }
            }
            catch (Exception)
            {
            }
        }
        
        internal void ShowOverlay(string pageName = "payment")
        {
            contentController.Navigate(pageName);
            Topmost = false;
            Topmost = true;
            try
            {
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(() => this.Visibility = Visibility.Hidden));
                this.Activate();
                ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        internal void close()
        {
            System.Threading.Thread.Sleep(1000);
            PaymentBridge.form.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(() => PaymentBridge.form.Visibility = Visibility.Hidden));
        }

        internal void SetContent(System.Windows.Controls.UserControl control)
        {
            this.ContentHost.Content = control;
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.timer.Stop();

        }
        public double HalfWidth => PaymentBridge.form.ActualWidth / 2;
        public double HalfHeight => PaymentBridge.form.ActualHeight / 2;
        public double getHeight(double percent)
        {
            return this.ActualHeight * (percent / 100);
        }
        public double getWidth(double percent)
        {
            return this.ActualWidth * (percent / 100);
        }
    }
}
