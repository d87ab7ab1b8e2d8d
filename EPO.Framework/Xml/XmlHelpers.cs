using System.Collections;
using System.Xml;

namespace EPO.Framework.Xml
{
	public static class CDATAHelper
	{
		/// <summary>Appends text as CDATA sections (a "]]>" in it is split over two sections).</summary>
		public static void AppendCDataNode (XmlElement parent, string text)
		{
			if (text == null)
				return;
			string[] parts = text.Replace ("]]>", "]]\0>").Split ('\0');
			foreach (string p in parts)
				parent.AppendChild (parent.OwnerDocument.CreateCDataSection (p));
		}
	}

	public static class XmlElementWalker
	{
		/// <summary>The first child element of that name; null if none.</summary>
		public static XmlElement First (XmlElement parent, string name)
		{
			return parent[name];
		}
	}

	/// <summary>Enumerates the child elements of that name.</summary>
	public class XmlNodeWalker : IEnumerable
	{
		private readonly ArrayList found = new ArrayList ();

		public XmlNodeWalker (XmlElement parent, string name)
		{
			foreach (XmlNode n in parent.ChildNodes)
				if (n is XmlElement && n.Name == name)
					found.Add (n);
		}

		public IEnumerator GetEnumerator ()
		{
			return found.GetEnumerator ();
		}
	}
}
