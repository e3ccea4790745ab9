/*
 * Appends timestamped lines to a log file next to the executable, keeping only messages whose
 * level is at or below a threshold read from the "debug" registry value. A missing or unparsable
 * value gives 0, and negative values become -1. One static lock serialises writers across all
 * instances.
 */
using System;
using System.IO;
using System.Reflection;

namespace TalsaTec
{
    public class FileOut
    {
		private String path;
		private int debug;
		private static readonly object _locker = new object();
		public static int startId = 0;
		public FileOut(String filename)
		{
			String value = Global.getRegistry("debug");

			if (value != null)
			{
				try
				{
					debug = int.Parse(value);

					if (debug < 0)
					{
						debug = -1;
					}

				}
                catch (Exception) { debug = 0; }

			}

			path = Path.GetDirectoryName
				  (Assembly.GetExecutingAssembly().Location) + "\\" + filename;
		}

		/// <summary>
		/// Returns false without touching the file when the level is above the threshold. Otherwise
		/// it opens the file in append mode for this call only, writes each message on its own
		/// timestamped line and echoes it to the console. Example: with threshold 5, levels 2 and 5
		/// are written and level 8 is skipped.
		/// </summary>
		public bool Write(int level, params String[] message)
		{
			lock (_locker)
			if (this.debug >= level)
			{
			    string format = "dd/MM/yyyy HH:mm:ss.fff";
					StreamWriter log = new StreamWriter(path,true);
					try
					{
					for(int x=0;x< message.Length; x++)
                    {
						String line = DateTime.Now.ToString(format) + " " + message[x];
						log.WriteLine(line );
						
						Console.WriteLine(line );
					}
					}
					finally
					{
					log.Close();
					}
					return true;
			}
			return false;
		}
			
	}
}
