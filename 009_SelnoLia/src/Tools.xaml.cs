/*
 * This screen lets an operator run the cash machine's maintenance tasks through the shared
 * MainWindow.library object: refill, dump, cassette release, cover opening, cash withdrawal or
 * refund, ticket and total printing, counter and hardware resets, and inventory. Most handlers
 * follow the same pattern. They set MainWindow.form.oper and operError to the success and failure
 * texts, raise a flag such as esperando, vaciando or sacando, write a progress text into
 * lblRellenar, and then make one library call. The static form field holds the single instance.
 * getInstance creates the library and the control on first use, and close clears both. The
 * constructor passes its own controls to MainWindow.form so the main window can reach them.
 */
using Microsoft.Surface.Presentation.Controls;
using MimeVio;
using SelnoLia.Properties;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Windows.Markup;
using System.Media;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Primitives;

namespace SelnoLia {
	public partial class Tools: UserControl {
		private DateTimePicker datetimepicker;
		/// <summary>
		/// Opened in the registry view that matches the OS bitness, then narrowed to the client
		/// subkey in read-only mode; getKey reads every value it returns from here.
		/// </summary>
		private RegistryKey registro;
		private ServiceSettings servicesettings;
		/// <summary>
		/// A static alias of lblRellenar, so that static code can reach the status label without
		/// holding an instance.
		/// </summary>
		internal static TextBlock txt;
		/// <summary>
		/// Option passed to dumpNotes; set from the Tag of the chosen dump radio button and 1 by
		/// default.
		/// </summary>
		int paramDump = 1;
		/// <summary>
		/// 100 prints with an empty transaction id and date, 200 prints the transaction typed into
		/// txtIdTrans and txtDatetrans; any other value sends no request.
		/// </summary>
		int paramPrintTicket = 100;
		/// <summary>
		/// 1 means dispense cash; any other value makes btnRetirarEfectivo issue a refund instead.
		/// reset puts it back to 1.
		/// </summary>
		int tipoDispense = 1;
		/// <summary>
		/// A touch runs changeTab in TouchDown and clears this flag, so the mouse-down that WPF
		/// promotes from the same touch skips a second PIN prompt and only re-arms the flag.
		/// </summary>
		bool ButtonPreview = true;
		public Tools() {
			// Runs before InitializeComponent, so the culture is already set while the XAML builds
			// the controls.
			MainWindow.SetDefaultCulture(MainWindow.culture);
			InitializeComponent();
			
			// These assignments need InitializeComponent to have run first, because the named
			// control fields are null until then.
			MainWindow.form.btnRellenar = btnRellenar;
			
			MainWindow.form.gridButtons = gridButtons;
			MainWindow.form.btnExchange = btnExchange;
			MainWindow.form.lblRellenar = lblRellenar;
			txt = lblRellenar;
			MainWindow.form.usercontrol = this;
			// Choosing the view explicitly lets a 32-bit process still read the 64-bit hive on a
			// 64-bit OS.
			if (Environment.Is64BitOperatingSystem)
				registro = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			else
				registro = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
			
			// If the subkey is missing, OpenSubKey yields null; getKey then returns "" through its
			// catch.
			if (registro != null) {
				registro = registro.OpenSubKey(@"SOFTWARE\Cytevia\CyteviaPayCS\Client", false);
			}
			servicesettings = ServiceSettings.getInstance();
			datetimepicker = new DateTimePicker();
			datetimepicker.Visibility = Visibility.Visible;
			datetimepicker.Margin = lblRellenar.Margin;
			txtDatetotal.CultureInfo = new System.Globalization.CultureInfo(MainWindow.culture);
			txtDatetrans.CultureInfo = new System.Globalization.CultureInfo(MainWindow.culture);
			txtDatetransRefund.CultureInfo = new System.Globalization.CultureInfo(MainWindow.culture);
			
			
			lblRellenar.Text = "";
			// Setting the static here makes handlers that read form see this instance even when
			// the control is built outside getInstance.
			form = this;
			reset();
		}
		/// <summary>
		/// Returns the screen to its idle state: dispense mode, button captions from resources,
		/// date pickers set to now or today, the SafePay tab hidden only when cashinput is 2, and
		/// every SurfaceButton in gridButtons enabled again.
		/// </summary>
		internal void reset() {
			tipoDispense = 1;
			MainWindow.form.content = null;
			// Dispatcher.Invoke at Send priority runs each update synchronously on the control's
			// thread before the next step.
			btnExchange.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => {
				btnExchange.Content = Properties.Resources.btnCambiarEfectivo;
			}));
			btnRetiradaSelectiva.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => {
				btnRetiradaSelectiva.Content = Properties.Resources.btnRetiradaSelectiva;
			}));
			btnRellenar.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => {
				btnRellenar.Content = Properties.Resources.btnRellenar;
			}));
			lblRellenar.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => {
				lblRellenar.Visibility = Visibility.Visible;
				txtDatetotal.Value = System.DateTime.Today;
				txtDatetrans.Value = System.DateTime.Now;
				txtDatetransRefund.Value = System.DateTime.Today;
				txtDatetransRefund.Value = System.DateTime.Now;
			}));
			try {
				if(servicesettings.cashinput == 2) {
					tabSafePay.Visibility = Visibility.Hidden;
				} else {
					tabSafePay.Visibility = Visibility.Visible;
				}
			}catch(Exception ex) { }
			// At SystemIdle priority the re-enable waits behind every pending dispatcher item, and
			// Invoke blocks the caller until it has run.
			gridButtons.Dispatcher.Invoke(DispatcherPriority.SystemIdle, new Action(() => {
				// OfType keeps only SurfaceButtons; other children of gridButtons keep their
				// current state.
				var buttons = gridButtons.Children.OfType<Microsoft.Surface.Presentation.Controls.SurfaceButton>();
				foreach(Button btn in buttons) {
					btn.IsEnabled = true;
				}
			}));
		}
		/// <summary>
		/// Returns the registry value as text. A missing value (GetValue returns null) or a missing
		/// subkey throws inside the try and yields "".
		/// </summary>
		internal string getKey(string key) {
			string result = "";
			try {
				result = registro.GetValue(key).ToString();
			} catch(Exception ex) {
				result = "";
			}
			return result;
		}
		/// <summary>
		/// Registers a new library with the main window on first use, creates the control if
		/// needed, and shows Exit only when neither bar nor backToTPV is set, otherwise Back. It
		/// then loads the settings and stores the exchange caption in MainWindow.form.content.
		/// </summary>
		static public Tools getInstance(bool show = false) {
			if (MainWindow.library == null) {
				MainWindow.library = new ZenviTia();
				MainWindow.library.register(MainWindow.form, 1 | 2 | 4 | 8 | 16 | 32, true, "", -1);
			}
			if (form == null) {
				form = new Tools();
			}
			// Zeroed here and at the start of most handlers whenever the user acts.
			MainWindow.form.seconds = 0;
			if (!MainWindow.form.bar && !MainWindow.form.backToTPV) {
				form.btnAtras.Visibility = Visibility.Hidden;
				form.btnSalir.Visibility = Visibility.Visible;
			} else {
				form.btnAtras.Visibility = Visibility.Visible;
				form.btnSalir.Visibility = Visibility.Hidden;
			}
			// If the settings cannot be loaded, the app shows a permissions error and exits with
			// code 1; Environment.Exit does not return, so callers never receive the null.
			if (!Settings.getInstance().loadSettings()) {
				Xceed.Wpf.Toolkit.MessageBox.Show(Properties.Resources.txtPermisosInsuficientes, Properties.Resources.lblOpciones, MessageBoxButton.OK, MessageBoxImage.Error, MainWindow.form.estiloMessageBox);
				Environment.Exit(1);
				return null;
			}
			MainWindow.form.content = form.btnExchange.Content;
			if (show) {
				MainWindow.form.border.Background = form.Background;
			}
			return form;
		}
		/// <summary>
		/// Clearing both statics means the next getInstance registers a fresh library and builds a
		/// fresh control.
		/// </summary>
		public static void close() {
			if (MainWindow.library != null) {
				MainWindow.library.close();
				MainWindow.library = null;
			}
			form = null;
		}
		static public Tools form;
		/// <summary>
		/// Refill toggle. Taps are ignored while loadingRellenado is set; otherwise a running
		/// refill is stopped, or a new one starts with amountCollected at 0 and the refill button
		/// handed to the main window.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e) {
			MainWindow.form.seconds = 0;
			if (!MainWindow.form.loadingRellenado) {
				MainWindow.pasoExchange = 0;
				MainWindow.form.exchange = false;
				MainWindow.form.loadingRellenado = true;
				if (MainWindow.form.rellenando) {
					MainWindow.form.pararRellenado();
				} else{
					MainWindow.amountCollected = 0;
					if (form != null) {
						MainWindow.form.btn = form.btnRellenar;
					}
					MainWindow.form.showInventory = true;
					MainWindow.form.rellenar(lblRellenar);
				}
			}
		}
		/// <summary>
		/// Reports success only when startCollect answers ACK; any other message counts as failure.
		/// </summary>
		bool rellenar() {
			MainWindow.form.operError = Properties.Resources.txtRellenadoNoRealizado;
			lblRellenar.Text = Properties.Resources.txtIniciandoRellenado;
			Message msg = MainWindow.library.startCollect(false);
			return msg == Message.ACK;
		}
		private void Button2_Click(object sender, RoutedEventArgs e) {
			MainWindow.form.ContentArea.Content = Settings.getInstance();
			ServiceSettings.getInstance();
		}
		/// <summary>
		/// Nothing happens unless the user confirms. The dump then disables the buttons and passes
		/// paramDump, chosen by the radio buttons, to the library.
		/// </summary>
		private void btnDump_Click(object sender, RoutedEventArgs e) {
			MainWindow.form.seconds = 0;
			if (Xceed.Wpf.Toolkit.MessageBox.Show(MainWindow.form, Properties.Resources.txtVaciarSeguro, Properties.Resources.btnVaciar, MessageBoxButton.YesNo, MessageBoxImage.Question, MainWindow.form.estiloMessageBox) ==  MessageBoxResult.Yes) {
				lblRellenar.Text = Properties.Resources.txtVaciandoReciclador;
				MainWindow.form.operError = Properties.Resources.txtVaciadoNoRealizado;
				MainWindow.form.oper = Properties.Resources.txtVaciadoCorrecto;
				MainWindow.form.vaciando = true;
				MainWindow.form.disableButtons(null, false);
				MainWindow.library.dumpNotes(paramDump);
			}
		}
		private void btnExchange_Click(object sender, RoutedEventArgs e) {
			MainWindow.form.btnExchange = btnExchange;
			MainWindow.form.seconds = 0;
			MainWindow.tpvOrigen = this;
			MainWindow.form.showInventory = false;
			// The button is handed over only when no refill is loading, but the exchange itself
			// depends solely on canClick.
			if (!MainWindow.form.loadingRellenado) {
				if (form != null) {
					MainWindow.form.btn = form.btnExchange;
				}
			}
			if (MainWindow.form.canClick()) {
				MainWindow.form.btnExchange = btnExchange;
				MainWindow.form.content = btnExchange.Content;
				MainWindow.form.btnExchangeClick();
			}
		}
		/// <summary>
		/// The failure and success texts are set before the request so that whichever result
		/// arrives can be shown.
		/// </summary>
		private void btnSoltarCassette_Click(object sender, RoutedEventArgs e) {
			MainWindow.form.operError = Properties.Resources.txtCassetteNoSoltado;
			MainWindow.form.oper = Properties.Resources.txtCassetteSoltado;
			MainWindow.form.esperando = true;
			lblRellenar.Text = Properties.Resources.txtSoltandoCassette;
			MainWindow.library.releaseCassette(1);
		}
		private void btnOpenCover_Click(object sender, RoutedEventArgs e) {
			MainWindow.form.esperando = true;
			MainWindow.form.operError = Properties.Resources.txtTapaNoAbierta;
			MainWindow.form.oper = Properties.Resources.txtTapaAbierta;
			lblRellenar.Text = Properties.Resources.txtAbriendoTapa;
			MainWindow.library.openCover();
		}
		/// <summary>
		/// Amounts are handled in cents. For example, "12.5" becomes "12,5", which double.Parse
		/// reads with the current culture's separators as 12.5, giving 1250.
		/// </summary>
		private void btnRetirarEfectivo_Click(object sender, RoutedEventArgs e) {
			MainWindow.form.seconds = 0;
			// A missing or unparsable limit gives 0, which turns the limit check off.
			string limiteef = getKey("limiteefectivo");
			double limiteefectivo;
			try {
				limiteefectivo = double.Parse(limiteef);
			} catch(Exception ex) {
				limiteefectivo = 0;
			}
			lblRellenar.Text = "";
			if (MainWindow.library == null) {
				MainWindow.library = new ZenviTia();
			}
			txtRetirar.Text = txtRetirar.Text.Replace(".", ",");
			try {
				// Text that cannot be parsed becomes 0, which leads to the nothing-withdrawn
				// message instead of a library call.
				cantidadARetirar = double.Parse(txtRetirar.Text);
			} catch(Exception ex) {
				cantidadARetirar = 0;
			}
			// Math.Round uses banker's rounding by default, so 12,345 gives 1234.5 and then 1234
			// cents.
			cantidadARetirar = Math.Round(cantidadARetirar * 100);
			// The registry limit is compared directly with the amount in cents, so it has to be
			// stored in cents as well.
			if (limiteefectivo != 0 && limiteefectivo < cantidadARetirar) {
				lblRellenar.Text = Properties.Resources.txtRetirando + " " + txtRetirar.Text + "€: " + Properties.Resources.txtLimiteSuperado;
			} else if (tipoDispense == 1) {
				lblRellenar.Text = Properties.Resources.txtRetirando + " " + txtRetirar.Text + "€... ";
				if ((int)cantidadARetirar == 0) {
					lblRellenar.Text += Properties.Resources.txtNadaRetirado;
				} else {
					MainWindow.sacando = true;
					MainWindow.library.dispense((int)cantidadARetirar, "", "LorroZaSettings");
					MainWindow.form.oper = Properties.Resources.txtCantidadRetiradaCorrectamente + " (" + (form.cantidadARetirar / 100).ToString("0.00") + "€)";
					MainWindow.form.operError = Properties.Resources.txtRetiradaNoRealizada;
					MainWindow.sacando = true;
					MainWindow.form.esperando = true;
				}
			} else {
				// In refund mode the success text is built before the zero check, and the typed
				// delivery-note number is sent together with the amount in cents.
				lblRellenar.Text = Properties.Resources.txtDevolviendo + " " + txtRetirar.Text + "€... ";
				MainWindow.form.operError = Properties.Resources.txtDevolucionNoRealizada;
				MainWindow.form.oper = Properties.Resources.txtDevolucionRealizada + " (" + (form.cantidadARetirar / 100).ToString("0.00") + "€)";
				if ((int)cantidadARetirar == 0) {
					lblRellenar.Text += Properties.Resources.txtNoSePuede0;
				} else {
					MainWindow.sacando = true;
					lblRellenar.Text = Properties.Resources.txtDevolviendo + " " + (cantidadARetirar / 100) + "€";
					MainWindow.library.refund("", "", txtAlbaran.Text, (int)cantidadARetirar, 978, 2);
					MainWindow.form.esperando = true;
					MainWindow.sacando = true;
				}
			}
		}
		/// <summary>
		/// Confirmation is asked only while a refill is running; in both branches the library is
		/// closed before the window and the process exit.
		/// </summary>
		private void btnSalir_Click_1(object sender, RoutedEventArgs e) {
			if (MainWindow.form.rellenando) {
				if (Xceed.Wpf.Toolkit.MessageBox.Show(MainWindow.form, Properties.Resources.txtSalirSeguro, Properties.Resources.btnSalir, MessageBoxButton.YesNo, MessageBoxImage.Question, MainWindow.form.estiloMessageBox) == MessageBoxResult.Yes) {
					close();
					MainWindow.form.Close();
					Environment.Exit(0);
				}
			} else {
				close();
				MainWindow.form.Close();
				Environment.Exit(0);
			}
		}
		/// <summary>
		/// The inventory request counts as pending only when getInventory returns OK. Any other
		/// answer, or an exception, clears esperando so the screen does not keep waiting.
		/// </summary>
		private void btnInventario_Click(object sender, RoutedEventArgs e) {
			MainWindow.form.esperando = true;
			MainWindow.form.seconds = 0;
			MainWindow.form.cambiarEfectivo();
			try {
				if (MainWindow.library == null) {
					MainWindow.library = new ZenviTia();
					MainWindow.library.register(MainWindow.form, 1 | 2 | 4 | 8 | 16 | 32, true, "", -1);
				}
				if (MainWindow.library.getInventory(false) == Message.OK) {
					MainWindow.form.showInventory = true;
					MainWindow.inventario = null;
					MainWindow.form.openWindow = "";
					MainWindow.form.operError = Properties.Resources.txtInventarioNoRecibido;
					lblRellenar.Text = Properties.Resources.txtObteniendoInventario;
				} else {
					MainWindow.form.esperando = false;
				}
			} catch(Exception ex) {
				MainWindow.form.esperando = false;
			}
		}
		/// <summary>
		/// The radio button's Tag must hold an integer; int.Parse throws otherwise.
		/// </summary>
		private void checkedVaciarChanged(object sender, RoutedEventArgs e) {
			string key = ((RadioButton)sender).Tag.ToString();
			paramDump = int.Parse(key);
		}
		/// <summary>
		/// The last withdrawal or refund amount in cents, set by btnRetirarEfectivo and read back
		/// through form.
		/// </summary>
		internal Double cantidadARetirar = 0;

		private void txtRetirar_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			MainWindow.showKeypad((TextBox)sender, Properties.Resources.lblImporte);
		}

		/// <summary>
		/// A Tag that fails to parse is ignored and the previous mode stays. Only mode 1 hides the
		/// delivery-note box.
		/// </summary>
		private void checkedR(object sender, RoutedEventArgs e) {
			try {
				string key = ((RadioButton)sender).Tag.ToString();
				tipoDispense = int.Parse(key);
				if( tipoDispense == 1) {
					txtAlbaran.Visibility = Visibility.Hidden;
				} else {
					txtAlbaran.Visibility = Visibility.Visible;
				}
			} catch(Exception ex) {
				
			}
		}
		object selected;
		/// <summary>
		/// Runs only while pasoExchange is below 5. Setting it to 5 ignores repeated clicks until
		/// something lowers it again, as the refill button does by setting it to 0.
		/// </summary>
		private void btnRetiradaSelectiva_Click(object sender, RoutedEventArgs e) {
			MainWindow.tpvOrigen = this;
			MainWindow.form.seconds = 0;
			if (MainWindow.pasoExchange < 5 && MainWindow.form.canClick()) {
				MainWindow.form.btnExchange = btnRetiradaSelectiva;
				MainWindow.form.content = btnRetiradaSelectiva.Content;
				MainWindow.form.showInventory = false;
				MainWindow.inventario = null;
				MainWindow.form.exchange = false;
				MainWindow.form.operError = Properties.Resources.txtImposibleRetirar;
				lblRellenar.Text = Properties.Resources.txtIniciandoRetiradaSelectiva;
				MainWindow.pasoExchange = 5;
				MainWindow.form.disableButtons(null, false);
			}
		}
		/// <summary>
		/// Both texts are set before the switch, so a failed date parse in case 200 is reported
		/// through handleErrorCallback as TIMEOUT.
		/// </summary>
		private void btnPrintTicket_Click(object sender, RoutedEventArgs e) {
			MainWindow.form.seconds = 0;
            MainWindow.form.oper = Properties.Resources.txtTicketRecibido;

			MainWindow.form.operError = Properties.Resources.txtTicketNoRecibido;
			lblRellenar.Text = Properties.Resources.txtSolicitandoTicket;
			switch (paramPrintTicket) {
				case 100:
					MainWindow.form.esperando = true;
					MainWindow.library.printTrans("","");
                    break;
				case 200:
					try {
						MainWindow.form.esperando = true;
						// The date is parsed with the app's culture and reformatted as dd/MM/yyyy
						// HH:mm:ss for printTrans.
						DateTime date = DateTime.Parse(txtDatetrans.Text,MainWindow.cultureInfo);
						MainWindow.library.printTrans( txtIdTrans.Text, date.ToString("dd/MM/yyyy HH:mm:ss"));
					} catch (Exception ex) {
						MainWindow.form.handleErrorCallback(Message.TIMEOUT);
					}
					break;
			}
		}
		private void rdPrint1_Checked(object sender, RoutedEventArgs e) {
			string key = ((RadioButton)sender).Tag.ToString();
			paramPrintTicket = int.Parse(key);
		}
		/// <summary>
		/// Focus clears the placeholder and checks rdPrint2, so editing the id switches the print
		/// mode; LostFocus restores the placeholder when the box is left empty.
		/// </summary>
		private void txtIdTrans_GotFocus(object sender, RoutedEventArgs e) {
			if (txtIdTrans.Text.Trim() == "ID transac.")
				txtIdTrans.Text = "";
			rdPrint2.IsChecked = true;
		}
		private void txtIdTrans_LostFocus(object sender, RoutedEventArgs e) {
			if (txtIdTrans.Text.Trim() == "")
				txtIdTrans.Text = "ID transac.";
		}

		private void txtDatetrans_LostFocus(object sender, RoutedEventArgs e) {
			if (txtDatetrans.Text.Trim() == "")
				txtDatetrans.Text = Properties.Resources.lblFecha;
		}

		private void txtDatetrans_GotFocus(object sender, RoutedEventArgs e) {
			if(txtDatetrans.Text.Trim() == Properties.Resources.lblFecha)
				txtDatetrans.Text = "";
			rdPrint2.IsChecked = true;
		}

		/// <summary>
		/// The date typed in the app's culture is sent as yyyy-MM-dd. A parse failure skips the
		/// request and is reported as TIMEOUT.
		/// </summary>
		private void btnTotal_Click(object sender, RoutedEventArgs e) {
			MainWindow.form.seconds = 0;
			MainWindow.form.oper = Properties.Resources.txtTotalRecibido;
			MainWindow.form.operError = Properties.Resources.txtTotalNoRecibido;
			try {
				DateTime date = DateTime.Parse(txtDatetotal.Text, MainWindow.cultureInfo);
				string end = date.ToString("yyyy-MM-dd");
				lblRellenar.Text = Properties.Resources.txtSolicitandoTotal;
				MainWindow.library.getTotal(end);
				MainWindow.form.esperando = true;
			} catch (Exception ex) {
				MainWindow.form.handleErrorCallback(Message.TIMEOUT);
			}

        }

		/// <summary>
		/// The library is closed before leaving. The next screen is the stored tpvCargar when
		/// backToTPV is set, otherwise the TPVBar instance.
		/// </summary>
		private void btnAtras_Click(object sender, RoutedEventArgs e) {
			close();
			if (MainWindow.form.backToTPV) {
				MainWindow.form.ContentArea.Content = MainWindow.tpvCargar;
			} else {
				MainWindow.form.ContentArea.Content = TPVBar.getInstance();
			}
		}

		private void tabConsulta_GotFocus(object sender, RoutedEventArgs e) {
		}

		/// <summary>
		/// Card refund. An unparsable amount stays at 0 and gets the cannot-refund text. Otherwise
		/// the transaction id, the reformatted date and the amount in cents go to refund, and only
		/// an OK reply moves pasoExchange to -1 and disables the buttons.
		/// </summary>
		private void btnRefund_Click(object sender, RoutedEventArgs e) {
			MainWindow.form.seconds = 0;
			double amount = 0;
			lblRellenar.Text = "";
			if (MainWindow.library == null) {
				MainWindow.library = new ZenviTia();
			}
			txtRefund.Text = txtRefund.Text.Replace(".", ",");
			try {
				amount = double.Parse(txtRefund.Text);
			} catch(Exception ex) { }
			// Same conversion to cents as the withdrawal: 7,5 gives 750.
			amount = Math.Round(amount * 100);
			MainWindow.form.operError = Properties.Resources.txtDevolucionNoRealizada;
			MainWindow.form.oper = Properties.Resources.txtDevolucionRealizada;
			if ((int)amount == 0) {
				lblRellenar.Text += Properties.Resources.txtNoSePuede0;
			}else{
				lblRellenar.Text = Properties.Resources.txtDevolviendo + " " + (amount / 100) + "€ " + Properties.Resources.txtSigaPinpad;
				try {
					DateTime date = DateTime.Parse(txtDatetransRefund.Text, MainWindow.cultureInfo);
					if (MainWindow.library.refund(txtIdTransRefund.Text, date.ToString("dd/MM/yyyy HH:mm:ss"), txtAlbaran.Text, (int)amount, 978, 1) == Message.OK) {
                        
						MainWindow.pasoExchange = -1;// Tipo: Refund
						MainWindow.form.disableButtons(null, false);
					}
				} catch(Exception ex) {
					MainWindow.form.handleErrorCallback(Message.TIMEOUT);
				}
			}
		}

		private void txtIdTransRefund_GotFocus(object sender, RoutedEventArgs e) {
			if (txtIdTransRefund.Text.Trim() == "ID transac.")
				txtIdTransRefund.Text = "";
		}

		private void txtRefund_GotFocus(object sender, RoutedEventArgs e) {
			if (txtRefund.Text.Trim() == Properties.Resources.lblImporte)
				txtRefund.Text = "";
		}

		private void txtRefund_LostFocus(object sender, RoutedEventArgs e) {
			if (txtRefund.Text.Trim() == "")
				txtRefund.Text = Properties.Resources.lblImporte;
		}

		private void txtIdTransRefund_LostFocus(object sender, RoutedEventArgs e) {
			if (txtIdTransRefund.Text.Trim() == "")
				txtIdTransRefund.Text = "ID transac.";
		}

		/// <summary>
		/// After confirmation the buttons are disabled and vaciando is set before the library reset
		/// starts.
		/// </summary>
		private void btnResetCounters_Click(object sender, RoutedEventArgs e) {
			if(Xceed.Wpf.Toolkit.MessageBox.Show(MainWindow.form, Properties.Resources.txtResetearSeguro, Properties.Resources.btnResetCounter, MessageBoxButton.YesNo, MessageBoxImage.Question, MainWindow.form.estiloMessageBox) == MessageBoxResult.Yes) {
				MainWindow.form.oper = Properties.Resources.txtResetearCorrecto;
				MainWindow.form.lblRellenar.Text = Properties.Resources.txtReseteando;
				MainWindow.form.operError = Properties.Resources.txtResetearNoRealizado; ;
				MainWindow.form.disableButtons(null, false);
				MainWindow.form.vaciando = true;
				MainWindow.library.resetCounters();
			}
		}

		/// <summary>
		/// Leaving another tab for tabRetirar requires the PIN. Cancelling the pad clears the
		/// input, a match selects tabRetirar, and a mismatch restores the tab that was selected
		/// before.
		/// </summary>
		private void changeTab() {
			selected = tabcontrol.SelectedItem;
			// On mouse-down the selection has not changed yet, so this is true when the user comes
			// from another tab; a click while already on tabRetirar asks nothing.
			if (tabcontrol.SelectedItem != tabRetirar) {
				lblRellenar.Text = Properties.Resources.lblIntroduzcaPin;
				if (!MainWindow.form.showPasswordpad(txtPassword)) {
					txtPassword.Text = "";
				}
				if (txtPassword.Text == MainWindow.form.decodePassword(MainWindow.form.password)) {
					tabcontrol.SelectedItem = tabRetirar;
					lblRellenar.Text = "";
				} else {
					tabConsulta.Focus();
					tabcontrol.SelectedItem = selected;
					lblRellenar.Text = Properties.Resources.txtPINIncorrecto;
				}
			}
		}

		private void tabcontrol_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (tabcontrol.SelectedItem == tabConsulta) {
				tabConsulta.Focus();
			}
		}

		private void tabRetirar_PreviewMouseDown_1(object sender, MouseButtonEventArgs e) {
			if (ButtonPreview) {
				changeTab();
			} else {
				ButtonPreview = true;
			}
		}
		/// <summary>
		/// Clears ButtonPreview after prompting, so the promoted mouse-down for this same touch
		/// does not prompt again.
		/// </summary>
		private void tabRetirar_TouchDown(object sender, TouchEventArgs e) {
			changeTab();
			ButtonPreview = false;
		}

		private void txtAlbaran_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			MainWindow.showKeypad((TextBox)sender,Properties.Resources.lblAlbaran);
		}
		private void txtIdTransRefund_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
			MainWindow.showKeypad((TextBox)sender, "ID transac.");
		}
		private void Button_Click(object sender, TouchEventArgs e) {
		}
		/// <summary>
		/// Prints a fixed file through the shell "print" verb, waits until the handler is idle plus
		/// three seconds, closes or kills that process, and then ends this application.
		/// </summary>
		private void surfaceButton_Click(object sender, RoutedEventArgs e) {
			ProcessStartInfo info = new ProcessStartInfo();
			info.Verb = "print";
			info.FileName = "c:\\output.pdf";
			info.CreateNoWindow = true;
			info.WindowStyle = ProcessWindowStyle.Hidden;

			Process p = new Process();
			p.StartInfo = info;
			p.Start();
			p.WaitForInputIdle();
			System.Threading.Thread.Sleep(3000);
			if (false == p.CloseMainWindow()) {
				p.Kill();
			}
			Environment.Exit(0);
		}

		/// <summary>
		/// Same confirm, disable and flag sequence as the counter reset, but with the hardware
		/// texts and resetHardware.
		/// </summary>
		private void btnResetHardware_Click(object sender, RoutedEventArgs e) {
			if (Xceed.Wpf.Toolkit.MessageBox.Show(MainWindow.form, Properties.Resources.txtResetearHardwareSeguro, Properties.Resources.btnResetHardware, MessageBoxButton.YesNo, MessageBoxImage.Question, MainWindow.form.estiloMessageBox) == MessageBoxResult.Yes) {
				MainWindow.form.oper = Properties.Resources.txtResetearHardwareCorrecto;
				MainWindow.form.lblRellenar.Text = Properties.Resources.txtReseteandoHardware;
				MainWindow.form.operError = Properties.Resources.txtResetearHardwareNoRealizado; ;
				MainWindow.form.disableButtons(null, false);
				MainWindow.form.vaciando = true;
				MainWindow.library.resetHardware();
			}
		}
	}
}
