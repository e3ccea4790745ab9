/*
 * Lets the user choose how many of each bill and coin to hand out, either as change for the
 * collected amount or as a selective withdrawal. getInstance builds the control, publishes it on
 * MainWindow and sets its labels. The constructor loads the available counts from
 * MainWindow.inventario into the denominaciones map and into each CustomTextBox. Plus and minus
 * buttons and the keypad change each box's count, and after every change recalcularBotones
 * recomputes the selected total in cents and re-derives which buttons are enabled. Confirm passes
 * the chosen Denomination list to the cash library's exchange or pickup call; Cancel either
 * returns the collected amount or goes back to the previous screen.
 */
using Microsoft.Surface.Presentation.Controls;
using MimeVio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelnoLia
{
    /// <summary>
    /// Interaction logic for Exchange.xaml
    /// </summary>
    public partial class Exchange : UserControl
    {

        /// <summary>
        /// Cash library shared by every instance; the constructor sets it from MainWindow.library,
        /// and btnConfirmar_Click uses it.
        /// </summary>
        static ZenviTia cashLib;
        /// <summary>
        /// The most recently created instance, assigned by getInstance.
        /// </summary>
        internal static Exchange form;
        internal string message = "";
        /// <summary>
        /// Sum in cents of denomination times selected count over all text boxes; recalcularBotones
        /// recomputes it and btnConfirmar_Click clears it.
        /// </summary>
        internal int cantidadActual;
        /// <summary>
        /// Target in cents. The constructor overwrites the 10000 initializer with
        /// MainWindow.amountCollected; if that is 0, cargarInventario replaces it with the
        /// inventory total.
        /// </summary>
        internal int cantidadTotal = 10000;
        public static double result;

        Denomination[] invent;
        /// <summary>
        /// Keys are denomination values in cents as strings, matching the text box Tags; values are
        /// the counts available for each denomination.
        /// </summary>
        private Dictionary<string, int> denominaciones = new Dictionary<string, int>();
        /// <summary>
        /// True when Confirm calls cashLib.exchange, false when it calls pickup. It also decides
        /// which coin counts are loaded, whether Confirm needs an exact total, and whether Select
        /// all and keypad entry work.
        /// </summary>
        internal bool exchange;
        /// <summary>
        /// Set by disableButtons; while true, textBoxClicked ignores taps.
        /// </summary>
        bool buttonsDisabled = false;

        public Exchange(bool exchange)
        {
			// Must come before cargarInventario, which falls back to the inventory total only when
			// this is 0.
			cantidadTotal  = MainWindow.amountCollected;
            InitializeComponent();
			cashLib = MainWindow.library;

            this.exchange = exchange;

            // Every denomination starts at 0, so each text box Tag has a key even when the
            // inventory does not list it.
            denominaciones.Add("1", 0);
            denominaciones.Add("2", 0);
            denominaciones.Add("5", 0);
            denominaciones.Add("10", 0);
            denominaciones.Add("20", 0);
            denominaciones.Add("50", 0);
            denominaciones.Add("100", 0);
            denominaciones.Add("200", 0);
            denominaciones.Add("500", 0);
            denominaciones.Add("1000", 0);
            denominaciones.Add("2000", 0);
            denominaciones.Add("5000", 0);
            denominaciones.Add("10000", 0);
            denominaciones.Add("20000", 0);
            denominaciones.Add("50000", 0);

            // The inventory must load first, because recalcularBotones reads the valorTotal and
            // intTag values set there.
            cargarInventario();
            recalcularBotones();
        }

        public static Exchange getInstance(bool exchange)
        {
            form = new Exchange(exchange);
            form.exchange = exchange;
            // Publishes the new instance through MainWindow.exchangeForm as well as the static
            // form field.
            MainWindow.exchangeForm = form;
            if (exchange)
            {
                form.lblTitulo.Content = SelnoLia.Properties.Resources.lblCambioDeEfectivo;
                // Amounts are held in cents, so 1250 is shown as 12.5 €.
                form.lblIntroducido.Content = SelnoLia.Properties.Resources.txtIntroducido + (form.cantidadTotal / 100d) + " €";
            }
            else
            {
                form.lblTitulo.Content = SelnoLia.Properties.Resources.btnRetiradaSelectiva;
                form.lblIntroducido.Content = SelnoLia.Properties.Resources.txtDisponible + (form.cantidadTotal / 100d) + " €";
            }
            return form;
        }



        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.form.result = 0;
            if (exchange)
            {
                // In exchange mode with nothing collected, the click only clears the result.
                if (cantidadTotal > 0)
                {
                    // Hands the whole collected amount to pickup, using
                    // MainWindow.form.denominaciones rather than this control's map.
                    MainWindow.library.pickup(cantidadTotal, MainWindow.form.denominaciones);
                    MainWindow.sacando = true;
                    lblRellenar.Content = SelnoLia.Properties.Resources.txtIntroducido + (cantidadTotal / 100d).ToString("0.00") + "€";
                    btnConfirmar.Visibility = btnReset.Visibility = btnCancelar.Visibility = btnSeleccionarTodo.Visibility = Visibility.Hidden;
                    MainWindow.form.oper = SelnoLia.Properties.Resources.txtProcesoCancelado;

                    message = SelnoLia.Properties.Resources.txtDevolviendoImporte;
                    lblIntroducido.Content = message;
                    // Disables the denomination buttons and blocks keypad entry while the amount
                    // is returned.
                    disableButtons(false);
                    MainWindow.form.operError = SelnoLia.Properties.Resources.txtImposibleDevolver;
                }
            }
            else
            {
                // Withdrawal mode resets the exchange step, resets the originating Tools screen
                // when that is the source, and puts MainWindow.tpvOrigen back on screen.
                MainWindow.pasoExchange = 0;
                if (MainWindow.tpvOrigen.GetType() == typeof(Tools))
                {
                    ((Tools)MainWindow.tpvOrigen).reset();
                }
                MainWindow.form.oper = SelnoLia.Properties.Resources.txtProcesoCancelado;
                MainWindow.form.ContentArea.Content = MainWindow.tpvOrigen;
            }

        }

        private void btnIncrementar_Click(object sender, RoutedEventArgs e)
        {
            increment((Button)sender);
        }
        private void increment(Button b)
        {
            IEnumerable<CustomTextBox> collection = gridButtons.Children.OfType<CustomTextBox>();
            foreach (CustomTextBox tb in collection)
            {
                // No upper bound is checked here; recalcularBotones disables the plus button once
                // the limit is reached.
                if (tb.Tag.Equals(b.Tag))
                {
                    tb.valorActual++;
                }
            }
            recalcularBotones();
        }

        private void decrement(Button b)
        {
            IEnumerable<CustomTextBox> collection = gridButtons.Children.OfType<CustomTextBox>();
            foreach (CustomTextBox tb in collection)
            {
                // Minus buttons are tagged "-" plus the denomination, so "-500" matches "500". The
                // != 0 check keeps the count from going negative.
                if (tb.Tag.Equals(b.Tag.ToString().Replace("-", "")) && tb.valorActual != 0)
                {
                    tb.valorActual--;
                }
            }
            recalcularBotones();
        }
        private void btnDecrementar_Click(object sender, RoutedEventArgs e)
        {
            decrement((Button)sender);
        }

        /// <summary>
        /// Works in two passes: the first sums cantidadActual, the second uses that sum to set each
        /// box's buttons and text.
        /// </summary>
        private void recalcularBotones()
        {
            cantidadActual = 0;
            IEnumerable<CustomTextBox> collection = gridButtons.Children.OfType<CustomTextBox>();
            foreach (CustomTextBox tb in collection)
            {
                // For example, Tag "200" with 3 selected adds 600 cents.
                cantidadActual += (Int32.Parse(tb.Tag.ToString()) * tb.valorActual);
            }
            foreach (CustomTextBox tb in collection)
            {
                IEnumerable<SurfaceButton> buttonCollection = gridButtons.Children.OfType<SurfaceButton>();
                foreach (Button sb in buttonCollection)
                {
                    if (sb.Tag.Equals(tb.Tag.ToString()))
                    {
                        // The plus button stays enabled only while one more unit still fits the
                        // target and stock remains. With a total of 1000 and 800 selected, Tag 500
                        // gives -300 and is disabled; Tag 200 gives 0 and stays enabled if
                        // valorActual < valorTotal.
                        sb.IsEnabled = cantidadTotal - cantidadActual - tb.intTag >= 0 ? tb.valorActual < tb.valorTotal : false;
                    }
                    if (sb.Tag.Equals("-" + tb.Tag.ToString()))
                    {
                        sb.IsEnabled = tb.valorActual == 0 ? false : true;
                    }
                }
                // When MainWindow.form.bar is set in exchange mode, only the count is shown.
                // Otherwise the box shows "selected / available", the format btnConfirmar_Click
                // splits.
                if(MainWindow.form.bar && exchange) {
                    tb.Text = tb.valorActual.ToString();
                }  else {
                    tb.Text = tb.valorActual + " / " + tb.valorTotal;
                }
            }
            lblRellenar.Content = SelnoLia.Properties.Resources.txtSeleccionado + (cantidadActual / 100d) + " €";

            // Exchange mode needs the selection to equal the target exactly; withdrawal accepts a
            // partial amount.
            if (cantidadActual != cantidadTotal)
            {
                if (exchange)
                {
                    btnConfirmar.IsEnabled = false;
                }
                else
                {
                    btnConfirmar.IsEnabled = true;
                }
            }
            else
            {
                btnConfirmar.IsEnabled = true;
            }

            btnSeleccionarTodo.IsEnabled = cantidadTotal != cantidadActual && !exchange;

            // A zero selection overrides the choices above and disables both Confirm and Reset.
            if (cantidadActual == 0)
            {
                btnReset.IsEnabled = false;
                btnConfirmar.IsEnabled = false;
            }
            else
            {
                btnReset.IsEnabled = true;
            }
        }
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            cantidadActual = 0;
            IEnumerable<CustomTextBox> collection = gridButtons.Children.OfType<CustomTextBox>();
            foreach (CustomTextBox tb in collection)
            {
                tb.valorActual = 0;
            }
            recalcularBotones();
        }

        /// <summary>
        /// Bills with zero usable keep the 0 set in the constructor. Coins take usable in exchange
        /// mode but quantity in withdrawal mode. For example, a 500 bill with usable 3 sets "500"
        /// to 3 and adds 1500 to total.
        /// </summary>
        private void cargarInventario()
        {
            invent = MainWindow.inventario;
            int total = 0;
            // A null inventory leaves every count at 0 and cantidadTotal unchanged.
            if (null != invent)
            {
                foreach (Denomination denom in invent)
                {
                    switch (denom.cash_input)
                    {
                        case DenominationRoleConstants.BILL://Billetes
                            if (denom.usable > 0)
                            {
                                denominaciones[denom.val.ToString()] = denom.usable;
                                total = total + (denom.val*denom.usable);
                            }
                            break;
                        case DenominationRoleConstants.COIN://Monedas
                            denominaciones[denom.val.ToString()] = exchange ? denom.usable : denom.quantity;
                            total = total + (denom.val * (exchange ? denom.usable : denom.quantity));
                            break;
                        default:
                            break;
                    }

                }
                // When nothing was collected, the target becomes the sum of the loaded stock, so a
                // withdrawal can take up to everything available.
                if (cantidadTotal == 0) {
                    cantidadTotal = total;
                }
            }
            IEnumerable<CustomTextBox> collection = gridButtons.Children.OfType<CustomTextBox>();
            foreach (CustomTextBox tb in collection)
            {
                // Each text box Tag must be one of the fifteen keys added in the constructor,
                // otherwise the dictionary lookup throws.
                tb.valorTotal = denominaciones[tb.Tag.ToString()];
                tb.intTag = Int32.Parse(tb.Tag.ToString());
            }
        }



        private void btnConfirmar_Click(object sender, RoutedEventArgs e)
        {
			IEnumerable<CustomTextBox> collection = gridButtons.Children.OfType<CustomTextBox>();
            // Slots past counter stay null.
            Denomination[] newInv = new Denomination[20];
            int counter = 0;
            int cantidad = 0;
            MainWindow.form.result = 0;
            foreach (CustomTextBox tbox in collection)
            {
                // Skips boxes showing "0 / 0" and takes the first space-separated token as the
                // count, so "2 / 5" gives 2. In the count-only format an empty box shows "0" and
                // is added with count 0.
                if (tbox.Text != "0 / 0")
                {
                    string[] cant = tbox.Text.Split(' ');
                    newInv[counter] = new Denomination(Convert.ToInt32(tbox.Tag.ToString()), Convert.ToInt32(cant[0]));
                    // cantidad is sent to pickup. Exchange mode sends cantidadTotal instead, which
                    // the exact-match rule on Confirm makes equal to the selection.
                    cantidad = cantidad + (Convert.ToInt32(tbox.Tag.ToString()) * Convert.ToInt32(cant[0]));
                    counter++;
                }
            }

            if (exchange)
            {
                cashLib.exchange(cantidadTotal, newInv);
            }
            else
            {
                cashLib.pickup(cantidad, newInv);
            }
            MainWindow.sacando = true;
            btnConfirmar.Visibility = btnReset.Visibility = btnCancelar.Visibility = btnSeleccionarTodo.Visibility = Visibility.Hidden;
            if (exchange)
            {
                // Reads cantidadActual before it is cleared below.
                MainWindow.form.oper = SelnoLia.Properties.Resources.txtCambioCorrecto + " (" + (cantidadActual / 100d).ToString("0.00") + "€)";

                message = SelnoLia.Properties.Resources.txtSacandoCambio;
                lblIntroducido.Content = message;
            }
            else
            {
                MainWindow.form.oper = SelnoLia.Properties.Resources.txtCantidadRetiradaCorrectamente + " (" + (cantidadActual / 100d).ToString("0.00") + "€)";

                message = SelnoLia.Properties.Resources.txtRetirandoEfectivo;
                lblIntroducido.Content = message;
            }
            cantidadActual = 0;
            disableButtons(false);
            MainWindow.form.operError = SelnoLia.Properties.Resources.txtImposibleRetirar;
        }

        /// <summary>
        /// Sets every SurfaceButton in gridButtons to enable and stores the opposite in
        /// buttonsDisabled. Calling it with the default false disables them all and blocks keypad
        /// entry.
        /// </summary>
        internal void disableButtons( bool enable = false)
        {
            buttonsDisabled = !enable;
            IEnumerable<SurfaceButton> buttonCollection = gridButtons.Children.OfType<SurfaceButton>();
            foreach (Button sb in buttonCollection)
            {
                sb.IsEnabled = enable;
            }
        }

        /// <summary>
        /// Withdrawal mode only. Sets every box to its full available count; recalcularBotones then
        /// recomputes cantidadActual from those counts.
        /// </summary>
        private void btnSeleccionarTodo_Click(object sender, RoutedEventArgs e)
        {
            if (!exchange)
            {
                cantidadActual = 0;
                IEnumerable<CustomTextBox> collection = gridButtons.Children.OfType<CustomTextBox>();
                cantidadActual = 0;
                foreach (CustomTextBox tb in collection)
                {
                    cantidadActual += tb.intTag * tb.valorTotal;
                    tb.valorActual = tb.valorTotal;
                }
                recalcularBotones();
            }
        }

        private void textBoxClicked(object sender, MouseButtonEventArgs e)
        {
            CustomTextBox textbox = (CustomTextBox)sender;
            TextBox tbox = new TextBox();
            int num = 0;
            // Keypad editing requires active buttons, stock for this denomination, and withdrawal
            // mode.
            if (!buttonsDisabled && textbox.valorTotal > 0 && !exchange)
            {
                try
                {
                    // Edits a scratch TextBox seeded with the current count. The keypad caption is
                    // the denomination in euros, so intTag 50 shows "0.5".
                    tbox.Text = textbox.valorActual.ToString();
                    MainWindow.showKeypad(tbox, (textbox.intTag / 100f).ToString());
                    // Input that cannot be parsed leaves num at 0, so the count becomes 0.
                    Int32.TryParse(tbox.Text, out num);
                    // Clamps to the available count, so typing 9 with 5 available selects 5.
                    if (textbox.valorTotal < num)
                    {
                        textbox.valorActual = textbox.valorTotal;
                    }
                    else
                    {
                        textbox.valorActual = num;
                    }
                    recalcularBotones();
                }
                catch (Exception)
                {
                    // Any exception from the keypad or the recalculation is discarded without a
                    // message.
                    ;
                }
            }
        }
    }

}
