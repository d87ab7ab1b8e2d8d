// The remoting environments of a program, from its .exe.config appSettings:
//   RemotingPort    port a server listens on (TCP); RemotingBindTo: address it binds to (default 0.0.0.0)
//   RemotingServer  URI of the server a client connects to, e.g. tcp://host:8737/
using System;
using System.Collections.Generic;
using System.Configuration;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo ("BackEnd.Tests")]

namespace EPO.Framework.Remoting
{
	/// <summary>The program's remoting set-up.</summary>
	public static class Configuration
	{
		private static readonly RemotingEnvironments remoting = new RemotingEnvironments ();

		public static RemotingEnvironments Remoting { get { return remoting; } }
	}

	/// <summary>The environments of the program: one listening (with RemotingPort) and the connecting one.</summary>
	public class RemotingEnvironments
	{
		[ThreadStatic]
		internal static Caller currentCaller;

		private readonly List<RemotingEnvironment> environments = new List<RemotingEnvironment> ();

		internal RemotingEnvironments ()
		{
			string port = ConfigurationManager.AppSettings["RemotingPort"];
			if (!string.IsNullOrEmpty (port))
			{
				string bindTo = ConfigurationManager.AppSettings["RemotingBindTo"];
				environments.Add (new RemotingEnvironment (new Uri ("tcp://" + (string.IsNullOrEmpty (bindTo) ? "0.0.0.0" : bindTo) + ":" + port + "/"), true));
			}
			string server = ConfigurationManager.AppSettings["RemotingServer"];
			environments.Add (new RemotingEnvironment (string.IsNullOrEmpty (server) ? null : new Uri (server), false));
		}

		public IEnumerable<IRemotingEnvironment> Environments { get { return environments.ToArray (); } }

		/// <summary>Raised when any environment loses a connection (a client's, or the server's in a client).</summary>
		public event RemotingConnectionClosedHandler ConnectionClosed;

		public void StartAll ()
		{
			foreach (RemotingEnvironment e in environments)
				if (!e.IsStarted)
					e.Start ();
		}

		public void StopAll ()
		{
			foreach (RemotingEnvironment e in environments)
				e.Stop ();
		}

		/// <summary>Connects to the object of that name on the environment's server; null = the connecting environment.</summary>
		public object CreateObject (IRemotingEnvironment environment, string objectName)
		{
			if (environment == null)
				environment = environments[environments.Count - 1];
			return ((RemotingEnvironment) environment).Connect (objectName);
		}

		/// <summary>The caller of the remote call this thread is serving, null outside one.</summary>
		public Caller FetchCurrentCaller ()
		{
			return currentCaller;
		}

		internal void OnConnectionClosed (Caller caller)
		{
			RemotingConnectionClosedHandler h = ConnectionClosed;
			if (h != null)
				h (caller);
		}
	}
}
