using System;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Media.Animation;
using System.CodeDom.Compiler;
using System.ComponentModel;

namespace App.Dialogs {
	internal class OperationMenu : UserControl, System.Windows.Markup.IComponentConnector {

		public PaymentPage payment;
		public ChangeReturnWindow refund;
		public CashInputWindow refill;

		internal Label headerLabel;
		internal Label amountLabel;
		internal Button paymentButton;
		internal Image paymentIcon;
		internal Button menuButton;
		internal Image refundIcon;
		internal Button refillButton;
		internal Image refillIcon;

		internal Label paymentLabel;
		internal Label refundLabel;
		internal Label refillLabel;

		private bool contentLoaded;

		internal OperationMenu() {
			InitializeComponent();
			if ((PaymentBridge.operation != null)) {
				amountLabel.Content = string.Format("{0}", PaymentBridge.operation.amountDouble()) + "(" + PaymentBridge.operation.currency + ")";
			}
		}
		private void MenuButtonClick(object sender, RoutedEventArgs e) {
			Navigate("cancel.Click");
		}
		internal void Navigate(string button) {
			if (PaymentBridge.library.Connection == null) {
				PaymentBridge.library.Connection = new ServerConnection(PaymentBridge.library);
			}
			switch (button) {
				case "payment":
					this.payment = new PaymentPage();
					PaymentDialog.form.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
						PaymentDialog.form.Content = this.payment;
					}));
					PaymentBridge.library.Connection.submitCommand("manualCancel.payment");
					break;
				case "refund":
				case "addValue":
				case "refundPatriot":
				case "refundMoney":
					this.refund = new ChangeReturnWindow();
					PaymentDialog.form.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
						PaymentDialog.form.Content = this.refund;
					}));
					PaymentBridge.library.Connection.submitCommand(button);
					break;
				case "addValueRecarga":
					this.refill = new CashInputWindow();
					PaymentDialog.form.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate () {
						PaymentDialog.form.Content = this.refill;
					}));
					PaymentBridge.library.Connection.submitCommand("manualCancel.refill");
					break;
				default:
					if ((PaymentBridge.operation != null)) {
						PaymentBridge.operation.message = "";
					}
					PaymentBridge.form.close();
					break;
			}
		}
		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent() {
			if (this.contentLoaded) {
				return;
			}
			this.contentLoaded = true;
			System.Uri resourceLocater = new System.Uri("/ZenviTiaSource;component/lang_manual/q.xaml", System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocater);
		}

		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
			switch (connectionId) {
				case 1:
					this.headerLabel = ((System.Windows.Controls.Label)(target));
					return;
				case 2:
					this.amountLabel = ((System.Windows.Controls.Label)(target));
					return;
				case 3:
					this.paymentButton = ((System.Windows.Controls.Button)(target));
					return;
				case 4:
					this.paymentIcon = ((System.Windows.Controls.Image)(target));
					return;
				case 5:
					this.menuButton = ((System.Windows.Controls.Button)(target));
					this.menuButton.Click += new System.Windows.RoutedEventHandler(this.MenuButtonClick);
					return;
				case 6:
					this.refundIcon = ((System.Windows.Controls.Image)(target));
					return;
				case 7:
					this.refillButton = ((System.Windows.Controls.Button)(target));
					return;
				case 8:
					this.refillIcon = ((System.Windows.Controls.Image)(target));
					return;
				case 9:
					this.paymentLabel = ((System.Windows.Controls.Label)(target));
					return;
				case 10:
					this.refundLabel = ((System.Windows.Controls.Label)(target));
					return;
				case 11:
					this.refillLabel = ((System.Windows.Controls.Label)(target));
					return;
			}
			this.contentLoaded = true;
		}
	}
}
