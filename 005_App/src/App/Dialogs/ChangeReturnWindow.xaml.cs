/*
 * Shows the change-return screen. The constructor resets the shared operation and starts a
 * foreground polling thread that runs until closeApp is set, refreshing the message, payment type,
 * total, paid and remaining amounts on the UI thread every 50 ms. Mock mode takes every value
 * straight from the operation. Live mode needs a library and shows connection-dependent text only
 * while connected. Because the loop rewrites totalLabel on every pass, a value passed to setTotal
 * lasts only until the next refresh. Cancelling goes through the library first and then records
 * the request in cancelled.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

using System.Printing;
using Microsoft.Win32;

using MimeVio;

using static App.Dialogs.PaymentBridge;
using Action = System.Action;
using System.Windows.Controls;
using System.Windows;
using System.Media;

namespace App.Dialogs
{
    internal partial class ChangeReturnWindow : UserControl
    {
        private System.Threading.Thread thread;

        /// <summary>
        /// Set only after library.cancel returns, so it stays false if that call throws.
        /// </summary>
        internal bool cancelled;
        /// <summary>
        /// Makes the payment type label load once per window rather than on every poll.
        /// </summary>
        internal bool firstRun = true;

        public ChangeReturnWindow()
        {
            InitializeComponent();

            operation.reset();

            Thread.Sleep(100);
            this.thread = new Thread(new ThreadStart(UpdateLoop));
            this.thread.Name = "";
#pragma warning disable 612
            this.thread.IsBackground = false;
#pragma warning restore 612
            this.thread.Start();
        }

        /// <summary>
        /// Takes the total in whole currency units, unlike the hundredths used for paid amounts, so
        /// 12.5f shows as 12.50.
        /// </summary>
        public void setTotal(float amount)
        {
            totalLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() =>
            {
                totalLabel.Content = string.Format("{0:0.00}", amount);
            }));
        }

        private void UpdateLoop()
        {
            while (!closeApp)
            {
                try
                {
                    if (mock_form)
                    {
                        this.ShowMockValues();
                    }
                    else
                    {
                        this.ShowLiveValues();
                    }
                }
                catch (Exception e)
                {

                }
                // The pause also follows failed passes, so a persistent error retries every 50 ms
                // instead of spinning.
                Thread.Sleep(50);
            }
        }

        private void ShowMockValues()
        {
            messageText.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() =>
            {
                    messageText.Text = operation.message;
            }));

            remainingLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() =>
            {
                    remainingLabel.Content = string.Format("{0:0.00}", operation.getRemaining());
            }));

            cashLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() =>
            {
                    // Cash and card amounts are summed in hundredths; 500 plus 1500 shows 20.00.
                    cashLabel.Content = string.Format("{0:0.00}", ((double)(operation.amount_cash + operation.amount_emv))/100.0);
            }));

            totalLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() =>
            {
                    totalLabel.Content = string.Format("{0:0.00}", operation.amountDouble());
            }));
        }

        private void ShowLiveValues()
        {
            try
            {
                if (library != null)
                {
                    if (library.Connection != null)
                    {
                        if (library.Connection.isConnected)
                        {
                            this.messageText.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() => {

                               // An empty operation message falls back to the default
                               // returning-amount text.
                               if (operation.message == "")
                               {
                                    this.messageText.Text = MimeVio.Properties.Resources.txtDevolviendoImporte;
                               }
                               else
                               {
                                    this.messageText.Text = operation.message;
                               }
                            }));
                        }

                        if (this.firstRun)
                        {
                            // Cleared before the UI call so a failed read of the payment type is
                            // not retried on later passes.
                            this.firstRun = false;
                            this.paymentTypeLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() => {
                                this.paymentTypeLabel.Content = operation.getTipoPago();
                            }));
                        }
                    }

                    // These labels refresh whenever library exists, even without a connection.
                    this.totalLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() => {

                        this.totalLabel.Content = string.Format("{0:0.00}", operation.amountDouble());
                    }));

                    this.cashLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() => {

                        this.cashLabel.Content = string.Format("{0:0.00}", ((double)(operation.amount_cash + operation.amount_emv))/100.0);
                    }));

                    this.remainingLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() => {

                        this.remainingLabel.Content = string.Format("{0:0.00}", operation.getRemaining());
                    }));
                }
            }
            catch (System.Exception e)
            {

            }
        }

        internal void CancelOperation()
        {
            // CancelOperation is internal, so the button and other code in the assembly share this
            // same path.
            library.cancel(true);
            cancelled = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelOperation();
        }
    }
}
