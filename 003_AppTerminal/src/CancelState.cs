/*
 * Stores one integer, cancel, with no locking; it is zero after construction and again after
 * Reset.
 */
using System.Management;
using System.Resources;
namespace App.Terminal
{
	internal class CancelState
	{
		private int cancelValue;
		internal int cancel
		{
			get
			{
				return this.cancelValue;
			}
			set
			{
				this.cancelValue = value;
			}
		}
		internal void Reset()
		{
			this.cancelValue = 0;
		}
		internal CancelState()
		{
			this.cancelValue = 0;
		}
	}
}
