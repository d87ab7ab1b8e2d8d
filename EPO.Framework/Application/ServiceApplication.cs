using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using EPO.Framework.Objects;
using EPO.Framework.Settings;

namespace EPO.Framework.Application
{
	public enum ServiceRunningMode
	{
		Console,
		Service,
	}

	/// <summary>
	/// Hosts a service as a console program: Start loads the subclass's [Field]s from its settings file, then runs
	/// BeforeRun, Run and AfterRun; Ctrl+C, SIGTERM or Stop() set QuitWaitHandle. The settings file is
	/// "&lt;assembly name&gt;.settings.xml" in EPOApp.ApplicationRootPath, XmlExporter XML with root "settings";
	/// it is written with the defaults when missing. Argument "-service" gives RunningMode Service (no console table).
	/// A change in the settings store calls SettingsHaveChanged; if that asks for it, the service is restarted.
	/// </summary>
	public abstract class ServiceApplication : IHandleSettingsChange
	{
		private readonly ManualResetEvent quit = new ManualResetEvent (false);
		private volatile bool stopping;
		private volatile bool restart;

		public virtual string ServiceComment
		{
			get { return ""; }
		}

		public ServiceRunningMode RunningMode { get; private set; }

		public WaitHandle QuitWaitHandle
		{
			get { return quit; }
		}

		public string SettingsFileName
		{
			get { return EPOApp.ExpandFileName (GetType ().Assembly.GetName ().Name + ".settings.xml"); }
		}

		public virtual void SettingsHaveChanged (SettingsVersion newSettings, ref bool restartService)
		{
		}

		protected virtual void BeforeRun ()
		{
		}

		protected virtual object Run ()
		{
			quit.WaitOne ();
			return null;
		}

		protected virtual void AfterRun ()
		{
		}

		/// <summary>Asks the running service to end.</summary>
		public void Stop ()
		{
			stopping = true;
			quit.Set ();
		}

		/// <summary>Runs the service until it is stopped; returns the exit code.</summary>
		public int Start (string[] args)
		{
			RunningMode = Array.IndexOf (args, "-service") >= 0 ? ServiceRunningMode.Service : ServiceRunningMode.Console;
			ConsoleCancelEventHandler cancel = delegate (object sender, ConsoleCancelEventArgs e) {
				e.Cancel = true;
				Stop ();
			};
			System.Console.CancelKeyPress += cancel;
			WatchSigTerm ();
			SettingsManager.AddSettingsChangeHandler (this);
			try
			{
				do
				{
					restart = false;
					quit.Reset ();
					LoadSettings ();
					BeforeRun ();
					try
					{
						if (!stopping)
							Run ();
					}
					finally
					{
						AfterRun ();
					}
				} while (restart && !stopping);
				EPOApp.LogI ("{0} stopped", GetType ().Name);
				return 0;
			}
			catch (Exception ex)
			{
				EPOApp.LogE ("{0} failed: {1}", GetType ().Name, ex);
				return 1;
			}
			finally
			{
				SettingsManager.RemoveSettingsChangeHandler (this);
				System.Console.CancelKeyPress -= cancel;
			}
		}

		private void LoadSettings ()
		{
			string file = SettingsFileName;
			if (File.Exists (file))
			{
				XmlDocument doc = new XmlDocument ();
				doc.Load (file);
				XmlBuilder.Populate (this, doc.DocumentElement);
			}
			else
			{
				try
				{
					XmlDocument doc = new XmlDocument ();
					XmlExporter.ExportToXmlNode (doc, "settings", this);
					doc.Save (file);
				}
				catch (Exception ex)
				{
					EPOApp.LogW ("Unable to write the default settings file {0}: {1}", file, ex.Message);
				}
			}
		}

		/// <summary>Under Mono, SIGTERM and SIGINT through Mono.Posix's UnixSignal (a WaitHandle) when that assembly is there.</summary>
		private void WatchSigTerm ()
		{
			try
			{
				Type signal = Type.GetType ("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
				Type signum = Type.GetType ("Mono.Unix.Native.Signum, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
				if (signal == null || signum == null)
					return;
				foreach (string name in new string[] { "SIGTERM", "SIGINT" })
				{
					WaitHandle h = (WaitHandle) Activator.CreateInstance (signal, Enum.Parse (signum, name));
					Thread t = new Thread (delegate () {
						h.WaitOne ();
						Stop ();
					});
					t.IsBackground = true;
					t.Start ();
				}
			}
			catch (Exception ex)
			{
				EPOApp.LogW ("No SIGTERM handling: {0}", ex);
			}
		}

		void IHandleSettingsChange.SettingsUpdate (SettingsVersion newSettings)
		{
			bool restartService = false;
			SettingsHaveChanged (newSettings, ref restartService);
			if (restartService)
			{
				restart = true;
				quit.Set ();
			}
		}
	}
}
