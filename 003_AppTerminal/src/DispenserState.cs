/*
 * Tracks a dispense state: four integers, Type, Input, Currency and Amount, plus a DenominationSet
 * inventory. The integer accessors and Reset lock one static object shared by all instances, while
 * the inventory accessors take no lock. Construction and Reset leave the same state: integers at
 * zero and a newly constructed DenominationSet.
 */
using System;
using System.Management;
using System.Resources;
namespace App.Terminal
{
	internal class DispenserState
	{
		private static object syncRoot;
		private DenominationSet inventoryValue;
		private int type;
		private int input;
		private int currency;
		private int amount;
		internal DenominationSet inventory
		{
			get
			{
				return this.inventoryValue;
			}
			set
			{
				this.inventoryValue = value;
			}
		}
		internal int Type
		{
			get
			{
				lock (DispenserState.syncRoot)
				{
					return this.type;
				}
			}
			set
			{
				lock (DispenserState.syncRoot)
				{
					this.type = value;
				}
			}
		}
		internal int Input
		{
			get
			{
				lock (DispenserState.syncRoot)
				{
					return this.input;
				}
			}
			set
			{
				lock (DispenserState.syncRoot)
				{
					this.input = value;
				}
			}
		}
		internal int Currency
		{
			get
			{
				lock (DispenserState.syncRoot)
				{
					return this.currency;
				}
			}
			set
			{
				lock (DispenserState.syncRoot)
				{
					this.currency = value;
				}
			}
		}
		internal int Amount
		{
			get
			{
				lock (DispenserState.syncRoot)
				{
					return this.amount;
				}
			}
			set
			{
				lock (DispenserState.syncRoot)
				{
					this.amount = value;
				}
			}
		}
		internal void Reset()
		{
			lock (DispenserState.syncRoot)
			{
				this.type = 0;
				this.currency = 0;
				this.input = 0;
				this.amount = 0;
				// Reset replaces the inventory with a new object rather than changing the old one,
				// so a caller still holding the old set is not affected.
				this.inventoryValue = new DenominationSet();
			}
		}
		internal object ShallowCopy()
		{
			// The copy gets the same DenominationSet reference as the source, so changing that set
			// through either object shows in both.
			return base.MemberwiseClone();
		}
		internal DispenserState()
		{
			this.type = 0;
			this.currency = 0;
			this.input = 0;
			this.amount = 0;
			this.inventoryValue = new DenominationSet();
		}
		static DispenserState()
		{
			DispenserState.syncRoot = new object();
		}
	}
}
