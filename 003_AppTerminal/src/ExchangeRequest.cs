/*
 * Carries the data of one exchange request: a flag, four separate amounts, three strings and a
 * currency code, all behind plain accessors with no locking. Reset and the constructor give the
 * same starting state, with AutoExchange true, numbers at zero and the strings set from
 * StringDecoder.Decode.
 */
using System.Management;
using System.Resources;
namespace App.Terminal
{
	internal class ExchangeRequest
	{
		private bool autoExchange;
		private int amountTotal;
		private int amountCash;
		private int amountDispense;
		private int amountEmv;
		private string transNt;
		private string dateValue;
		private string billNumber;
		private int currency;
		internal bool AutoExchange
		{
			get
			{
				return this.autoExchange;
			}
			set
			{
				this.autoExchange = value;
			}
		}
		/// <summary>
		/// The four amount properties are stored independently; no setter checks how they relate,
		/// such as whether cash and EMV add up to the total.
		/// </summary>
		internal int AmountTotal
		{
			get
			{
				return this.amountTotal;
			}
			set
			{
				this.amountTotal = value;
			}
		}
		internal int AmountCash
		{
			get
			{
				return this.amountCash;
			}
			set
			{
				this.amountCash = value;
			}
		}
		internal int AmountDispense
		{
			get
			{
				return this.amountDispense;
			}
			set
			{
				this.amountDispense = value;
			}
		}
		internal int AmountEmv
		{
			get
			{
				return this.amountEmv;
			}
			set
			{
				this.amountEmv = value;
			}
		}
		internal string TransNt
		{
			get
			{
				return this.transNt;
			}
			set
			{
				this.transNt = value;
			}
		}
		internal string date
		{
			get
			{
				return this.dateValue;
			}
			set
			{
				this.dateValue = value;
			}
		}
		internal string BillNumber
		{
			get
			{
				return this.billNumber;
			}
			set
			{
				this.billNumber = value;
			}
		}
		internal int Currency
		{
			get
			{
				return this.currency;
			}
			set
			{
				this.currency = value;
			}
		}
		internal void Reset()
		{
			// AutoExchange goes back to true, not false, matching the constructor.
			this.autoExchange = true;
			this.amountCash = 0;
			this.amountDispense = 0;
			this.amountTotal = 0;
			this.amountEmv = 0;
			this.transNt = StringDecoder.Decode("ࢹ");
			this.dateValue = StringDecoder.Decode("ࢾ");
			this.billNumber = StringDecoder.Decode("ࡿ");
			this.currency = 0;
		}
		public ExchangeRequest()
		{
			// amountEmv is not assigned here, but int fields start at zero, so a new object
			// matches one after Reset.
			this.autoExchange = true;
			this.amountCash = 0;
			this.amountDispense = 0;
			this.amountTotal = 0;
			this.transNt = StringDecoder.Decode("ࢹ");
			this.dateValue = StringDecoder.Decode("ࢾ");
			this.billNumber = StringDecoder.Decode("ࡿ");
			this.currency = 0;
		}
	}
}
