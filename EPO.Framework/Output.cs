using System;
using EPO.Framework.Console;

namespace EPO.Framework
{
	/// <summary>Console output, sent to OutputWriter.RedirectStdOutTo when that is set.</summary>
	public static class Output
	{
		public static void Write (string fmt, params object[] args)
		{
			OutputWriter.Write (args == null || args.Length == 0 ? fmt : string.Format (fmt, args));
		}

		public static void WriteLine ()
		{
			OutputWriter.Write (Environment.NewLine);
		}

		public static void WriteLine (object value)
		{
			OutputWriter.Write (Convert.ToString (value) + Environment.NewLine);
		}

		public static void WriteLine (string fmt, params object[] args)
		{
			Write (fmt, args);
			WriteLine ();
		}
	}
}
