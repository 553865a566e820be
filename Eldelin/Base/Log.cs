/*
 * Formats each message with a local timestamp and level, then under one lock echoes it to the
 * console when -logtoconsole is given and appends it to a per-application log file, creating the
 * Logs directory as needed.
 */
using System;
using System.IO;
using Eldelin;

namespace Base {
	/// <summary>
	/// Writes lines to a file under the application data's Logs folder, and to the console with
	/// -logtoconsole.
	/// </summary>
	public static class Log {
		private static readonly object _lock = new object();

		public static void WriteError(string msg) { _Write("ERROR", msg); }
		public static void WriteWarning(string msg) { _Write("WARN", msg); }
		public static void WriteWarning(string format, params object[] args) { _Write("WARN", string.Format(format, args)); }
		public static void WriteInfo(string msg) { _Write("INFO", msg); }
		public static void WriteTrace(string msg) { _Write("TRACE", msg); }

		private static void _Write(string level, string msg) {
			var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {msg}";
			lock (_lock) {
				if (Debug.IsLogToConsole)
					Console.WriteLine(line);
				// A failure to create or append the file is swallowed and the line is lost.
				try {
					var dir = Path.Combine(Utils.GetLocalApplicationDataDirectory(), "Logs");
					Directory.CreateDirectory(dir);
					File.AppendAllText(Path.Combine(dir, Utils.AppName + "_log.txt"), line + "\n");
				} catch {
				}
			}
		}
	}
}
