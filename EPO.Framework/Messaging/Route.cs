using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using EPO.Framework.Objects;

namespace EPO.Framework.Messaging
{
	/// <summary>A post box and a list of transits: a message's &lt;to&gt; or &lt;from&gt; part.</summary>
	public class RouteMessagePartBase
	{
		private readonly List<Transit> transits = new List<Transit> ();

		public RouteMessagePartBase ()
		{
		}

		internal RouteMessagePartBase (XmlElement e)
		{
			if (e.HasAttribute ("postbox"))
				PostBox = e.GetAttribute ("postbox");
			foreach (XmlNode n in e.ChildNodes)
				if (n is XmlElement && n.Name == "device")
					transits.Add (Transit.FromXml ((XmlElement) n));
		}

		[Field]
		public string PostBox { get; set; }

		[Field]
		public Transit[] Transits
		{
			get { return transits.ToArray (); }
			set { transits.Clear (); transits.AddRange (value); }
		}

		public int Count
		{
			get { return transits.Count; }
		}

		public Transit Get (int index)
		{
			return transits[index];
		}

		/// <summary>The first transit, null when there is none.</summary>
		public Transit GetFirst ()
		{
			return transits.Count == 0 ? null : transits[0];
		}

		public void Add (Transit transit)
		{
			transits.Add (transit);
		}

		public void Insert (int index, Transit transit)
		{
			transits.Insert (index, transit);
		}

		public void RemoveAt (int index)
		{
			transits.RemoveAt (index);
		}

		internal void Write (XmlWriter w, string name)
		{
			w.WriteStartElement (name);
			if (PostBox != null)
				w.WriteAttributeString ("postbox", PostBox);
			foreach (Transit t in transits)
				t.Write (w);
			w.WriteEndElement ();
		}
	}

	/// <summary>A route to a post box: the post box and the transits to take.</summary>
	[ShortTypeName ("MessageRoute")]
	public class MessageRoute : RouteMessagePartBase
	{
		public MessageRoute ()
		{
		}

		internal MessageRoute (XmlElement e)
			: base (e)
		{
		}

		/// <summary>Puts this route's transits in front of the given part's transits.</summary>
		public void AddTransitsToAtStart (RouteMessagePartBase to)
		{
			for (int i = Count - 1; i >= 0; i--)
				to.Insert (0, Get (i));
		}

		public MessageRoute Clone ()
		{
			XmlDocument doc = new XmlDocument ();
			doc.LoadXml (RouteAsXml);
			return new MessageRoute (doc.DocumentElement);
		}

		internal string RouteAsXml
		{
			get
			{
				StringBuilder sb = new StringBuilder ();
				using (XmlWriter w = XmlWriter.Create (sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
					Write (w, "route");
				return sb.ToString ();
			}
		}

		/// <summary>The transits, comma-separated, then " @ post box" if one is set.</summary>
		public string RouteAsString
		{
			get
			{
				StringBuilder sb = new StringBuilder ();
				for (int i = 0; i < Count; i++)
					sb.Append (i == 0 ? "" : ", ").Append (Get (i));
				if (!string.IsNullOrEmpty (PostBox))
					sb.Append (" @ ").Append (PostBox);
				return sb.ToString ();
			}
		}

		public override bool Equals (object obj)
		{
			MessageRoute o = obj as MessageRoute;
			return o != null && o.RouteAsXml == RouteAsXml;
		}

		public override int GetHashCode ()
		{
			return RouteAsXml.GetHashCode ();
		}

		public override string ToString ()
		{
			return RouteAsString;
		}
	}
}
