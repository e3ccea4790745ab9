using System;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Threading;
using MimeVio.Properties;
using System.Resources;

namespace App.Dialogs {
	internal class PaymentPage : UserControl, System.Windows.Markup.IComponentConnector {

		private Thread updateThread;
		internal bool pendingRefresh;

		internal PaymentPage rootPage;
		internal Viewbox contentViewbox;
		internal Grid layoutGrid;
		internal Label titleLabel;
		internal Label statusLabel;
		internal Button emvButton;
		internal Button cancelButton;
		internal Label amountLabel;
		internal Label cashLabel;
		internal Label remainingLabel;
		internal Button finishButton;
		internal Button extraButton;
		internal TextBlock messageText;
		internal TextBox inputBox;

		private bool contentLoaded;
		public PaymentPage() {
			InitializeComponent();
			ShowAmountDue();
			updateThread = new Thread(RunUpdates);
			updateThread.Start();
		}
		public void setTotal(float amount) {
			amountLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
				amountLabel.Content = string.Format("{0}", amount);
			}));
		}
		internal void SetCancelVisible(bool visible) {
			if (visible && !PaymentBridge.library.PendingClose) {
				cancelButton.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(ShowCancelButton));
				return;
			}
			cancelButton.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(HideCancelButton));
		}
		internal void SetEmvVisible(bool visible) {
			if (visible && !PaymentBridge.operation.updoper && PaymentBridge.library.Connection.inputPending && !PaymentBridge.library.PendingClose) {
				emvButton.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(ShowEmvButton));
				return;
			}
			emvButton.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(HideEmvButton));
		}
		internal void SetFinishVisible(bool visible) {
			if (visible && !PaymentBridge.library.PendingClose) {
				finishButton.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(ShowFinishButton));
				return;
			}
			finishButton.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(HideFinishButton));
		}
		void UpdateLoop() {
			while (!PaymentBridge.closeApp) {
				try {
					if (PaymentBridge.mock_form) {
						RefreshMockDisplay();
					}
					else {
						RefreshDisplay();
					}
				}
				catch (Exception) {
				}
				Thread.Sleep(50);
			}
		}
		void RefreshMockDisplay() {
			messageText.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
				messageText.Text = PaymentBridge.operation.message;
			}));
			remainingLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
				remainingLabel.Content = string.Format("{0}", PaymentBridge.operation.getRemaining());
			}));
			cashLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
				cashLabel.Content = string.Format("{0}", (PaymentBridge.operation.amount_cash + PaymentBridge.operation.amount_emv) / 100.0);
			}));
			amountLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
				amountLabel.Content = string.Format("{0}", PaymentBridge.operation.amountDouble());
			}));
		}
		void RefreshDisplay() {
			try {
				if (PaymentBridge.library == null || PaymentBridge.library.Connection == null) {
					return;
				}
				if (PaymentBridge.library.Connection.isConnected && (PaymentBridge.operation.isLocked || PaymentBridge.operation.input == 1) && (!PaymentBridge.operation.noEMV || !PaymentBridge.operation.noCash)) {
					SetCancelVisible(false);
					SetEmvVisible(false);
					SetFinishVisible(false);
				}
				if (PaymentBridge.operation.noEMV && PaymentBridge.operation.noCash && PaymentBridge.library.Connection.transactionDone) {
					messageText.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(ShowNoPaymentMethods));
				}
				else if (PaymentBridge.operation.noEMV && PaymentBridge.operation.input == 1 && PaymentBridge.library.Connection.transactionDone) {
					messageText.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(ShowNoEmv));
				}
				else if (PaymentBridge.operation.noCash && PaymentBridge.operation.input == 2 && !PaymentBridge.library.CancelRequested) {
					messageText.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(ShowNoCash));
				}
				else {
					messageText.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(ShowConnectionStatus));
				}
				try {
					amountLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
						amountLabel.Content = string.Format("{0}", PaymentBridge.operation.amountDouble());
					}));
				}
				catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
				cashLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
					cashLabel.Content = string.Format("{0}", (PaymentBridge.operation.amount_cash + PaymentBridge.operation.amount_emv) / 100.0);
				}));
				if (PaymentBridge.library.Connection != null) {
					bool showEmv = false;
					if (PaymentBridge.library.Connection.isConnected && !PaymentBridge.operation.noEMV && PaymentBridge.operation.input != 1 && !PaymentBridge.operation.isFlagged && PaymentBridge.operation.getRemaining() > 0) {
						showEmv = PaymentBridge.library.Connection.inputPending;
					}
					SetEmvVisible(showEmv);
				}
				if (PaymentBridge.operation.getRemaining() <= 0) {
					remainingLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
						remainingLabel.Content = string.Format("{0}", PaymentBridge.operation.getRemaining() * -1.0);
					}));
					statusLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
						statusLabel.Content = MimeVio.Properties.Resources.lblCambio;
					}));
					if (PaymentBridge.library.Config.noFinishButton || PaymentBridge.operation.isLocked || PaymentBridge.operation.isFlagged) {
						SetFinishVisible(false);
					}
					else {
						SetFinishVisible(true);
					}
				}
				else {
					remainingLabel.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
						remainingLabel.Content = string.Format("{0}", PaymentBridge.operation.getRemaining());
					}));
					SetFinishVisible(false);
				}
				if (!PaymentBridge.library.Connection.isConnected) {
					Thread.Sleep(50);
					if (!PaymentBridge.library.Connection.isConnected) {
						SetCancelVisible(true);
					}
				}
			}
			catch (Exception) {
			}
		}
		internal void CancelPayment(bool sendMessage = true) {
			if (PaymentBridge.operation.input != 2 && PaymentBridge.library.Connection.isConnected && !PaymentBridge.operation.noEMV) {
				return;
			}
			SetCancelVisible(false);
			if (!PaymentBridge.operation.isFlagged) {
				PaymentBridge.library.cancel(sendMessage);
				PaymentBridge.operation.isFlagged = true;
				return;
			}
			PaymentBridge.closeApp = true;
			PaymentBridge.closeCode = 9;
		}
		private void CancelButtonClick(object sender, RoutedEventArgs e) {
			try {
				PaymentBridge.library.Connection.debug("cancel.Click");
				CancelPayment(true);
			}
			catch (Exception) {
			}
		}
		private void EmvButtonClick(object sender, RoutedEventArgs e) {
			if (PaymentBridge.library.Connection.transactionDone) {
				PaymentBridge.library.toEMV();
				PaymentBridge.RaiseButtonPressed(2);
			}
		}
		private void FinishButtonClick(object sender, RoutedEventArgs e) {
			PaymentBridge.RaiseButtonPressed(4);
			PaymentBridge.library.finishPayment();
		}
		private void RootPageLoaded(object sender, RoutedEventArgs e) {
		}
		private void ContentViewboxLoaded(object sender, RoutedEventArgs e) {
		}

		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent() {
			if (this.contentLoaded) {
				return;
			}
			this.contentLoaded = true;
			System.Uri resourceLocater = new System.Uri("/ZenviTiaSource;component/form/f3_form/f3.xaml", System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocater);
		}

		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
			switch (connectionId) {
				case 1:
					this.rootPage = ((PaymentPage)(target));
					this.rootPage.Loaded += new System.Windows.RoutedEventHandler(RootPageLoaded);
					return;
				case 2:
					this.contentViewbox = ((System.Windows.Controls.Viewbox)(target));
					this.contentViewbox.Loaded += new System.Windows.RoutedEventHandler(ContentViewboxLoaded);
					return;
				case 3:
					this.layoutGrid = ((System.Windows.Controls.Grid)(target));
					return;
				case 4:
					this.titleLabel = ((System.Windows.Controls.Label)(target));
					return;
				case 5:
					this.statusLabel = ((System.Windows.Controls.Label)(target));
					return;
				case 6:
					this.emvButton = ((System.Windows.Controls.Button)(target));
					this.emvButton.Click += new System.Windows.RoutedEventHandler(EmvButtonClick);
					return;
				case 7:
					this.cancelButton = ((System.Windows.Controls.Button)(target));
					this.cancelButton.Click += new System.Windows.RoutedEventHandler(CancelButtonClick);
					return;
				case 8:
					this.amountLabel = ((System.Windows.Controls.Label)(target));
					return;
				case 9:
					this.cashLabel = ((System.Windows.Controls.Label)(target));
					return;
				case 10:
					this.remainingLabel = ((System.Windows.Controls.Label)(target));
					return;
				case 11:
					this.finishButton = ((System.Windows.Controls.Button)(target));
					this.finishButton.Click += new System.Windows.RoutedEventHandler(FinishButtonClick);
					return;
				case 12:
					this.extraButton = ((System.Windows.Controls.Button)(target));
					return;
				case 13:
					this.messageText = ((System.Windows.Controls.TextBlock)(target));
					return;
				case 14:
					this.inputBox = ((System.Windows.Controls.TextBox)(target));
					return;
			}
			this.contentLoaded = true;
		}

		void ShowAmountDue() {
			statusLabel.Content = MimeVio.Properties.Resources.lblPorPagar;
		}

		void RunUpdates() {
			UpdateLoop();
		}

		void ShowCancelButton() {
			cancelButton.Visibility = System.Windows.Visibility.Visible;
		}

		void HideCancelButton() {
			cancelButton.Visibility = System.Windows.Visibility.Hidden;
		}

		void ShowEmvButton() {
			emvButton.Visibility = System.Windows.Visibility.Visible;
		}

		void HideEmvButton() {
			emvButton.Visibility = System.Windows.Visibility.Hidden;
		}

		void ShowFinishButton() {
			finishButton.Visibility = System.Windows.Visibility.Visible;
		}

		void HideFinishButton() {
			finishButton.Visibility = System.Windows.Visibility.Hidden;
		}

		void ShowNoPaymentMethods() {
			messageText.Text = PaymentBridge.operation.statusText ?? "";
			SetEmvVisible(false);
			SetCancelVisible(true);
			SetFinishVisible(false);
			messageText.Text += MimeVio.Properties.Resources.txtNoCashNoEMV;
		}

		void ShowNoEmv() {
			messageText.Text = PaymentBridge.operation.statusText ?? "";
			messageText.Text = messageText.Text + MimeVio.Properties.Resources.txtNoEMV;
			SetEmvVisible(false);
			SetCancelVisible(true);
			SetFinishVisible(false);
		}

		void ShowNoCash() {
			messageText.Text = PaymentBridge.operation.statusText ?? "";
			messageText.Text = messageText.Text + MimeVio.Properties.Resources.txtNoCash;
			SetCancelVisible(true);
			SetFinishVisible(false);
		}

		void ShowConnectionStatus() {
			try {
				if (PaymentBridge.library.Connection.isConnected) {
					messageText.Text = PaymentBridge.operation.message ?? "";
				}
				else if (PaymentBridge.library.Connection.connectEnabled) {
					messageText.Text = PaymentBridge.operation.statusText + MimeVio.Properties.Resources.txtConectando;
				}
				else {
					messageText.Text = PaymentBridge.operation.statusText + MimeVio.Properties.Resources.txtNoHayConexion;
				}
			}
			catch (Exception) {
			}
		}
	}
}
