/*
 * Keeps a log folder in check by deleting, compressing and appending to log files.
 * ProcessLogFolder scans the folder and deletes files whose names carry neither a stamp built from
 * the current time nor one from a month earlier. It sends the remaining uncompressed files to
 * CompressLogFile, which renames each one under a shared static lock and writes an LZMA-compressed
 * copy. WriteLog and ReadLastLine take the same lock, so within this process an append or read
 * never overlaps a rename.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using SevenZip.Compression.LZMA;

namespace App.BillValidation
{
	internal class LogFileManager
	{
		private static readonly object syncRoot = new object();

		internal static int RotationCount = 0;

		internal static void ProcessLogFolder(string folder)
		{
			DateTime now = DateTime.Now;
			string extension;
			string new_logFile = now.ToString(StringDecoder.Decode(""));
			string currentStamp = now.ToString(StringDecoder.Decode(""));
			string previousMonthStamp = now.AddMonths(-1).ToString(StringDecoder.Decode(""));
			foreach (string text in Directory.GetFiles(folder))
			{
				extension = text.Substring(text.Length - 3);
				// Only files whose last three characters match one of two markers are considered.
				// The first marker is also the suffix that CompressLogFile gives its output.
				if (!extension.Contains(StringDecoder.Decode("-ĵɻ")) && !extension.Contains(StringDecoder.Decode("oŭɦ")))
				{
					continue;
				}
				// Matching files outside the two stamps reach the else branch and are deleted,
				// whichever marker they carry.
				if (text.Contains(currentStamp) || (text.Contains(previousMonthStamp)))
				{
					// A file that already has the compressed suffix is left alone.
					if (extension.Contains(StringDecoder.Decode("-ĵɻ")))
					{
						continue;
					}
					// The file carrying the new_logFile stamp is compressed only once it exceeds
					// 10,000,000 bytes, so a 12,000,000-byte file is compressed and a
					// 9,000,000-byte one is not. Any other file in the window is compressed at
					// once.
					if (text.Contains(new_logFile))
					{
						long interval = new FileInfo(text).Length;
						int logFileSize = 10000000;//10 MB
						if (interval > logFileSize)
						{
							CompressLogFile(text);
						}
					}
					else
					{
						CompressLogFile(text);
					}
				}
				else
				{
					File.Delete(text);
					WriteLog(ValidatorHelpers.WorkingDirectory + StringDecoder.Decode("") + DateTime.Now.ToString(StringDecoder.Decode("")) + StringDecoder.Decode("*ůɭͦ"), StringDecoder.Decode("") + text);
				}
			}
		}

		/// <summary>
		/// Renames the file, compresses its text, writes the result and deletes the renamed plain
		/// copy. Any exception is logged and not rethrown.
		/// </summary>
		private static void CompressLogFile(string fileName)
		{
			object locker = null;
			string nextFileName = "";
			int count = 0;
			WriteLog(ValidatorHelpers.WorkingDirectory + StringDecoder.Decode("") + DateTime.Now.ToString(StringDecoder.Decode("")) + StringDecoder.Decode("*ůɭͦ"), StringDecoder.Decode("") + fileName);
			try
			{
				bool flag = false;
				try
				{
					// The lock covers both the probe and the Move, so WriteLog cannot append to
					// fileName between them. If suffixes 1 and 2 exist but 3 does not, count ends
					// at 3.
					Monitor.Enter(locker = syncRoot, ref flag);
					do
					{
						count++;
					} while (File.Exists(fileName + StringDecoder.Decode("*ŷɯͱ") + count));

					nextFileName = fileName + StringDecoder.Decode("*ŷɯͱ") + count;

					File.Move(fileName, nextFileName);
				}
				finally
				{
					if (flag)
						Monitor.Exit(locker);
				}

				// Reading and compressing happen outside the lock, because the file has already
				// moved to a name that nothing else writes to.
				string logText = File.ReadAllText(nextFileName);
				byte[] bytes = Encoding.UTF8.GetBytes(logText);
				byte[] inputBytes = SevenZipHelper.Compress(bytes);
				string str = StringDecoder.Decode("");
				// If the plain output name is taken, the first free numbered name is found by the
				// same probing.
				if (File.Exists(fileName + StringDecoder.Decode("-ĵɻ")))
				{
					count = 0;
					do
					{
						count++;
					} while (File.Exists(fileName + StringDecoder.Decode("/") + count + StringDecoder.Decode("-ĵɻ")));
					str = fileName + StringDecoder.Decode("/") + count + StringDecoder.Decode("-ĵɻ");
				}
				if (str.Length == 0)
					str = fileName + StringDecoder.Decode("-ĵɻ");
				// FileMode.Create overwrites any existing file with that name.
				BinaryWriter binaryWriter = new BinaryWriter((Stream)File.Open(str, FileMode.Create));
				try
				{
					binaryWriter.Write(inputBytes);
				}
				finally
				{
					if (binaryWriter != null)
						((IDisposable)binaryWriter).Dispose();
				}
				// If anything fails before this line, the renamed plain copy is kept and the catch
				// block logs the failure.
				File.Delete(nextFileName);
				WriteLog(ValidatorHelpers.WorkingDirectory + StringDecoder.Decode("") + DateTime.Now.ToString(StringDecoder.Decode("")) + StringDecoder.Decode("*ůɭͦ"), StringDecoder.Decode("") + str + StringDecoder.Decode("") + bytes.Length + StringDecoder.Decode("$ŷɭ̡") + inputBytes.Length);
			}
			catch (Exception ex)
			{
				WriteLog(ValidatorHelpers.WorkingDirectory + StringDecoder.Decode("") + DateTime.Now.ToString(StringDecoder.Decode("")) + StringDecoder.Decode("*ůɭͦ"), StringDecoder.Decode("") + fileName + StringDecoder.Decode("") + ex.ToString());
			}
		}

		/// <summary>
		/// Reads the whole file under the lock and returns the decoded fallback when the read
		/// throws or the file has no lines.
		/// </summary>
		internal static string ReadLastLine(string file)
		{
			object locker = null;
			string[] str;

			bool flag = false;
			try
			{
				Monitor.Enter(locker = syncRoot, ref flag);
				try
				{
					str = File.ReadAllLines(file);
				}
				catch (Exception)
				{
					return StringDecoder.Decode("");
				}

				if (str.Length == 0)
				{
					return StringDecoder.Decode("");
				}
				return str[str.Length - 1];
			}
			finally
			{
				if (flag)
					Monitor.Exit(locker);
			}
		}

		/// <summary>
		/// Appends each message with a timestamp prefix to the file and echoes it to the console.
		/// Returns false instead of throwing when opening or writing fails.
		/// </summary>
		internal static bool WriteLog(string file, params string[] messages)
		{
			object locker = null;
			string format = StringDecoder.Decode("");
			bool flag = false;
			try
			{
				Monitor.Enter(locker = syncRoot, ref flag);
				try
				{
					using (StreamWriter streamWriter = new StreamWriter(file, true))
					{
						for (int index = 0; index < messages.Length; ++index)
						{
							string logLine = DateTime.Now.ToString(format) + StringDecoder.Decode("!") + messages[index];
							streamWriter.WriteLine(logLine);
							Console.WriteLine(logLine);
						}
					}
					return true;
				}
				catch (Exception)
				{
				}
			}
			finally
			{
				if (flag)
					Monitor.Exit(locker);
			}

			return false;
		}
	}
}
