/*
 * Records one transaction as plain values with no locking: type, input, amount, print and currency
 * integers, an auto-exchange flag, and date, transaction and bill-number strings. The constructor
 * and Reset set identical defaults, with AutoExchange true, integers at zero and the strings taken
 * from StringDecoder.Decode, so a reset record matches a new one.
 */
using System;
using System.Management;
using System.Resources;
namespace App.Terminal
{
	internal class TransactionRecord : ICloneable
	{
		private int type;
		private int input;
		private bool autoExchange;
		private int amount;
		private string date;
		private string transNt;
		private string billNumber;
		private int print;
		private int currency;
		internal int Type
		{
			get
			{
				return this.type;
			}
			set
			{
				this.type = value;
			}
		}
		internal int Input
		{
			get
			{
				return this.input;
			}
			set
			{
				this.input = value;
			}
		}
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
		internal int Amount
		{
			get
			{
				return this.amount;
			}
			set
			{
				this.amount = value;
			}
		}
		internal string Date
		{
			get
			{
				return this.date;
			}
			set
			{
				this.date = value;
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
		internal int Print
		{
			get
			{
				return this.print;
			}
			set
			{
				this.print = value;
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
		public object Clone()
		{
			// MemberwiseClone copies the integers and the flag by value and shares the string
			// references; because .NET strings are immutable, assigning a new string on the clone
			// leaves the source unchanged.
			return base.MemberwiseClone();
		}
		internal void Reset()
		{
			this.autoExchange = true;
			this.type = 0;
			this.input = 0;
			this.amount = 0;
			this.date = StringDecoder.Decode("࠯");
			this.transNt = StringDecoder.Decode("ࡶ");
			this.billNumber = StringDecoder.Decode("ࡷ");
			this.currency = 0;
			this.print = 0;
		}
		public TransactionRecord()
		{
			this.autoExchange = true;
			this.type = 0;
			this.input = 0;
			this.amount = 0;
			this.date = StringDecoder.Decode("࠯");
			this.transNt = StringDecoder.Decode("ࡶ");
			this.billNumber = StringDecoder.Decode("ࡷ");
			this.currency = 0;
			this.print = 0;
		}
	}
}
