using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using EPO.Framework.Objects;

namespace EPO.Framework.Messaging
{
	/// <summary>
	/// A message. Its XML:
	/// &lt;message [priority="Interactive|Alarm|High|Low"] [expiretimeout="seconds"] [created="UTC, round-trip format"]&gt;
	///   &lt;to postbox="Box/Name"&gt;device*&lt;/to&gt;
	///   &lt;data content-type="type"&gt;...&lt;/data&gt;
	///   &lt;from [postbox=".."]&gt;device*&lt;/from&gt;
	/// &lt;/message&gt;
	/// Devices (transits) are &lt;device protocol="resolve|tcpip|halt|split" [senton=".."]&gt;...&lt;/device&gt; (see Transit).
	/// Other child elements are kept as they are. Without a created attribute the creation time is the time the
	/// message object was made (post box files keep it beside the XML too).
	/// </summary>
	public class Message
	{
		public enum PriorityLevel
		{
			Interactive,
			Alarm,
			High,
			Normal,
			Low,
		}

		private RouteMessagePartBase to = new RouteMessagePartBase ();
		private RouteMessagePartBase from = new RouteMessagePartBase ();
		private string dataXml;
		private readonly List<string> otherXml = new List<string> ();

		public Message ()
		{
			Priority = PriorityLevel.Normal;
			LocalTimeCreatedUtc = DateTime.UtcNow;
		}

		public Message (string xml)
			: this ()
		{
			XmlDocument doc = new XmlDocument ();
			doc.LoadXml (xml);
			XmlElement root = doc.DocumentElement;
			if (root.Name != "message")
				throw new FormatException ("A message's root element must be <message>, not <" + root.Name + ">");
			if (root.HasAttribute ("priority"))
				Priority = (PriorityLevel) Enum.Parse (typeof (PriorityLevel), root.GetAttribute ("priority"), true);
			if (root.HasAttribute ("expiretimeout"))
				ExpireTimeout = TimeSpan.FromSeconds (double.Parse (root.GetAttribute ("expiretimeout"), CultureInfo.InvariantCulture));
			if (root.HasAttribute ("created"))
				LocalTimeCreatedUtc = DateTime.Parse (root.GetAttribute ("created"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
			foreach (XmlNode n in root.ChildNodes)
			{
				XmlElement e = n as XmlElement;
				if (e == null)
					continue;
				if (e.Name == "to")
					to = new RouteMessagePartBase (e);
				else if (e.Name == "from")
					from = new RouteMessagePartBase (e);
				else if (e.Name == "data")
					dataXml = e.OuterXml;
				else
					otherXml.Add (e.OuterXml);
			}
		}

		public RouteMessagePartBase To
		{
			get { return to; }
		}

		public RouteMessagePartBase From
		{
			get { return from; }
		}

		public PriorityLevel Priority { get; set; }

		/// <summary>How long the message lives after its creation; TimeSpan.Zero = for ever.</summary>
		public TimeSpan ExpireTimeout { get; set; }

		public DateTime LocalTimeCreatedUtc { get; internal set; }

		public bool HasExpired
		{
			get { return ExpireTimeout > TimeSpan.Zero && LocalTimeCreatedUtc + ExpireTimeout < DateTime.UtcNow; }
		}

		/// <summary>Moves the creation time by the difference between the sender's clock and ours.</summary>
		public void AdjustTime (DateTime senderUtcNow, DateTime utcNow)
		{
			LocalTimeCreatedUtc += utcNow - senderUtcNow;
		}

		public string ContentType
		{
			get
			{
				if (dataXml == null)
					return null;
				return DataElement ().GetAttribute ("content-type");
			}
		}

		private XmlElement DataElement ()
		{
			XmlDocument doc = new XmlDocument ();
			doc.LoadXml (dataXml);
			return doc.DocumentElement;
		}

		/// <summary>The data: built as the MessageData class whose type name is the content type, else a plain MessageData.</summary>
		public MessageData GetData ()
		{
			if (dataXml == null)
				return null;
			XmlElement e = DataElement ();
			Type t = TypeSeeker.FindType (e.GetAttribute ("content-type"));
			if (t != null && typeof (MessageData).IsAssignableFrom (t))
				return (MessageData) XmlBuilder.BuildFromXml (t, e);
			return new MessageData ();
		}

		/// <summary>Sets the data element: the XmlExporter XML of data, content type = its type name.</summary>
		public void SetData (MessageData data)
		{
			XmlDocument doc = new XmlDocument ();
			XmlExporter.ExportToXmlNode (doc, "data", data);
			doc.DocumentElement.SetAttribute ("content-type", TypeSeeker.GetTypeName (data.GetType ()));
			dataXml = doc.DocumentElement.OuterXml;
		}

		public string MessageAsString
		{
			get
			{
				StringBuilder sb = new StringBuilder ();
				using (XmlWriter w = XmlWriter.Create (sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
				{
					w.WriteStartElement ("message");
					if (Priority != PriorityLevel.Normal)
						w.WriteAttributeString ("priority", Priority.ToString ());
					if (ExpireTimeout != TimeSpan.Zero)
						w.WriteAttributeString ("expiretimeout", ExpireTimeout.TotalSeconds.ToString (CultureInfo.InvariantCulture));
					w.WriteAttributeString ("created", DateTime.SpecifyKind (LocalTimeCreatedUtc, DateTimeKind.Utc).ToString ("o", CultureInfo.InvariantCulture));
					to.Write (w, "to");
					if (dataXml != null)
						w.WriteRaw (dataXml);
					foreach (string s in otherXml)
						w.WriteRaw (s);
					from.Write (w, "from");
					w.WriteEndElement ();
				}
				return sb.ToString ();
			}
		}

		/// <summary>The XML is built anew on every read: nothing is cached.</summary>
		public void UnCacheXml (bool flag)
		{
		}

		public Message Clone ()
		{
			Message m = new Message (MessageAsString);
			m.LocalTimeCreatedUtc = LocalTimeCreatedUtc;
			return m;
		}

		public override string ToString ()
		{
			return MessageAsString;
		}
	}

	/// <summary>Rebuilds a message read from storage, with its stored creation time and expiry.</summary>
	public class MessageReconstructer
	{
		private Message message;

		public void Start (string xml)
		{
			message = new Message (xml);
		}

		public void SetLocalUtcCreated (DateTime utc)
		{
			message.LocalTimeCreatedUtc = utc;
		}

		public void SetExpireTimeOut (TimeSpan timeout)
		{
			message.ExpireTimeout = timeout;
		}

		public Message Finish ()
		{
			return message;
		}
	}

	/// <summary>Base of the data a message carries.</summary>
	public class MessageData
	{
	}
}
