using System.Windows.Forms;
using EPO.Framework;

namespace EPO.Interfaces.WinForms
{
	/// <summary>
	/// The window services of the running WinForms client: its splash and main window, found among the plugins,
	/// and the hooks that tell plugins about the windows that load, close and are about to close.
	/// </summary>
	public static class FormsApp
	{
		/// <summary>Raised when a window has loaded; sender: the hosted control (the form itself for the main window).</summary>
		public static event System.EventHandler FormLoaded;

		/// <summary>Raised when a window has closed; sender: the hosted control.</summary>
		public static event System.EventHandler FormClosed;

		/// <summary>Raised when a window is about to close; sender: the hosted control; a handler may set Cancel.</summary>
		public static event MainFormClosingEventHandler ControlClosing;

		/// <summary>The registered splash, or null.</summary>
		public static ISplashProgress SplashProgress
		{
			get { return (ISplashProgress)EPOApp.FindPlugin(typeof(ISplashProgress)); }
		}

		/// <summary>The registered main window, or null.</summary>
		public static IWinFormsApplication Application
		{
			get { return (IWinFormsApplication)EPOApp.FindPlugin(typeof(IWinFormsApplication)); }
		}

		public static void FireFormLoadHandler(Form form, Control hosted)
		{
			System.EventHandler handler = FormLoaded;
			if (handler != null)
				handler(hosted, System.EventArgs.Empty);
		}

		public static void FireFormClosedHandler(Form form, Control hosted)
		{
			System.EventHandler handler = FormClosed;
			if (handler != null)
				handler(hosted, System.EventArgs.Empty);
		}

		public static void CheckControlForClosing(Form form, Control hosted, MainFormClosingEventArgs e)
		{
			MainFormClosingEventHandler handler = ControlClosing;
			if (handler != null)
				handler(hosted, e);
		}
	}
}
