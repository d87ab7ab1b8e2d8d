// Remoting over Mono's TcpChannel (binary formatter). Connection-closed events come from a heartbeat:
// - every request of a client carries the transport header "EPO-Client" = a GUID of the client process;
// - a connected client calls Ping() on the server's object "EPO.Ping" every PingInterval;
// - the server forgets a client (ConnectionClosed) when no request came from it for ClosedAfter,
//   a client raises ConnectionClosed when no ping was answered for ClosedAfter.
// The caller's address is the transport header "__IPAddress" that Mono's TCP server sets (port unknown: 0).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters;
using System.Threading;

namespace EPO.Framework.Remoting
{
	public delegate void RemotingConnectionClosedHandler (Caller caller);

	public interface IRemotingEnvironment
	{
		bool IsStarted { get; }

		Uri Uri { get; set; }

		event RemotingConnectionClosedHandler ConnectionClosed;
	}

	/// <summary>The other end of a connection: a client calling this server, or, in a client, the server.</summary>
	public class Caller
	{
		private readonly IRemotingEnvironment environment;
		private readonly IPEndPoint endPoint;
		private readonly bool closedEvent;
		internal DateTime LastSeen;

		internal Caller (IRemotingEnvironment environment, IPEndPoint endPoint, bool closedEvent)
		{
			this.environment = environment;
			this.endPoint = endPoint;
			this.closedEvent = closedEvent;
			LastSeen = DateTime.UtcNow;
		}

		public IPEndPoint CallerIPEndPoint { get { return endPoint; } }

		/// <summary>True when the environment raises ConnectionClosed for this caller.</summary>
		public bool ProvidesConnectionClosedEvent { get { return closedEvent; } }

		public IRemotingEnvironment Environment { get { return environment; } }
	}

	/// <summary>A TCP end point: listening for clients (a server), or connecting to a server.</summary>
	public class RemotingEnvironment : IRemotingEnvironment
	{
		internal static TimeSpan PingInterval = TimeSpan.FromSeconds (1);
		internal static TimeSpan ClosedAfter = TimeSpan.FromSeconds (5);
		internal const string ClientHeader = "EPO-Client";
		private const string PingObjectName = "EPO.Ping";
		internal static readonly string ClientId = Guid.NewGuid ().ToString ();
		private static bool clientChannelRegistered;
		private static bool pingPublished;

		private readonly bool listen;
		private readonly Dictionary<string, Caller> callers = new Dictionary<string, Caller> ();
		private Uri uri;
		private bool started;
		private TcpServerChannel channel;
		private Timer timer;
		private PingTarget pingTarget;
		private int pinging;
		private DateTime lastAnswer;

		/// <param name="uri">tcp://address:port/ to listen on (port 0 = any free port) or of the server to connect to.</param>
		public RemotingEnvironment (Uri uri, bool listen)
		{
			this.uri = uri;
			this.listen = listen;
		}

		public bool IsStarted { get { return started; } }

		public Uri Uri
		{
			get { return uri; }
			set { uri = value; }
		}

		public event RemotingConnectionClosedHandler ConnectionClosed;

		public void Start ()
		{
			lock (typeof (RemotingEnvironment))
			{
				if (!clientChannelRegistered)
				{
					IClientChannelSinkProvider formatter = new BinaryClientFormatterSinkProvider ();
					formatter.Next = new ClientIdSinkProvider ();
					Hashtable props = new Hashtable ();
					props["name"] = "EPO.Client";
					ChannelServices.RegisterChannel (new TcpClientChannel (props, formatter), false);
					clientChannelRegistered = true;
				}
				if (listen && !pingPublished)
				{
					RemotingServices.Marshal (new PingTarget (), PingObjectName);
					pingPublished = true;
				}
			}
			if (listen)
			{
				BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider ();
				formatter.TypeFilterLevel = TypeFilterLevel.Full;
				CallerSinkProvider callerSink = new CallerSinkProvider (this);
				callerSink.Next = formatter;
				Hashtable props = new Hashtable ();
				props["name"] = "EPO.Server." + Guid.NewGuid ();
				props["port"] = Math.Max (uri.Port, 0); // Uri reads port 0 as -1
				props["bindTo"] = uri.Host;
				channel = new TcpServerChannel (props, callerSink);
				ChannelServices.RegisterChannel (channel, false);
				if (uri.Port <= 0)
					uri = new UriBuilder (uri) { Port = new Uri (channel.GetUrlsForUri ("x")[0]).Port }.Uri;
				timer = new Timer (ForgetSilentCallers, null, PingInterval, PingInterval);
			}
			started = true;
		}

		public void Stop ()
		{
			if (timer != null)
				timer.Dispose ();
			timer = null;
			if (channel != null)
			{
				channel.StopListening (null);
				ChannelServices.UnregisterChannel (channel);
			}
			channel = null;
			started = false;
		}

		/// <summary>A proxy of the server's object; checks that the server answers and then keeps pinging it.</summary>
		internal object Connect (string objectName)
		{
			PingTarget ping = (PingTarget) Activator.GetObject (typeof (PingTarget), new Uri (uri, PingObjectName).ToString ());
			ping.Ping ();
			if (!listen && timer == null)
			{
				pingTarget = ping;
				lastAnswer = DateTime.UtcNow;
				timer = new Timer (PingServer, null, PingInterval, PingInterval);
			}
			return Activator.GetObject (typeof (MarshalByRefObject), new Uri (uri, objectName).ToString ());
		}

		private void PingServer (object state)
		{
			if (Interlocked.Exchange (ref pinging, 1) == 0)
			{
				try
				{
					pingTarget.Ping ();
					lastAnswer = DateTime.UtcNow;
				}
				catch (Exception)
				{
				}
				pinging = 0;
			}
			Timer t = timer;
			if (t != null && DateTime.UtcNow - lastAnswer > ClosedAfter)
			{
				if (Interlocked.CompareExchange (ref timer, null, t) == t)
				{
					t.Dispose ();
					Closed (new Caller (this, null, true));
				}
			}
		}

		/// <summary>The caller of a request that came in with these transport headers.</summary>
		internal Caller CallerFor (ITransportHeaders headers)
		{
			IPAddress address = headers[CommonTransportKeys.IPAddress] as IPAddress;
			IPEndPoint endPoint = address == null ? null : new IPEndPoint (address, 0);
			string id = headers[ClientHeader] as string;
			if (id == null)
				return new Caller (this, endPoint, false);
			lock (callers)
			{
				Caller caller;
				if (!callers.TryGetValue (id, out caller))
					callers[id] = caller = new Caller (this, endPoint, true);
				caller.LastSeen = DateTime.UtcNow;
				return caller;
			}
		}

		private void ForgetSilentCallers (object state)
		{
			List<Caller> gone = new List<Caller> ();
			lock (callers)
			{
				foreach (KeyValuePair<string, Caller> c in new List<KeyValuePair<string, Caller>> (callers))
				{
					if (DateTime.UtcNow - c.Value.LastSeen > ClosedAfter)
					{
						callers.Remove (c.Key);
						gone.Add (c.Value);
					}
				}
			}
			foreach (Caller c in gone)
				Closed (c);
		}

		private void Closed (Caller caller)
		{
			try
			{
				RemotingConnectionClosedHandler h = ConnectionClosed;
				if (h != null)
					h (caller);
				Configuration.Remoting.OnConnectionClosed (caller);
			}
			catch (Exception error)
			{
				EPOApp.LogE ("Error in a connection closed handler: {0}", error);
			}
		}
	}

	/// <summary>The object clients ping.</summary>
	internal sealed class PingTarget : MarshalByRefObject
	{
		public void Ping ()
		{
		}

		public override object InitializeLifetimeService ()
		{
			return null;
		}
	}
}
