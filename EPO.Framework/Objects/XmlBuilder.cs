using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace EPO.Framework.Objects
{
	/// <summary>Builds objects from the XML that XmlExporter writes (the format is stated there).</summary>
	public static class XmlBuilder
	{
		public static object BuildFromXmlString (Type expected, string xml)
		{
			XmlDocument doc = new XmlDocument ();
			doc.LoadXml (xml);
			return BuildFromXml (expected, doc.DocumentElement);
		}

		/// <summary>expected null: the type is taken from the element's type attribute.</summary>
		public static object BuildFromXml (Type expected, XmlElement element)
		{
			return Build (expected, element, null);
		}

		/// <summary>Sets the members of an existing object from the element.</summary>
		internal static void Populate (object target, XmlElement element)
		{
			Build (target.GetType (), element, target);
		}

		private static object Build (Type declared, XmlElement e, object current)
		{
			if (e.GetAttribute ("null") == "true")
				return null;
			Type type = declared;
			string typeName = e.GetAttribute ("type");
			if (typeName.Length > 0)
			{
				type = TypeSeeker.FindType (typeName);
				if (type == null)
					throw new XmlException ("Unknown type " + typeName);
			}
			if (type == null)
				throw new XmlException ("No type given for element " + e.Name);
			object value;
			if (ObjectXml.TryFromText (type, e.InnerText, out value))
				return value;
			if (type.IsArray)
			{
				XmlNodeList items = e.SelectNodes ("item");
				Array a = Array.CreateInstance (type.GetElementType (), items.Count);
				for (int i = 0; i < items.Count; i++)
					a.SetValue (Build (type.GetElementType (), (XmlElement) items[i], null), i);
				return a;
			}
			object obj = current != null && current.GetType () == type && !type.IsValueType ? current : Create (type);
			foreach (MemberInfo m in ObjectXml.GetMembers (type))
			{
				XmlElement child = e[XmlConvert.EncodeLocalName (m.Name)];
				if (child == null)
					continue;
				PropertyInfo p = m as PropertyInfo;
				if (p != null)
				{
					object old = p.CanRead ? p.GetValue (obj, null) : null;
					object v = Build (p.PropertyType, child, old);
					if (p.CanWrite)
						p.SetValue (obj, v, null);
				}
				else
				{
					FieldInfo f = (FieldInfo) m;
					f.SetValue (obj, Build (f.FieldType, child, f.GetValue (obj)));
				}
			}
			return obj;
		}

		private static object Create (Type type)
		{
			if (type.IsValueType)
				return Activator.CreateInstance (type);
			ConstructorInfo c = type.GetConstructor (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (c != null)
				return c.Invoke (null);
			return FormatterServices.GetUninitializedObject (type);
		}
	}
}
