using System;
using System.Collections.Generic;

namespace EvreBex.Utils {
	/// <summary>
	/// The server's log: while On, each line goes to the console and is kept (the last MaxLines of
	/// them) for the log command.
	/// </summary>
	internal static class Log {
		public static bool On = true;
		const int MaxLines = 1000;
		static readonly Queue<string> lines = new Queue<string>();

		public static void Info(string txt) {
			write("INFO ", txt);
		}
		public static void Warn(string txt) {
			write("WARN ", txt);
		}
		public static void Err(string txt) {
			write("ERR  ", txt);
		}
		public static string[] GetAll() {
			lock (lines)
				return lines.ToArray();
		}

		static void write(string level, string txt) {
			if (!On)
				return;
			var line = U.Now() + " " + level + txt;
			lock (lines) {
				lines.Enqueue(line);
				if (lines.Count > MaxLines)
					lines.Dequeue();
			}
			Console.WriteLine(line);
		}
	}
}
