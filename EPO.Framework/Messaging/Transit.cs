using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using EPO.Framework.Objects;

namespace EPO.Framework.Messaging
{
	/// <summary>
	/// One step of a route, the element &lt;device protocol=".." [senton=".."]&gt;:
	/// resolve: text = device name (a device without protocol is a resolve device);
	/// tcpip: text = "host:port[#sourceport]" (with an optional "proto://" before it);
	/// halt: text = slot; split: one or more &lt;route [postbox=".."]&gt;device*&lt;/route&gt;.
	/// Other protocols are kept as they are.
	/// </summary>
	public abstract class Transit
	{
		/// <summary>When the message left this device (UTC "u" text); null when not sent yet.</summary>
		public string SentOn { get; set; }

		public abstract string Protocol { get; }

		public virtual void Validate ()
		{
		}

		protected abstract void WriteContent (XmlWriter w);

		internal void Write (XmlWriter w)
		{
			w.WriteStartElement ("device");
			w.WriteAttributeString ("protocol", Protocol);
			if (SentOn != null)
				w.WriteAttributeString ("senton", SentOn);
			WriteContent (w);
			w.WriteEndElement ();
		}

		internal static Transit FromXml (XmlElement e)
		{
			Transit t;
			string protocol = e.HasAttribute ("protocol") ? e.GetAttribute ("protocol").ToLowerInvariant () : "resolve";
			switch (protocol)
			{
				case "resolve":
					t = new ResolveTransit (e.InnerText.Trim ());
					break;
				case "tcpip":
					t = TcpIpTransit.CreateFromConnectionString (e.InnerText.Trim ());
					break;
				case "halt":
					t = new HaltTransit (e.InnerText.Trim ());
					break;
				case "split":
					SplitTransit st = new SplitTransit ();
					foreach (XmlNode n in e.ChildNodes)
						if (n is XmlElement && n.Name == "route")
							st.Add (new MessageRoute ((XmlElement) n));
					t = st;
					break;
				default:
					t = new OtherTransit (protocol, e.InnerXml);
					break;
			}
			if (e.HasAttribute ("senton"))
				t.SentOn = e.GetAttribute ("senton");
			return t;
		}

		public override bool Equals (object obj)
		{
			return obj != null && obj.GetType () == GetType () && obj.ToString () == ToString ();
		}

		public override int GetHashCode ()
		{
			return ToString ().GetHashCode ();
		}
	}

	/// <summary>To a device by its name.</summary>
	[ShortTypeName ("ResolveTransit")]
	public class ResolveTransit : Transit
	{
		public ResolveTransit (string device)
		{
			Device = device;
		}

		[Field]
		public string Device { get; private set; }

		public override string Protocol
		{
			get { return "resolve"; }
		}

		public override void Validate ()
		{
			if (string.IsNullOrEmpty (Device))
				throw new ApplicationException ("A resolve device needs a name");
		}

		protected override void WriteContent (XmlWriter w)
		{
			w.WriteString (Device);
		}

		public override string ToString ()
		{
			return Device;
		}
	}

	/// <summary>Straight to the message service at host:port over TCP.</summary>
	[ShortTypeName ("TcpIpTransit")]
	public class TcpIpTransit : Transit
	{
		public string Device { get; private set; }

		public int DestinationPort { get; private set; }

		/// <summary>0 = none.</summary>
		public int SourcePort { get; private set; }

		/// <summary>The "proto" of "proto://host:port", else null.</summary>
		public string TcpProtocol { get; private set; }

		public override string Protocol
		{
			get { return "tcpip"; }
		}

		/// <summary>"[proto://]host:port[#sourceport]"</summary>
		public static TcpIpTransit CreateFromConnectionString (string connectionString)
		{
			TcpIpTransit t = new TcpIpTransit ();
			string s = connectionString;
			int p = s.IndexOf ("://", StringComparison.Ordinal);
			if (p >= 0)
			{
				t.TcpProtocol = s.Substring (0, p);
				s = s.Substring (p + 3);
			}
			p = s.IndexOf ('#');
			if (p >= 0)
			{
				t.SourcePort = int.Parse (s.Substring (p + 1), CultureInfo.InvariantCulture);
				s = s.Substring (0, p);
			}
			p = s.LastIndexOf (':');
			if (p < 0)
				throw new FormatException ("A tcpip device needs host:port, not " + connectionString);
			t.DestinationPort = int.Parse (s.Substring (p + 1), CultureInfo.InvariantCulture);
			t.Device = s.Substring (0, p);
			return t;
		}

		[Field]
		public string ConnectionString
		{
			set
			{
				TcpIpTransit t = CreateFromConnectionString (value);
				Device = t.Device;
				DestinationPort = t.DestinationPort;
				SourcePort = t.SourcePort;
				TcpProtocol = t.TcpProtocol;
			}
			get
			{
				string s = string.Format (CultureInfo.InvariantCulture, "{0}:{1}", Device, DestinationPort);
				if (SourcePort != 0)
					s += "#" + SourcePort.ToString (CultureInfo.InvariantCulture);
				return string.IsNullOrEmpty (TcpProtocol) ? s : TcpProtocol + "://" + s;
			}
		}

		public override void Validate ()
		{
			if (string.IsNullOrEmpty (Device) || DestinationPort <= 0 || DestinationPort > 65535)
				throw new ApplicationException ("Invalid tcpip device " + ConnectionString);
		}

		protected override void WriteContent (XmlWriter w)
		{
			w.WriteString (ConnectionString);
		}

		public override string ToString ()
		{
			return ConnectionString;
		}
	}

	/// <summary>Parks the message in the halt queue of its slot.</summary>
	[ShortTypeName ("HaltTransit")]
	public class HaltTransit : Transit
	{
		public HaltTransit (string slot)
		{
			Slot = slot;
		}

		[Field]
		public string Slot { get; private set; }

		public override string Protocol
		{
			get { return "halt"; }
		}

		public override void Validate ()
		{
			if (string.IsNullOrEmpty (Slot) || Slot.IndexOf ('/') >= 0 || !PostBoxName.IsNameValid (Slot))
				throw new ApplicationException ("Invalid halt slot " + Slot);
		}

		protected override void WriteContent (XmlWriter w)
		{
			w.WriteString (Slot);
		}

		public override string ToString ()
		{
			return "halt:" + Slot;
		}
	}

	/// <summary>Sends a copy of the message along each of its routes.</summary>
	[ShortTypeName ("SplitTransit")]
	public class SplitTransit : Transit
	{
		private readonly List<MessageRoute> routes = new List<MessageRoute> ();

		[Field]
		public MessageRoute[] Routes
		{
			get { return routes.ToArray (); }
			set { routes.Clear (); routes.AddRange (value); }
		}

		public SplitTransit ()
		{
		}

		public SplitTransit (MessageRoute[] routes)
		{
			this.routes.AddRange (routes);
		}

		public override string Protocol
		{
			get { return "split"; }
		}

		public void Add (MessageRoute route)
		{
			routes.Add (route);
		}

		public int Count
		{
			get { return routes.Count; }
		}

		public MessageRoute this[int index]
		{
			get { return routes[index]; }
		}

		protected override void WriteContent (XmlWriter w)
		{
			foreach (MessageRoute r in routes)
				r.Write (w, "route");
		}

		public override string ToString ()
		{
			string[] s = new string[routes.Count];
			for (int i = 0; i < s.Length; i++)
				s[i] = "(" + routes[i].RouteAsString + ")";
			return "split:" + string.Join (" ", s);
		}
	}

	internal class OtherTransit : Transit
	{
		private readonly string protocol;
		private readonly string innerXml;

		internal OtherTransit (string protocol, string innerXml)
		{
			this.protocol = protocol;
			this.innerXml = innerXml;
		}

		public override string Protocol
		{
			get { return protocol; }
		}

		protected override void WriteContent (XmlWriter w)
		{
			w.WriteRaw (innerXml);
		}

		public override string ToString ()
		{
			return protocol + ":" + innerXml;
		}
	}
}
