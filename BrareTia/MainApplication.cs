using System;
using System.Threading;

namespace BrareTia
{
	/// <summary>
	/// Entry point of the EPO-Elements client.
	/// </summary>
	public static class MainApplication
	{
		/// <summary>Other programs (an installer, say) see a running client by this name.</summary>
		public const string RunningInstanceName = "EPO-Elements.RunningInstance";

		static readonly object instanceLock = new object();
		static Mutex runningInstance;

		[STAThread]
		public static int Main(string[] args)
		{
			RegisterRunningInstance();
			try
			{
				return (int)new ClientApplication().Run(args);
			}
			finally
			{
				UnregisterRunningInstance();
			}
		}

		static void RegisterRunningInstance()
		{
			lock (instanceLock)
			{
				if (runningInstance == null)
					runningInstance = new Mutex(false, RunningInstanceName);
			}
		}

		/// <summary>The client is ending; may be called any number of times, from any thread.</summary>
		public static void UnregisterRunningInstance()
		{
			lock (instanceLock)
			{
				if (runningInstance != null)
				{
					runningInstance.Close();
					runningInstance = null;
				}
			}
		}
	}
}
