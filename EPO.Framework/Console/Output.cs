using System;
using System.Text;

namespace EPO.Framework.Console
{
	/// <summary>Where Output writes while it is set: receives text pieces and colour changes.</summary>
	public abstract class OutputRedirector
	{
		public abstract void Write (string text);

		public virtual void SetForeColor (ConsoleColor color)
		{
		}
	}

	public static class OutputWriter
	{
		[ThreadStatic]
		private static OutputRedirector redirect;

		/// <summary>The current thread's redirection of Output; null = the console.</summary>
		public static OutputRedirector RedirectStdOutTo
		{
			get { return redirect; }
			set { redirect = value; }
		}

		internal static void Write (string text)
		{
			OutputRedirector r = redirect;
			if (r != null)
				r.Write (text);
			else
				System.Console.Out.Write (text);
		}

		internal static void SetForeColor (ConsoleColor color)
		{
			OutputRedirector r = redirect;
			if (r != null)
				r.SetForeColor (color);
			else
				System.Console.ForegroundColor = color;
		}
	}

	/// <summary>Sets the output's fore colour; Dispose restores the previous one.</summary>
	public class UsingForeColor : IDisposable
	{
		[ThreadStatic]
		private static ConsoleColor? current;
		private readonly ConsoleColor? previous;

		public UsingForeColor (ConsoleColor color)
		{
			previous = current;
			current = color;
			OutputWriter.SetForeColor (color);
		}

		public void Dispose ()
		{
			current = previous;
			if (previous.HasValue)
				OutputWriter.SetForeColor (previous.Value);
			else if (OutputWriter.RedirectStdOutTo != null)
				OutputWriter.RedirectStdOutTo.SetForeColor (ConsoleColor.Gray);
			else
				System.Console.ResetColor ();
		}
	}

	/// <summary>Collects output as HTML: text escaped, line breaks as &lt;br/&gt;, colours as &lt;span style="color:..."&gt;.</summary>
	public class OutputToHtmlRedirector : OutputRedirector
	{
		private readonly StringBuilder html = new StringBuilder ();
		private bool inSpan;

		public OutputToHtmlRedirector (bool fullDocument, string title)
		{
		}

		public override void Write (string text)
		{
			html.Append (System.Net.WebUtility.HtmlEncode (text).Replace ("\r\n", "\n").Replace ("\n", "<br/>\n"));
		}

		public override void SetForeColor (ConsoleColor color)
		{
			if (inSpan)
				html.Append ("</span>");
			html.AppendFormat ("<span style=\"color:{0}\">", color.ToString ().ToLowerInvariant ());
			inSpan = true;
		}

		public override string ToString ()
		{
			return inSpan ? html + "</span>" : html.ToString ();
		}
	}
}
