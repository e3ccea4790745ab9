/*
 * Keeps the running totals and status of a transaction and renders them as JSON or as text. Most
 * accessors, ToJson, ToText and Reset lock one static object shared by every instance, so a render
 * never interleaves with a locked write. Info and CashInput are read and written without that
 * lock. Construction and Reset produce the same state: amounts and flags at zero, status and
 * message set from StringDecoder.Decode, and Info null.
 */
using System.Management;
using System.Resources;
namespace App.Terminal
{
	internal class TransactionState
	{
		/// <summary>
		/// Static, so one lock serializes access across all TransactionState objects, not just
		/// within one instance.
		/// </summary>
		private static object syncRoot;
		private Newtonsoft.Json.Linq.JToken info;
		private int amountCashDispense;
		private int amountEmvDispense;
		private int amountCash;
		private int amountEmv;
		private int amountTotal;
		private string statusValue;
		private string message;
		/// <summary>
		/// HasScreen, HasEmv and HasCash are integers, zero after Reset; nothing here limits them
		/// to zero or one.
		/// </summary>
		private int hasScreen;
		private int hasEmv;
		private int hasCash;
		private int cashInput;
		internal Newtonsoft.Json.Linq.JToken Info
		{
			get
			{
				return this.info;
			}
			set
			{
				this.info = value;
			}
		}
		internal int AmountCashDispense
		{
			get
			{
				lock (TransactionState.syncRoot)
				{
					return this.amountCashDispense;
				}
			}
			set
			{
				lock (TransactionState.syncRoot)
				{
					this.amountCashDispense = value;
				}
			}
		}
		internal int AmountEmvDispense
		{
			get
			{
				lock (TransactionState.syncRoot)
				{
					return this.amountEmvDispense;
				}
			}
			set
			{
				lock (TransactionState.syncRoot)
				{
					this.amountEmvDispense = value;
				}
			}
		}
		internal int AmountCash
		{
			get
			{
				lock (TransactionState.syncRoot)
				{
					return this.amountCash;
				}
			}
			set
			{
				lock (TransactionState.syncRoot)
				{
					this.amountCash = value;
				}
			}
		}
		internal int AmountEmv
		{
			get
			{
				lock (TransactionState.syncRoot)
				{
					return this.amountEmv;
				}
			}
			set
			{
				lock (TransactionState.syncRoot)
				{
					this.amountEmv = value;
				}
			}
		}
		internal int AmountTotal
		{
			get
			{
				lock (TransactionState.syncRoot)
				{
					return this.amountTotal;
				}
			}
			set
			{
				lock (TransactionState.syncRoot)
				{
					this.amountTotal = value;
				}
			}
		}
		internal string status
		{
			get
			{
				lock (TransactionState.syncRoot)
				{
					return this.statusValue;
				}
			}
			set
			{
				lock (TransactionState.syncRoot)
				{
					this.statusValue = value;
				}
			}
		}
		internal string Msg
		{
			get
			{
				lock (TransactionState.syncRoot)
				{
					return this.message;
				}
			}
			set
			{
				lock (TransactionState.syncRoot)
				{
					this.message = value;
				}
			}
		}
		internal int HasScreen
		{
			get
			{
				lock (TransactionState.syncRoot)
				{
					return this.hasScreen;
				}
			}
			set
			{
				lock (TransactionState.syncRoot)
				{
					this.hasScreen = value;
				}
			}
		}
		internal int HasEmv
		{
			get
			{
				lock (TransactionState.syncRoot)
				{
					return this.hasEmv;
				}
			}
			set
			{
				lock (TransactionState.syncRoot)
				{
					this.hasEmv = value;
				}
			}
		}
		internal int HasCash
		{
			get
			{
				lock (TransactionState.syncRoot)
				{
					return this.hasCash;
				}
			}
			set
			{
				lock (TransactionState.syncRoot)
				{
					this.hasCash = value;
				}
			}
		}
		public int CashInput
		{
			get
			{
				return this.cashInput;
			}
			set
			{
				this.cashInput = value;
			}
		}
		static TransactionState()
		{
			TransactionState.syncRoot = new object();
		}
		internal Newtonsoft.Json.Linq.JToken ToJson()
		{
			string t;
			// The string is built inside the lock but parsed after the lock is released, so
			// parsing time does not hold up other threads.
			lock (TransactionState.syncRoot)
			{
				// JavaScriptStringEncode escapes characters such as quotes and backslashes, so a
				// message like Paper "low" is inserted as Paper \"low\" and does not break the
				// text handed to JToken.Parse. Integers go in through ToString, so an amountCash
				// of 1500 appears as 1500.
				t = StringDecoder.Decode("Ȩ") + this.amountCash.ToString() + StringDecoder.Decode("밨") + this.amountEmv.ToString() + StringDecoder.Decode("ȡ") + this.amountCashDispense.ToString() + StringDecoder.Decode("Ȧ") + this.amountEmvDispense.ToString() + StringDecoder.Decode("") + this.amountTotal.ToString() + StringDecoder.Decode("") + System.Web.HttpUtility.JavaScriptStringEncode(this.status) + StringDecoder.Decode("") + System.Web.HttpUtility.JavaScriptStringEncode(this.message) + StringDecoder.Decode("") + this.hasCash.ToString() + StringDecoder.Decode("") + this.hasEmv.ToString() + StringDecoder.Decode("") + this.hasScreen.ToString() + StringDecoder.Decode("") + this.cashInput.ToString() + StringDecoder.Decode("̦");
			}
			// JToken.Parse throws a JsonReaderException if the assembled text is not valid JSON.
			return Newtonsoft.Json.Linq.JToken.Parse(t);
		}
		internal string ToText()
		{
			lock (TransactionState.syncRoot)
			{
				// Uses the same fragments and order as ToJson but inserts status and message
				// without escaping, so a quote in a message appears as typed; a null status or
				// message adds nothing, because string concatenation treats null as empty.
				return StringDecoder.Decode("Ȩ") + this.amountCash.ToString() + StringDecoder.Decode("밨") + this.amountEmv.ToString() + StringDecoder.Decode("ȡ") + this.amountCashDispense.ToString() + StringDecoder.Decode("Ȧ") + this.amountEmvDispense.ToString() + StringDecoder.Decode("") + this.amountTotal.ToString() + StringDecoder.Decode("") + this.status + StringDecoder.Decode("") + this.message + StringDecoder.Decode("") + this.hasCash.ToString() + StringDecoder.Decode("") + this.hasEmv.ToString() + StringDecoder.Decode("") + this.hasScreen.ToString() + StringDecoder.Decode("") + this.cashInput.ToString();
			}
		}
		internal object ShallowCopy()
		{
			// The copy shares the Info token with the source, so edits made to that JToken through
			// either object show in both.
			return base.MemberwiseClone();
		}
		internal void Reset()
		{
			lock (TransactionState.syncRoot)
			{
				this.amountCash = 0;
				this.amountEmv = 0;
				this.amountTotal = 0;
				this.amountCashDispense = 0;
				this.amountEmvDispense = 0;
				this.hasCash = 0;
				this.cashInput = 0;
				this.hasEmv = 0;
				this.hasScreen = 0;
				this.statusValue = StringDecoder.Decode("৭");
				this.message = StringDecoder.Decode("࠭");
				// Info is set to null rather than emptied, so code that reads Info after Reset
				// gets null.
				this.info = null;
			}
		}
		internal TransactionState()
		{
			this.amountCash = 0;
			this.amountEmv = 0;
			this.amountTotal = 0;
			this.amountCashDispense = 0;
			this.amountEmvDispense = 0;
			this.hasCash = 0;
			this.cashInput = 0;
			this.hasEmv = 0;
			this.hasScreen = 0;
			this.statusValue = StringDecoder.Decode("৭");
			this.message = StringDecoder.Decode("࠭");
			this.info = null;
		}
	}
}
