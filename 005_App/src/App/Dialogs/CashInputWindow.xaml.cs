/*
 * Shows a live cash-entry screen. The constructor labels the action button according to
 * library.Connection.exchange, resets the shared operation and starts a foreground thread that
 * refreshes the message and amount every 50 ms. It reads mock values when mock_form is set and
 * live connection values otherwise, marshalling each update onto the UI thread. The loop ends only
 * when closeApp becomes true, and since the thread is not a background thread the process cannot
 * exit before then.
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

namespace App.Dialogs
{
    internal partial class CashInputWindow : UserControl
    {
        private System.Threading.Thread thread;
        internal bool isInitialized;
        internal bool autoStart = true;

        public CashInputWindow()
        {
            InitializeComponent();

            try
            {
                // Any failure reading the connection leaves the button with its markup content.
                if (library.Connection.exchange)
                {
                    actionButton.Content = MimeVio.Properties.Resources.btnSolicitarCambio;
                }
                else
                {
                    actionButton.Content = MimeVio.Properties.Resources.btnFinalizarRellenado;
                }
            }
            catch (Exception ex) { }
            operation.reset();

            Thread.Sleep(100);
            this.thread = new Thread(new ThreadStart(this.UpdateLoop));
            this.thread.Name = "";
#pragma warning disable 612
            this.thread.IsBackground = false;
#pragma warning restore 612
            this.thread.Start();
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

                Thread.Sleep(50);
            }
        }

        private void ShowMockValues()
        {
            // Invoke blocks the polling thread until the UI thread runs the delegate at idle
            // priority, so at most one update per label is pending at a time.
            messageText.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() => {

                messageText.Text = operation.message;
            }));

            amountLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() => {

                // Amounts are in hundredths; cash 1000 plus card 250 shows 12.50.
                amountLabel.Content = string.Format("{0:0.00}", ((double)(operation.amount_cash + operation.amount_emv)) / 100.0);
            }));
        }

        private void ShowLiveValues()
        {
            try
            {
                if (library != null)
                {
                    // The message changes only while connected, but the amount below is refreshed
                    // whenever library exists.
                    if (library.Connection != null && library.Connection.isConnected)
                    {
                        messageText.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() => {
                            if (operation.amount_cash == 0)
                            {
                                messageText.Text = MimeVio.Properties.Resources.txtIntroduzcaEfectivo;
                            }
                            else
                            {
                                // Uses the float's default text rather than the label's fixed
                                // format, so 350 shows as 3.5 here and as 3.50 in the amount
                                // label.
                                messageText.Text = MimeVio.Properties.Resources.txtIntroducidos + (((float)operation.amount_cash) / 100f) + "₭";
                            }
                        }));
                    }
                    amountLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() => {
                        amountLabel.Content = string.Format("{0:0.00}", ((float)operation.amount_cash) / 100f);
                    }));
                }
            }
            catch (System.Exception e)
            {
            }
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            // Hidden before raising the event so the button cannot be pressed again for the same
            // request.
            actionButton.Visibility = Visibility.Hidden;
            RaiseButtonPressed(5);
        }
    }
}
