using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Resources;
using QuateLio;
using App.Dialogs;
namespace MimeVio
{
	public class ZenviTia
	{
		// Zero once a transaction ticket has been written.
		private int ticketStatus = 9;
		// Ticket file path.
		internal string TicketPath = StringDecoder.Decode("");
		public int state = 2;
		internal FileLogger Log = new FileLogger(StringDecoder.Decode(""));
		internal bool IsBusy;
		internal bool ExchangeMode;
		// True while a collection is in progress.
		private bool collecting;
		// Payment form.
		internal static PaymentDialog PaymentForm;
		// Server connection.
		internal ServerConnection Connection;
		internal TerminalConfig Config;
		// Enabled payment features.
		internal PaymentFlags Registry;
		// Field separator string.
		private string separator;
		// Payment thread.
		public Thread threadPay;
		public Thread threadRefund;
		// Callback object.
		internal MimeVioCallbacks callbacks;
		// Bits of the callbacks let through (register's device argument).
		internal int CallbackFlags;
		// True when cancellation was requested.
		internal bool CancelRequested;
		internal bool PendingClose;
		// Field separator.
		private char separatorChar;
		internal OperationTicket CurrentResult;
		internal int ServicePort = 1714;
		internal string ServiceHost = StringDecoder.Decode("");
		
		public ZenviTia()
		{
			collecting = false;
			separatorChar = Convert.ToChar(30);
			separator = separatorChar.ToString();
			PaymentBridge.library = this;

			if (Config == null)
				Config = new TerminalConfig();

			SetDefaultCulture(Config.cultureName);

			if (Registry == null)
				Registry = new PaymentFlags();
		}

		/// <summary>
		///		Pays the specified bill number.
		/// </summary>
		/// <param name="billNum">Bill number.</param>
		/// <param name="currency">Currency ISO number.</param>
		/// <param name="amount">Bill's value.</param>
		/// <param name="who">Personal information (email, name, etc.).</param>
		/// <param name="type">Payment method (1 : cash, 2 : card).</param>
		/// <param name="showCash">Shows the cash payment option (used when a payment method is given).</param>
		/// <param name="showCard">Shows the card payment option (used when a payment method is given).</param>
		/// <returns>
		///		The system called correctly with the specified parameters.<br />
		///		The device is busy.
		/// </returns>
		public Message pay( string billNum, int currency, int amount, string who, int type = -1, bool showCash = true, bool showCard = true )
		{
			Message result;

			// Private function DoPay runs in the payment thread.
			ThreadStart payStart = delegate
			{
				DoPay(billNum, currency, amount, who, type);
			};

			PaymentBridge.library.Log.Write(0, "Call pay()");

			// A payment method is given: set the visible payment options.
			if (type != -1)
			{
				Config.showCashPayment = showCash;
				Config.showCardPayment = showCard;
			}

			// This library is busy. Only one process at time can execute
			// in the library to avoid interlocking and thread conflicts.
			if (IsBusy)
			{
				result = Message.SAIMAPAYLIB_IS_BUSY;
				PaymentBridge.library.Log.Write(0, "CALL Pay() BUT OPERATION DENIED! LIB BUSY...");
			}
			else
			{
				IsBusy = true;
				result = Message.OK;

				// Create a thread to execute the payment platform, so the
				// system returns immediately.
				threadPay = new Thread(payStart);
				threadPay.SetApartmentState(ApartmentState.STA);
				threadPay.Start();
			}

			return result;
		}

		/// <summary>
		///		Private function that runs the payment form in the payment thread.
		/// </summary>
		/// <param name="billNum">Bill number.</param>
		/// <param name="currency">Currency ISO number.</param>
		/// <param name="amount">Bill's value.</param>
		/// <param name="who">Personal information (email, name, etc.).</param>
		/// <param name="type">Payment method (1 : cash, 2 : card).</param>
		/// <returns>
		///		The operation has been accepted correctly.<br />
		///		Any parameter is incorrect.
		/// </returns>
		private Message DoPay( string billNum, int currency, int amount, string who, int type = -1 )
		{
			bool showCard = Config.showCardPayment;
			state = 2;
			Message result = Message.OK;
			PaymentBridge.closeApp = false;
			try
			{
				if (PaymentBridge.operation != null)
				{
					PaymentBridge.operation.ResetAll();
					PaymentBridge.operation.billNum = billNum;
					PaymentBridge.operation.currency = currency;
					PaymentBridge.operation.amount_total = amount;
					PaymentBridge.operation.type = StringDecoder.Decode("kųɧͳ");
				}
				else
				{
					PaymentBridge.operation = new PaymentOperation(billNum, currency, amount, StringDecoder.Decode("kųɧͳ"));
				}
				PaymentBridge.operation.ticketText = who;
				PaymentBridge.operation.input = type;
			}
			catch (Exception)
			{
				result = Message.INVALID_PARAMETER;
			}
			if (!Registry.featureTransfer)
			{
				switch (type)
				{
					case 1:
						// Cash.
						PaymentBridge.operation.input = 1;
						PaymentBridge.operation.isClosed = true;
						break;
					case 2:
						// Card.
						PaymentBridge.operation.input = 2;
						PaymentBridge.operation.isClosed = false;
						break;
					default:
						// Card.
						PaymentBridge.operation.input = 2;
						PaymentBridge.operation.isClosed = false;
						break;
				}
			}
			else
			// Card only.
			if (Registry.featureCash)
			PaymentBridge.operation.input = 2;
			else
			if (Registry.featureCard)
			{
				PaymentBridge.operation.input = 1;
				PaymentBridge.operation.isClosed = true;
			}
			else
			{
				// Error payment forms form are not active.
				PaymentBridge.RaiseErrorCallback(Message.CASH_NOT_ENABLED_IN_REGISTRY);
			}
			if (amount <= 0)
			result = Message.INVALID_PARAMETER;
			if (result == Message.OK)
			{
				// OK.
				ShowForm(showCard, StringDecoder.Decode(""));
			}
			else
			{
				IsBusy = false;
			}
			return result;
		}
		
		/// <summary>
		///		Refunds a payment from the specified transaction ID and date.
		/// </summary>
		/// <param name="transId">Transaction ID.</param>
		/// <param name="date">Transaction date. If empty, it is not checked.</param>
		/// <param name="billNum">Bill number.</param>
		/// <param name="amount">Amount in base unit of the currency.</param>
		/// <param name="currency">Currency ISO number.</param>
		/// <param name="type">Operation type.</param>
		/// <returns>
		///		Returns Message.OK, Message.INVALID_PARAMETER or Message.SAIMAPAYLIB_IS_BUSY.
		/// </returns>
		public Message refund( string transId, string date, string billNum, int amount, int currency, int type )
		{

			Message result;
			bool valid;
			
			PaymentBridge.library.Log.Write( 0, "Call refund()" );
			
			result = Message.OK;
			PaymentBridge.closeApp = false;
			valid = true;
			
			if ( IsBusy )
			{
				// This library is busy. Only one process at time can execute
				// in the library to avoid interlocking and thread conflicts.
				PaymentBridge.library.Log.Write( 0, "CALL Refund() BUT OPERATION DENIED! LIB BUSY..." );
				
				result = Message.SAIMAPAYLIB_IS_BUSY;
			}
			else
			{
				// Check the date only when one is given.
				if ( date != StringDecoder.Decode("") )
				{
					try
					{
						// Check the received date format.
						DateTime.ParseExact( date, StringDecoder.Decode(""), CultureInfo.InvariantCulture );
					}
					catch ( Exception )
					{
						try
						{
							// Transform the string in a date, and transform it again in a string.
							DateTime parsedDate = DateTime.ParseExact( date, StringDecoder.Decode(""), CultureInfo.InvariantCulture );
							date = parsedDate.ToString( StringDecoder.Decode("") );
						}
						catch ( Exception )
						{
							// Invalid value (not a day).
							PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") + date + StringDecoder.Decode("#") );
							result = Message.INVALID_PARAMETER;
							PaymentBridge.RaiseErrorCallback( Message.INVALID_PARAMETER );
							PaymentBridge.RaiseCswsCallback( StringDecoder.Decode("") );
							valid = false;
						}
					}
				}
			
				if ( valid )
				{
					IsBusy = true;
					if ( PaymentBridge.library.Connection == null )
						PaymentBridge.library.Connection = new ServerConnection( this );
					
					Connection.transactionId = transId;
					Connection.transactionCode = date;
					Connection.ticketHeader = billNum;
					Connection.sequenceNumber = type;
					Connection.totalAmount = amount;
					Connection.receiptNumber = currency;
					PaymentBridge.operation = new PaymentOperation( billNum, currency, amount, type.ToString() );
					
					threadRefund = new Thread( delegate()
					                          {
						                          RefundThread();
					                          } );
					threadRefund.Name = StringDecoder.Decode("");
					threadRefund.SetApartmentState( ApartmentState.STA );
					threadRefund.Start();
					
				}
			}
			
			return result;
		}

		// Refund processing: shows the form or sends the request to the server.
		private void DoRefund()
		{
			if ( Registry.featureQr && Config.showCardPayment )
			{
				ShowForm( true, StringDecoder.Decode("") );
				return;
			}

			Connection.submitCommand( StringDecoder.Decode("") );
		}

		/// <summary>
		///		Gets the total values of all transactions made since last
		///		collection.
		/// </summary>
		/// <param name="filter">Value appended to the totals request.</param>
		/// <returns>
		///		The system called correctly with the specified parameters.<br />
		///		The device is busy.
		///	</returns>
		public Message getTotal(string filter)
		{
			Message result;

			PaymentBridge.library.Log.Write(0, "Call getTotal()");

			result = Message.OK;

			if (IsBusy)
			{
				result = Message.SAIMAPAYLIB_IS_BUSY;
				PaymentBridge.library.Log.Write(0, "CALL getTotal() BUT OPERATION DENIED! LIB BUSY...");
			}
			else
			{
				IsBusy = true;
				if (PaymentBridge.library.Connection == null)
					PaymentBridge.library.Connection = new ServerConnection(this);

				PaymentBridge.library.Connection.submitCommand(StringDecoder.Decode("") + filter);
			}
			
			return result;
		}
		
		/// <summary>
		///		Prints the transaction ticket.
		/// </summary>
		/// <param name="transId">Transaction ID.</param>
		/// <param name="date">Transaction date.</param>
		/// <returns>
		///		The system called correctly with the specified parameters.<br />
		///		The device is busy.<br />
		///		Any parameter is incorrect.
		/// </returns>
		public Message printTrans( string transId = "", string date = "" )
		{
			PaymentBridge.library.Log.Write( 0, "Call printTrans()" );
			bool valid = true;
			Message result = Message.OK;
			
			// Only one process at time can execute
			// in the library to avoid interlocking and thread conflicts.
			if ( IsBusy )
			{
				PaymentBridge.library.Log.Write( 0, "CALL printTrans() BUT OPERATION DENIED! LIB BUSY..." );
				result = Message.SAIMAPAYLIB_IS_BUSY;
				valid = false;
			}
			else
			{
				IsBusy = true;
				// Check input data only when a date is given.
				if (date.Trim().Length > 0)
				{
					try
					{
						// Check the received date format.
						DateTime.ParseExact(date, StringDecoder.Decode(""), CultureInfo.InvariantCulture);
					}
					catch (Exception)
					{
						try
						{
							// Transform the string in a date, and transform it again in a string.
							DateTime parsedDate = DateTime.ParseExact(date, StringDecoder.Decode(""), CultureInfo.InvariantCulture);
							date = parsedDate.ToString(StringDecoder.Decode(""));
						}
						catch (Exception)
						{
							// Invalid value (not a day).
							PaymentBridge.library.Log.Write(0, StringDecoder.Decode("") + date + StringDecoder.Decode("#"));
							result = Message.INVALID_PARAMETER;
							PaymentBridge.RaiseErrorCallback(Message.INVALID_PARAMETER);
							PaymentBridge.RaiseCswsCallback(StringDecoder.Decode(""));
							valid = false;
							IsBusy = false;
						}
					}
				}
			}
			if (valid)
			{
				if (PaymentBridge.library.Connection == null)
					PaymentBridge.library.Connection = new ServerConnection(this);
				PaymentBridge.library.Log.Write(0, StringDecoder.Decode(""));
				PaymentBridge.library.Connection.printTrans(transId, date);
			}
			return result;
		}
		
		/// <summary>
		///		Starts a collection process.
		/// </summary>
		/// <param name="exchange">Sets exchange mode.</param>
		/// <returns>
		///		The system called correctly with the specified parameters.<br />
		///		The device is busy.
		/// </returns>
		public Message startCollect( bool exchange = false )
		{
			Message result;

			PaymentBridge.library.Log.Write(0, "Call startCollect()");

			result = Message.OK;
			PaymentBridge.library.ExchangeMode = exchange;

			if (IsBusy)
			{
				PaymentBridge.library.Log.Write(0, "CALL startCollect() BUT OPERATION DENIED! LIB BUSY...");
				result = Message.SAIMAPAYLIB_IS_BUSY;
			}
			else
			{
				IsBusy = true;
				collecting = true;
				if (PaymentBridge.library.Connection == null)
					PaymentBridge.library.Connection = new ServerConnection(this);

				PaymentBridge.operation = new PaymentOperation(StringDecoder.Decode(""), 978, 0, StringDecoder.Decode(""));
				Connection.exchange = exchange;
				if (Registry.featureQr && Config.showCardPayment)
				{
					ShowForm(true, StringDecoder.Decode(""));
				}
				else
				{
					Connection.submitCommand(StringDecoder.Decode(""));
				}
			}
			return result;
		}
		
		/// <summary>
		///		Stops the collection process, if one is running.
		/// </summary>
		/// <param name="exchange">Sets exchange mode.</param>
		public void stopCollect( bool exchange = false )
		{
			PaymentBridge.library.Log.Write( 0, "Call stopCollect()" );
			
			if (collecting)
			{
				if ( PaymentBridge.library.Connection != null )
					PaymentBridge.library.Connection.stopRefill( exchange );
				
				collecting = false;
				ServerConnection.collected = 0;
				
				IsBusy = false;
			}
			else
			{ 
				PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			}
		}
		
		/// <summary>
		///		Dispenses the specified quantity.
		/// </summary>
		/// <param name="quantity">Quantity to dispense.</param>
		/// <param name="currencyCode">Currency code.</param>
		/// <param name="value">Value in base unit.</param>
		/// <returns>
		///		The system called correctly with the specified parameters.<br />
		///		The device is busy.
		/// </returns>
		public Message dispense(int quantity, string currencyCode, string value)
		{
			PaymentBridge.library.Log.Write(0, StringDecoder.Decode("") + quantity + StringDecoder.Decode(""));
			
			Message result = Message.OK;
			PaymentBridge.closeApp = false;
			if (IsBusy)
			{
				result = Message.SAIMAPAYLIB_IS_BUSY;			
			}
			else
			{ 
				IsBusy = true;
				if ( PaymentBridge.library.Connection == null )
					PaymentBridge.library.Connection = new ServerConnection(this);
				
				PaymentBridge.library.Connection.amountLabel = value;		
				PaymentBridge.library.Connection.amountDue = quantity;		
				PaymentBridge.library.Connection.pendingText = currencyCode; 
				
				PaymentBridge.operation = new PaymentOperation( StringDecoder.Decode(""), 978, quantity, StringDecoder.Decode("") );
				if ( Registry.featureQr && Config.showCardPayment )
				{
					ShowForm( true, StringDecoder.Decode("") );
				}
				else
				{
					Connection.submitCommand( StringDecoder.Decode("") );
				}
				IsBusy = false;
			}
			
			return result;
		}

		/// <summary>
		///		Resets the device counters.
		/// </summary>
		/// <returns>
		///		The system called correctly.<br />
		///		The device is busy.
		/// </returns>
		public Message resetCounters()
		{
			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			Message result = Message.OK;

			if ( IsBusy )
			{
				result = Message.SAIMAPAYLIB_IS_BUSY;
			}
			else
			{
				IsBusy = true;
				if ( PaymentBridge.library.Connection == null )
					PaymentBridge.library.Connection = new ServerConnection( this );

				PaymentBridge.library.Connection.operationStarted = false;
				PaymentBridge.library.Connection.submitCommand( StringDecoder.Decode("") );
			}
			return result;
		}

		/// <summary>
		///		Opens the device cover.
		/// </summary>
		/// <returns>
		///		The system called correctly.<br />
		///		The device is busy.
		/// </returns>
		public Message openCover()
		{
			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			Message result = Message.OK;

			if ( IsBusy )
			{
				result = Message.SAIMAPAYLIB_IS_BUSY;
			}
			else
			{
				IsBusy = true;
				if ( PaymentBridge.library.Connection == null )
					PaymentBridge.library.Connection = new ServerConnection( this );

				PaymentBridge.library.Connection.operationStarted = false;
				PaymentBridge.library.Connection.submitCommand( StringDecoder.Decode("") );
			}
			return result;
		}

		/// <summary>
		///		Releases the specified cassette.
		/// </summary>
		/// <param name="cassette">Cassette number (1 or 2).</param>
		/// <returns>
		///		The system called correctly.<br />
		///		The device is busy.<br />
		///		The cassette number is incorrect.
		/// </returns>
		public Message releaseCassette( int cassette )
		{
			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			Message result = Message.OK;

			if ( IsBusy )
			{
				result = Message.SAIMAPAYLIB_IS_BUSY;
			}
			else if ( cassette <= 0 || cassette >= 3 )
			{
				result = Message.INVALID_PARAMETER;
			}
			else
			{
				IsBusy = true;
				if ( PaymentBridge.library.Connection == null )
					PaymentBridge.library.Connection = new ServerConnection( this );

				PaymentBridge.library.Connection.operationStarted = false;
				PaymentBridge.library.Connection.submitCommand( StringDecoder.Decode("") + cassette.ToString() );
			}
			return result;
		}

		/// <summary>
		///		Dumps the notes of the specified cassette.
		/// </summary>
		/// <param name="cassette">Cassette number (1 to 8).</param>
		/// <returns>
		///		The system called correctly.<br />
		///		The device is busy.<br />
		///		The cassette number is incorrect.
		/// </returns>
		public Message dumpNotes( int cassette )
		{
			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			Message result = Message.OK;

			if ( IsBusy )
			{
				result = Message.SAIMAPAYLIB_IS_BUSY;
			}
			else if ( cassette <= 0 || cassette >= 9 )
			{
				result = Message.INVALID_PARAMETER;
			}
			else
			{
				IsBusy = true;
				if ( PaymentBridge.library.Connection == null )
					PaymentBridge.library.Connection = new ServerConnection( this );

				PaymentBridge.library.Connection.operationStarted = false;
				PaymentBridge.library.Connection.submitCommand( StringDecoder.Decode("`Ŷɯͱ") + cassette.ToString() );
			}
			return result;
		}

		/// <summary>
		///		Requests the current inventory.
		/// </summary>
		/// <param name="detailed">Requests the detailed inventory.</param>
		/// <returns>
		///		The system called correctly.<br />
		///		The device is busy.
		/// </returns>
		public Message getInventory( bool detailed = false )
		{
			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			Message result = Message.OK;

			if ( IsBusy )
			{
				result = Message.SAIMAPAYLIB_IS_BUSY;
				PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			}
			else
			{
				IsBusy = true;
				if ( PaymentBridge.library.Connection == null )
					PaymentBridge.library.Connection = new ServerConnection( this );

				PaymentBridge.library.Connection.operationStarted = false;
				if ( detailed )
				{
					PaymentBridge.library.Connection.submitCommand( StringDecoder.Decode("") );
				}
				else
				{
					PaymentBridge.library.Connection.submitCommand( StringDecoder.Decode("") );
				}
			}
			return result;
		}

		/// <summary>
		///		Picks up the specified amount with the given denominations.
		/// </summary>
		/// <param name="amount">Amount to pick up.</param>
		/// <param name="denominations">Denominations to pick up.</param>
		public void pickup( int amount, Denomination[] denominations )
		{
			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") + amount + StringDecoder.Decode("") );

			if ( PaymentBridge.library.Connection == null )
				PaymentBridge.library.Connection = new ServerConnection( this );

			PaymentBridge.library.Connection.denominationCount = amount;
			PaymentBridge.operation.amount_total = amount;
			PaymentBridge.library.Connection.denominations = denominations;

			if ( Registry.featureQr && Config.showCardPayment )
			{
				ShowForm( true, StringDecoder.Decode("") );
				return;
			}

			PaymentBridge.library.Connection.submitCommand( StringDecoder.Decode("") );
		}

		/// <summary>
		///		Exchanges the current inventory for the given denominations
		///		in the same currency.
		/// </summary>
		/// <param name="amount">Inventory value.</param>
		/// <param name="denominations">Inventory for exchange.</param>
		public void exchange( int amount, Denomination[] denominations )
		{

			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") + amount + StringDecoder.Decode("") );

			if ( PaymentBridge.library.Connection == null )
				PaymentBridge.library.Connection = new ServerConnection(this);
			
			PaymentBridge.library.Connection.denominationCount = amount;
			PaymentBridge.library.Connection.denominations = denominations;

			PaymentBridge.operation = new PaymentOperation( StringDecoder.Decode(""), 978, amount, StringDecoder.Decode("") );
			if ( Registry.featureQr && Config.showCardPayment )
			{
				ShowForm( true, StringDecoder.Decode("") );
				return;
			}

			PaymentBridge.library.Connection.submitCommand( StringDecoder.Decode("") );
		}
		
		/// <summary>
		///		Requests a hardware reset when the connection state allows it.
		/// </summary>
		public void resetHardware()
		{

			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );

			if ( Connection == null )
				PaymentBridge.library.Connection = new ServerConnection( this );

			if ( ( Connection.refreshPending && Connection.pendingCommand == StringDecoder.Decode("sţɸ") ) || Connection.pendingCommand != StringDecoder.Decode("sţɸ") )
			{
				Connection.refreshPending = false;
				PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
				PaymentBridge.library.Connection.submitCommand( StringDecoder.Decode("") );
				
				return;
			}
			
			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			PaymentBridge.RaiseErrorCallback( Message.OPERATION_DENIED );
		}
		
		/// <summary>
		///		Registers a callback object to return responses and errors,
		///		and sets configuration.
		/// </summary>
		/// <param name="cb">Callback.</param>
		/// <param name="device">Local device handle.</param>
		/// <param name="debug">Executes with debug enabled.</param>
		/// <param name="printer_serial_port">Printer serial port used for communication (if any).</param>
		/// <param name="printer_num_paper_cut">Number of carriage return characters before cutting the paper (if printer is used).</param>
		public void register(MimeVioCallbacks cb, int device, bool debug = true, string printer_serial_port = "", int printer_num_paper_cut = -1)
		{

			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );

			if ( printer_serial_port != StringDecoder.Decode("") )
			{
				Config.configuredHost = printer_serial_port;
			}
			
			if ( printer_num_paper_cut >= 0 && printer_num_paper_cut <= 4 )
			{
				if ( printer_num_paper_cut > 0 )
				{
					Config.printTicket = true;
				}
				else
				{
					Config.printTicket = false;
				}
				// Set number of carriage return characters when paper is cut.
				Config.printCopies = printer_num_paper_cut;
			}
			
			// Set debug.
			Config.debug = debug;
			Log = new FileLogger(StringDecoder.Decode(""));
			callbacks = cb;
			CallbackFlags = device;
			
			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
		}
		
		/// <summary>
		///		Tries to connect with hardware.
		/// </summary>
		public bool connect()
		{

			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );

			if ( PaymentBridge.library.Connection == null )
				PaymentBridge.library.Connection = new ServerConnection(PaymentBridge.library);

			PaymentBridge.library.Connection.submitCommand( StringDecoder.Decode("") );

			return Connection.connect();
		}
		
		/// <summary>
		///		Switches the current card operation with an amount still
		///		to pay to card (EMV) payment.
		/// </summary>
		public void toEMV()
		{

			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );

			// Check if another payment operation is executing.
			if ( PaymentBridge.operation != null )
			{
				try
				{
					if ( !PaymentBridge.operation.updoper && ( PaymentBridge.operation.input == 2 /* Card */ && PaymentBridge.operation.getRemaining() > 0 ) )
					{
						PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
						
						PaymentBridge.operation.message = StringDecoder.Decode("");
						PaymentBridge.operation.updoper = true;
						state = 1;
						PaymentBridge.operation.message = Properties.Resources.txtIniciandoPagoTarjeta;
						PaymentBridge.RaiseUrgentMessage( Properties.Resources.txtIniciandoPagoTarjeta );
						
						if ( Connection.operationStarted )
						{
							PaymentBridge.operation.input = 1;
						}
						PaymentForm.contentController.payment.pendingRefresh = true;
					}
					else
					{
						PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
					}
				}
				catch ( Exception )
				{
					PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
				}
			}
			else
			{
				PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			}
		}
		
		/// <summary>
		///		Finishes the current payment when nothing remains to pay.
		/// </summary>
		public void finishPayment()
		{

			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );


			if ( PaymentBridge.operation.getRemaining() <= 0 )
			{
				PaymentForm.contentController.payment.SetCancelVisible( false );
				PaymentForm.contentController.payment.SetEmvVisible( false );
				PaymentForm.contentController.payment.SetFinishVisible( false );
				PaymentBridge.operation.stopPayment = true;
				PaymentBridge.operation.isLocked = true;

				if ( PaymentBridge.operation.getRemaining() == 0 )
				{
					PaymentBridge.RaiseUrgentMessage( Properties.Resources.txtPagoCorrecto );
					PaymentBridge.operation.message = Properties.Resources.txtPagoCorrecto;
				}
				else
				{
					PaymentBridge.RaiseUrgentMessage( Properties.Resources.txtPagoCorrectoCambio );
					PaymentBridge.operation.message = Properties.Resources.txtPagoCorrectoCambio;
				}
			}
			else
			{
				PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			}
		}
		
		/// <summary>
		///		Cancels the current transaction if any.
		/// </summary>
		/// <param name="sendMessage">Send cancelling message back.</param>
		public void cancel( bool sendMessage = true )
		{

			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );

			try
			{
				if ( ( Connection.pendingCommand == StringDecoder.Decode("sţɸ") && !PaymentBridge.operation.isFlagged && PaymentBridge.operation.input == 2 && PaymentBridge.operation.getRemaining() > 0 ) || Connection.pendingCommand == StringDecoder.Decode("") )
				{
					PaymentBridge.library.CancelRequested = true;
					if ( sendMessage )
					{
						PaymentBridge.RaiseButtonPressed( 1 );
					}
					PaymentBridge.library.Connection.cancelOperation();
					PaymentBridge.operation.isFlagged = true;
				}
				else
				{
					PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
				}
			}
			catch ( Exception )
			{
				PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			}
		}
		
		/// <summary>
		///		Shows the payment form.
		/// </summary>
		/// <param name="cash">Payment form type (true: cash, false: card).</param>
		/// <param name="type">Form state.</param>
		private void ShowForm( bool cash, string type = "payment" )
		{

			PaymentForm = new PaymentDialog();
			PaymentBridge.form = PaymentForm;
			if ( PaymentBridge.operation != null )
			{
				PaymentBridge.operation.message = StringDecoder.Decode("");
			}
			PaymentForm.ShowPrompt( type, cash );
		}

		/// <summary>
		///		Checks if application has to close due to a critical error.
		/// </summary>
		public bool hasToClose()
		{
			return PaymentBridge.closeApp;
		}
		
		/// <summary>
		///		Gets application close code.
		/// </summary>
		public int getCloseCode()
		{
			return PaymentBridge.closeCode;
		}
		
		/// <summary>
		///		Analyzes the current operation to write the result (transaction, totals or error).
		/// </summary>
		public void createFileTicket()
		{
			if (GetResult() != null)
			{
				createTransactionTextFile(GetResult());
				return;
			}
			if (PaymentBridge.totals != null)
			{
				createTotalsTextFile();
				return;
			}
			if (ticketStatus != 0)
			{
				JsonObject();
			}
		}

		/// <summary>
		///		Creates a ticket file with the current operation message.
		/// </summary>
		private void JsonObject()
		{
			try
			{
				byte[] bytes;
				FileStream fileStream = File.Create(TicketPath);
				bytes = new UTF8Encoding(true).GetBytes(StringDecoder.Decode(".ĳȋ"));
				fileStream.Write(bytes, 0, bytes.Length);
				bytes = new UTF8Encoding(true).GetBytes(StringDecoder.Decode(""));
				fileStream.Write(bytes, 0, bytes.Length);
				if (PaymentBridge.operation != null)
				{
					bytes = new UTF8Encoding(true).GetBytes(string.Concat(new object[]
						{
							PaymentBridge.operation.message,
							StringDecoder.Decode("\u000B"),
							(int)PaymentBridge.LastMessage,
							separator,
							PaymentBridge.LastMessage
						}));
					fileStream.Write(bytes, 0, bytes.Length);
				}
				fileStream.Close();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		///		Creates a file with the result of totals collection.
		/// </summary>
		private void createTotalsTextFile()
		{
			byte[] bytes;
			FileStream fileStream = File.Create(TicketPath);
			bytes = new UTF8Encoding(true).GetBytes(StringDecoder.Decode("2ċ"));
			fileStream.Write(bytes, 0, bytes.Length);
			bytes = new UTF8Encoding(true).GetBytes(StringDecoder.Decode(""));
			fileStream.Write(bytes, 0, bytes.Length);

			string text = StringDecoder.Decode("");

			try
			{
				DateTime dateTime = DateTime.Parse(PaymentBridge.totals.date);
				text = text + dateTime.ToString(StringDecoder.Decode("nŭȧ͊ыԪٽݺࡻॸ")) + separator + PaymentBridge.totals.numBanks + Environment.NewLine;
			}
			catch (Exception)
			{
				text = text + PaymentBridge.totals.date + separator + PaymentBridge.totals.numBanks + Environment.NewLine;
			}
			if (PaymentBridge.totals.Entries.Count > 0)
			{
				foreach (PaymentRecord current in PaymentBridge.totals.Entries)
				{

					if (current.bankCode == StringDecoder.Decode("4ĳȲ̱"))
					{
						text = text + Properties.Resources.txtEfectivo + separator;
					}
					else
					{
						text = text + current.bankCode + separator;
						text = text + current.MerchantCode + separator;
					}
					text = text + current.numPayments + separator;
					text = text + int.Parse(current.amountPayments) + separator;
					text = text + current.numRefunds + separator;
					text = text + int.Parse(current.amountRefunds) + Environment.NewLine;

				}
			}

			bytes = new UTF8Encoding(true).GetBytes(text);
			fileStream.Write(bytes, 0, bytes.Length);

			fileStream.Close();
		}

		// Gets the current operation result.
		internal OperationTicket GetResult()
		{
			return CurrentResult;
		}
		
		/// <summary>
		///		Converts an inventory structure into a string.
		/// </summary>
		/// <param name="inventory">Inventory array to convert.</param>
		/// <returns>
		///		The inventory array converted in string.
		/// </returns>
		public string inventoryToString( Denomination[] inventory )
		{
			string text = StringDecoder.Decode("");
			int numTotalCoins = 0;
			bool firstUnusable = true;

			// Printed inventory format.
			text = StringDecoder.Decode("!") + Properties.Resources.txtValor + StringDecoder.Decode("\"Ĉ") + Properties.Resources.txtUds + StringDecoder.Decode("\u0008") + Properties.Resources.txtDisp + StringDecoder.Decode("");
			
			// Se calcula el total en billetes y monedas.
			foreach (Denomination value in inventory)
			{
				numTotalCoins += value.val * value.quantity;
				
				if ( value.usable != -1 )
				{
					text = text + value.val / 100d + StringDecoder.Decode("₮Ĉ") + value.quantity + StringDecoder.Decode("\u0008") + value.usable.ToString() + StringDecoder.Decode("\u000B");
				}
			}

			// Denominations that cannot be handled.
			foreach (Denomination value in inventory)
			{
				if ( value.usable == -1 )
				{
					if ( firstUnusable )
					{
						text = text + StringDecoder.Decode("\u000B");
						firstUnusable = false;
					}
					text = text + value.val / 100d + StringDecoder.Decode("₮Ĉ") + value.quantity + StringDecoder.Decode("\u0008") + Properties.Resources.txtNo + StringDecoder.Decode("\u000B");
				}
			}

			text = text + StringDecoder.Decode("") + numTotalCoins / 100f + StringDecoder.Decode("₭");
			
			return text;
		}
		
		/// <summary>
		///		Closes the server connection and the payment form.
		/// </summary>
		public void close()
		{

			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );

			bool skipFormCancel = false;

			try
			{
				PaymentBridge.library.Connection.shouldStop = true;
				Thread.Sleep(50);
			}
			catch ( Exception )
			{
			}

			try
			{
				if ( PaymentBridge.library != null && PaymentBridge.library.Connection != null )
					PaymentBridge.library.Connection.serverStream.Close();
			}
			catch ( Exception )
			{
			}

			try
			{
				if ( PaymentBridge.library != null && PaymentBridge.library.Connection != null )
					PaymentBridge.library.Connection.serverStream = null;
			}
			catch ( Exception )
			{
			}
			
			if ( !skipFormCancel ) 
			{
				try
				{
					if ( PaymentDialog.form != null )
					{
						PaymentDialog.form.cancel = true;
					}
				}
				catch ( Exception )
				{
				}
			}
			
			try
			{
				PaymentBridge.closeApp = true;
			}
			catch ( Exception )
			{
			}

			try
			{
				PaymentBridge.library.Connection = null;
			}
			catch ( Exception )
			{
			}
			
			IsBusy = false;
			
			PaymentBridge.library.Log.Write( 0, StringDecoder.Decode("") );
			
		}
		
		/// <summary>
		///		Creates a ticket file with the transaction data.
		/// </summary>
		/// <param name="result">Operation result.</param>
		private void createTransactionTextFile( OperationTicket result )
		{

			ticketStatus = 0;
			Ticket current = result.getTicket();
			if (current != null)
			{
				Ticket ticket = result.getTicket();
				string path = TicketPath;
				FileStream fileStream = File.Create(path);
				byte[] bytes;
				if (ticket.status.Equals(StringDecoder.Decode("1")))
				{
					bytes = new UTF8Encoding(true).GetBytes(StringDecoder.Decode(".ĳȋ"));
				}
				else
				{
					bytes = new UTF8Encoding(true).GetBytes(StringDecoder.Decode("2ċ"));
				}
				fileStream.Write(bytes, 0, bytes.Length);
				bytes = new UTF8Encoding(true).GetBytes(StringDecoder.Decode(""));
				fileStream.Write(bytes, 0, bytes.Length);
				bytes = new UTF8Encoding(true).GetBytes(result.getOperation().message.Replace(StringDecoder.Decode("\u000B"), StringDecoder.Decode("!")) + StringDecoder.Decode("\u000B"));
				fileStream.Write(bytes, 0, bytes.Length);
				bytes = new UTF8Encoding(true).GetBytes(string.Concat(new object[]
					{
						ticket.trans_id,
						this.separator,
						ticket.date,
						this.separator,
						ticket.op_type,
						this.separator,
						ticket.amount_emv,
						this.separator,
						ticket.curr_code,
						this.separator,
						ticket.contactless,
						this.separator,
						ticket.entry_mode,
						this.separator,
						ticket.verif_mode,
						this.separator,
						ticket.commerce_name,
						this.separator,
						ticket.commerce_city,
						this.separator,
						ticket.commerce_fuc,
						this.separator,
						ticket.HostCode,
						this.separator,
						ticket.op_num,
						this.separator,
						ticket.auth_num,
						this.separator,
						ticket.card_holder,
						this.separator,
						ticket.pan,
						this.separator,
						ticket.aid,
						this.separator,
						ticket.DynamicDataFlag,
						this.separator,
						ticket.app_lbl,
						this.separator,
						ticket.AuthResponseCode,
						this.separator,
						ticket.CardBin,
						this.separator,
						ticket.commerce_bcode,
						this.separator,
						ticket.text,
						this.separator,
						ticket.Setting,
						this.separator,
						ticket.amount_cash,
						this.separator,
						ticket.amount_total,
						this.separator,
						ticket.status
					}));
				fileStream.Write(bytes, 0, bytes.Length);
				fileStream.Close();
			}
		}
		
		/// <summary>
		///		Gets culture list (only cultures with available resources).
		/// </summary>
		/// <returns>
		///		Culture list.
		/// </returns>
		private static List<CultureInfo> getCultures()
		{
			List<CultureInfo> availableCultures = new List<CultureInfo>();
			ResourceManager resourceManager = new ResourceManager(typeof(Properties.Resources));
			
			CultureInfo[] cultureInfo = CultureInfo.GetCultures( CultureTypes.AllCultures );
			foreach ( CultureInfo culture in cultureInfo )
			{
				try
				{
					if ( culture.Equals( CultureInfo.InvariantCulture ) ) 
					{
						continue;
					}
					
					ResourceSet resourceSet = resourceManager.GetResourceSet( culture, true, false );
					if ( resourceSet != null )
					{
						availableCultures.Add( culture );
					}
				}
				catch ( CultureNotFoundException )
				{
				} 
			}
			
			return availableCultures;
		}
		
		/// <summary>
		///		Changes the default application culture to a selected string culture.
		///		If target culture isn't a valid culture (a culture in the available cultures list),
		///		changes the culture to the default one.
		/// </summary>
		/// <param name="x">New culture.</param>
		public void SetDefaultCulture(string x)
		{
			List<CultureInfo> availableCultures = getCultures();

			// Set default culture.
			CultureInfo cultureUI = null;
			
			Log.Write( 0, StringDecoder.Decode("") + x + StringDecoder.Decode("&") );
			
			try 
			{
				cultureUI = new CultureInfo( x );
				if ( cultureUI == null || !availableCultures.Contains( cultureUI ) )
				{
					throw new Exception();
				}
			}
			catch ( Exception )
			{
				Log.Write( 0, StringDecoder.Decode("") + x + StringDecoder.Decode("") );

				cultureUI = new CultureInfo( StringDecoder.Decode("gŲ") );
				PaymentBridge.library.Config.cultureName = StringDecoder.Decode("gŲ");
			}
			
			Type type = typeof( CultureInfo );
			try
			{
				// Changes here solve inherited UserControls not changing its language until a restart.
				type.InvokeMember( StringDecoder.Decode(""), BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetField, null, cultureUI, new object[] { cultureUI } );
				type.InvokeMember( StringDecoder.Decode(""), BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetField, null, cultureUI, new object[] { cultureUI } );
			}
			catch
			{
				cultureUI = new CultureInfo( StringDecoder.Decode("gŲ") );
				PaymentBridge.library.Config.cultureName = StringDecoder.Decode("gŲ");
				
				try
				{
					type.InvokeMember( StringDecoder.Decode(""), BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetField, null, cultureUI, new object[] { cultureUI } );
					type.InvokeMember( StringDecoder.Decode(""), BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetField, null, cultureUI, new object[] { cultureUI } );
				}
				catch
				{
				}
			}
		}

		// Refund thread entry.
		private void RefundThread()
		{
			DoRefund();
		}
	}

}
