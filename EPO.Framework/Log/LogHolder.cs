using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;

namespace EPO.Framework.Log
{
	public enum LogLevel
	{
		Error,
		Warning,
		Info,
		Debug,
	}

	/// <summary>
	/// Writes log lines to standard error: "yyyy-MM-dd HH:mm:ss L [source] text". Lines above the appSettings
	/// value "LogLevel" (default Info) are dropped. "{currentthread}" and "{currentstack}" in a format are expanded.
	/// </summary>
	public class LogHolder : IDisposable
	{
		private static readonly object writeLock = new object ();
		private static LogLevel? maxLevel;
		private readonly Type source;

		public LogHolder (Type source)
		{
			this.source = source;
		}

		public void LogE (string fmt, params object[] args) { Write (LogLevel.Error, source, fmt, args); }
		public void LogW (string fmt, params object[] args) { Write (LogLevel.Warning, source, fmt, args); }
		public void LogI (string fmt, params object[] args) { Write (LogLevel.Info, source, fmt, args); }
		public void LogD (string fmt, params object[] args) { Write (LogLevel.Debug, source, fmt, args); }

		public void Dispose ()
		{
		}

		internal static void Write (LogLevel level, Type source, string fmt, object[] args)
		{
			if (maxLevel == null)
			{
				LogLevel l = LogLevel.Info;
				string s = ConfigurationManager.AppSettings["LogLevel"];
				if (!string.IsNullOrEmpty (s) && !Enum.TryParse (s, true, out l))
					l = LogLevel.Info;
				maxLevel = l;
			}
			if (level > maxLevel.Value)
				return;
			string text = fmt ?? "";
			if (text.Contains ("{current"))
				text = text.Replace ("{currentthread}", Thread.CurrentThread.ManagedThreadId.ToString ())
					.Replace ("{currentstack}", new StackTrace (2, false).ToString ());
			if (args != null && args.Length > 0)
			{
				try
				{
					text = string.Format (text, args);
				}
				catch (FormatException)
				{
					text = text + " " + string.Join (" ", Array.ConvertAll (args, a => Convert.ToString (a)));
				}
			}
			string line = string.Format ("{0:yyyy-MM-dd HH:mm:ss} {1} [{2}] {3}", DateTime.Now, level.ToString ()[0], source == null ? "EPO" : source.Name, text);
			lock (writeLock)
				System.Console.Error.WriteLine (line);
		}
	}
}
