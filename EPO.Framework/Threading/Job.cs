using System;
using System.Threading;

namespace EPO.Framework.Threading
{
	/// <summary>Runs Run() and then AfterRun() on a thread of its own. An exception in them is logged.</summary>
	public abstract class Job
	{
		private readonly ManualResetEvent quit = new ManualResetEvent (false);
		private Thread thread;

		protected Job ()
		{
		}

		protected abstract object Run ();

		protected virtual void AfterRun ()
		{
		}

		protected virtual bool IsBackground
		{
			get { return false; }
		}

		public WaitHandle QuitWaitHandle
		{
			get { return quit; }
		}

		public bool ShouldQuit
		{
			get { return quit.WaitOne (0, false); }
		}

		public bool IsAlive
		{
			get { Thread t = thread; return t != null && t.IsAlive; }
		}

		public void Start ()
		{
			Thread t = new Thread (ThreadMain);
			t.IsBackground = IsBackground;
			t.Name = GetType ().Name;
			thread = t;
			t.Start ();
		}

		public void AskToQuit ()
		{
			quit.Set ();
		}

		public void Join ()
		{
			Thread t = thread;
			if (t != null && t != Thread.CurrentThread)
				t.Join ();
		}

		private void ThreadMain ()
		{
			try
			{
				try
				{
					Run ();
				}
				finally
				{
					AfterRun ();
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception ex)
			{
				EPOApp.LogE ("Job {0} ended with an error: {1}", GetType ().FullName, ex);
			}
		}
	}

	/// <summary>A Job on a background thread: it does not keep the process alive.</summary>
	public abstract class BackgroundJob : Job
	{
		protected override bool IsBackground
		{
			get { return true; }
		}
	}

	public static class ThreadManagement
	{
	}
}
