/*
 * Holds three integers, Id, Action and ActionType, that start at zero and return to zero on Reset.
 * Action, ActionType and Reset lock one static object shared by every instance, so access to any
 * ActionRecord waits on all others, while Id's accessors take no lock.
 */
using System;
using System.Management;
using System.Resources;
namespace App.Terminal
{
	internal class ActionRecord
	{
		private static object syncRoot;
		private int id;
		private int action;
		private int actionType;
		internal int Id
		{
			get
			{
				return this.id;
			}
			set
			{
				this.id = value;
			}
		}
		internal int Action
		{
			get
			{
				lock (ActionRecord.syncRoot)
				{
					return this.action;
				}
			}
			set
			{
				lock (ActionRecord.syncRoot)
				{
					this.action = value;
				}
			}
		}
		internal int ActionType
		{
			get
			{
				lock (ActionRecord.syncRoot)
				{
					return this.actionType;
				}
			}
			set
			{
				lock (ActionRecord.syncRoot)
				{
					this.actionType = value;
				}
			}
		}
		internal void Reset()
		{
			lock (ActionRecord.syncRoot)
			{
				this.action = 0;
				this.actionType = 0;
				this.id = 0;
			}
		}
		internal object ShallowCopy()
		{
			// MemberwiseClone copies all three integers by value, so later changes to the copy
			// leave the source unchanged.
			return base.MemberwiseClone();
		}
		internal ActionRecord()
		{
			this.action = 0;
			this.actionType = 0;
			this.id = 0;
		}
		static ActionRecord()
		{
			ActionRecord.syncRoot = new object();
		}
	}
}
