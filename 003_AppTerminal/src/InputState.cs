/*
 * Holds an integer Input, guarded by a static lock shared across every instance, and a Stop flag
 * read and written without that lock. Reset clears both inside the lock, setting Input to zero and
 * Stop to false.
 */
using System.Management;
using System.Resources;
namespace App.Terminal
{
	internal class InputState
	{
		private static object syncRoot;
		private int input;
		private bool stop;
		internal int Input
		{
			get
			{
				lock (InputState.syncRoot)
				{
					return this.input;
				}
			}
			set
			{
				lock (InputState.syncRoot)
				{
					this.input = value;
				}
			}
		}
		internal bool Stop
		{
			get
			{
				return this.stop;
			}
			set
			{
				this.stop = value;
			}
		}
		internal void Reset()
		{
			lock (InputState.syncRoot)
			{
				this.input = 0;
				this.stop = false;
			}
		}
		internal object ShallowCopy()
		{
			return base.MemberwiseClone();
		}
		internal InputState()
		{
			this.stop = false;
			this.input = 0;
		}
		static InputState()
		{
			InputState.syncRoot = new object();
		}
	}
}
