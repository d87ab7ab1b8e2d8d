using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace EPO.Framework.Objects
{
	/// <summary>
	/// Writes objects as XML; XmlBuilder reads it back. The format:
	/// - a value is an element (the root name, or the member's name, XmlConvert-encoded);
	/// - attribute type="name" (TypeSeeker.GetTypeName) on the root, and wherever the value's type differs from
	///   the declared type; attribute null="true" for null;
	/// - strings, primitives, enums, DateTime ("o"), and types that convert to and from an invariant string
	///   (their TypeConverter, e.g. Rectangle, or a static Parse(string), e.g. IPAddress, Guid, TimeSpan) are the
	///   element's text; byte[] is base64 text;
	/// - an array holds one child element "item" per entry;
	/// - another object holds one child per member: its [Field] properties and fields if it has any, else all its
	///   instance fields (public and private, base classes too, not [NonSerialized]).
	/// </summary>
	public static class XmlExporter
	{
		public static string ExportToXmlString (string rootName, object value)
		{
			StringBuilder sb = new StringBuilder ();
			using (StringWriter sw = new StringWriter (sb, CultureInfo.InvariantCulture))
			{
				XmlTextWriter w = new XmlTextWriter (sw);
				ExportToXml (w, rootName, value);
				w.Flush ();
			}
			return sb.ToString ();
		}

		public static void ExportToXml (XmlWriter writer, string rootName, object value)
		{
			Write (writer, rootName, value, null);
		}

		/// <summary>Appends the root element to doc (as its document element if it has none).</summary>
		public static void ExportToXmlNode (XmlDocument doc, string rootName, object value)
		{
			XmlDocument tmp = new XmlDocument ();
			tmp.LoadXml (ExportToXmlString (rootName, value));
			XmlNode node = doc.ImportNode (tmp.DocumentElement, true);
			if (doc.DocumentElement != null)
				doc.DocumentElement.AppendChild (node);
			else
				doc.AppendChild (node);
		}

		private static void Write (XmlWriter writer, string name, object value, Type declared)
		{
			writer.WriteStartElement (XmlConvert.EncodeLocalName (name));
			if (value == null)
			{
				writer.WriteAttributeString ("null", "true");
				writer.WriteEndElement ();
				return;
			}
			Type type = value.GetType ();
			string text;
			if (declared != null && declared != type && declared.IsInstanceOfType (value) && ObjectXml.TryToText (value, declared, out text))
			{
				writer.WriteString (text);
				writer.WriteEndElement ();
				return;
			}
			if (type != declared)
				writer.WriteAttributeString ("type", TypeSeeker.GetTypeName (type));
			if (ObjectXml.TryToText (value, type, out text))
			{
				writer.WriteString (text);
			}
			else if (type.IsArray)
			{
				Type itemType = type.GetElementType ();
				foreach (object item in (Array) value)
					Write (writer, "item", item, itemType);
			}
			else
			{
				foreach (MemberInfo m in ObjectXml.GetMembers (type))
				{
					PropertyInfo p = m as PropertyInfo;
					if (p != null)
						Write (writer, p.Name, p.GetValue (value, null), p.PropertyType);
					else
						Write (writer, m.Name, ((FieldInfo) m).GetValue (value), ((FieldInfo) m).FieldType);
				}
			}
			writer.WriteEndElement ();
		}
	}

	internal static class ObjectXml
	{
		private static readonly Dictionary<Type, MemberInfo[]> members = new Dictionary<Type, MemberInfo[]> ();

		/// <summary>The members written for a type: [Field]s, else all instance fields.</summary>
		internal static MemberInfo[] GetMembers (Type type)
		{
			lock (members)
			{
				MemberInfo[] found;
				if (members.TryGetValue (type, out found))
					return found;
				List<MemberInfo> list = new List<MemberInfo> ();
				const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
				for (Type t = type; t != null && t != typeof (object); t = t.BaseType)
				{
					foreach (PropertyInfo p in t.GetProperties (flags))
						if (p.IsDefined (typeof (FieldAttribute), true) && p.GetIndexParameters ().Length == 0)
							list.Add (p);
					foreach (FieldInfo f in t.GetFields (flags))
						if (f.IsDefined (typeof (FieldAttribute), true))
							list.Add (f);
				}
				if (list.Count == 0)
				{
					for (Type t = type; t != null && t != typeof (object); t = t.BaseType)
						foreach (FieldInfo f in t.GetFields (flags))
							if (!f.IsNotSerialized && !typeof (Delegate).IsAssignableFrom (f.FieldType))
								list.Add (f);
				}
				found = list.ToArray ();
				members[type] = found;
				return found;
			}
		}

		private static MethodInfo GetParse (Type type)
		{
			return type.GetMethod ("Parse", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof (string) }, null);
		}

		private static TypeConverter GetConverter (Type type)
		{
			if (type.IsPrimitive || type == typeof (object) || type.IsArray)
				return null;
			TypeConverter c = TypeDescriptor.GetConverter (type);
			if (c.GetType () == typeof (TypeConverter) || c.GetType () == typeof (ReferenceConverter) || c.GetType () == typeof (CollectionConverter)
				|| !c.CanConvertTo (typeof (string)) || !c.CanConvertFrom (typeof (string)))
				return null;
			return c;
		}

		/// <summary>The value as text of the given type (its own or a base); false if that type is not written as text.</summary>
		internal static bool TryToText (object value, Type type, out string text)
		{
			text = null;
			if (type == typeof (object) || type.IsInterface || type.IsAbstract)
				return false;
			if (value is string || value is char)
				text = value.ToString ();
			else if (value is byte[])
				text = Convert.ToBase64String ((byte[]) value);
			else if (value is DateTime)
				text = ((DateTime) value).ToString ("o", CultureInfo.InvariantCulture);
			else if (type.IsEnum)
				text = value.ToString ();
			else if (value is double || value is float)
				text = ((IFormattable) value).ToString (value is double ? "G17" : "G9", CultureInfo.InvariantCulture);
			else if (type.IsPrimitive || value is decimal)
				text = Convert.ToString (value, CultureInfo.InvariantCulture);
			else if (type.IsArray || HasFields (type))
				return false;
			else
			{
				TypeConverter c = GetConverter (type);
				if (c != null)
					text = c.ConvertToInvariantString (null, value);
				else if (GetParse (type) != null)
					text = Convert.ToString (value, CultureInfo.InvariantCulture);
			}
			return text != null;
		}

		private static bool HasFields (Type type)
		{
			foreach (MemberInfo m in GetMembers (type))
				if (m.IsDefined (typeof (FieldAttribute), true))
					return true;
			return false;
		}

		/// <summary>Parses the text of a text-written type; false if the type is not written as text.</summary>
		internal static bool TryFromText (Type type, string text, out object value)
		{
			value = null;
			if (type == typeof (string))
				value = text;
			else if (type == typeof (char))
				value = text.Length == 0 ? '\0' : text[0];
			else if (type == typeof (byte[]))
				value = Convert.FromBase64String (text);
			else if (type == typeof (DateTime))
				value = DateTime.Parse (text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			else if (type.IsEnum)
				value = Enum.Parse (type, text);
			else if (type.IsPrimitive || type == typeof (decimal))
				value = Convert.ChangeType (text, type, CultureInfo.InvariantCulture);
			else if (type.IsArray || type == typeof (object) || type.IsInterface || type.IsAbstract || HasFields (type))
				return false;
			else
			{
				TypeConverter c = GetConverter (type);
				MethodInfo parse = c == null ? GetParse (type) : null;
				if (c != null)
					value = c.ConvertFromInvariantString (text);
				else if (parse != null)
					value = parse.Invoke (null, new object[] { text });
				else
					return false;
			}
			return true;
		}
	}
}
