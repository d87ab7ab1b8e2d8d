using System;

namespace EPO.Framework.Messaging
{
	/// <summary>
	/// Post box names: parts separated by '/', each part one or more letters, digits or any of "_-.:#*@+=$!~()[]{},;'&amp;%",
	/// not "." or ".."; at most 255 characters. Compared without regard to case.
	/// </summary>
	public static class PostBoxName
	{
		public const string SystemInPostBox = "In";
		public const string SystemErrorsPostBox = "Errors";
		public const string SystemVoidPostBox = "Void";
		public const string SystemCommandsPostBox = "Commands";
		/// <summary>Root of the transit protocols' post boxes (&lt;root&gt;/split, /halt, /tcpip, /resolve); apart
		/// from "Protocol/Halt", the halt commands' box.</summary>
		public const string SystemProtocolRootPostBox = "Protocol/Transit";

		private const string allowed = "_-.:#*@+=$!~()[]{},;'&%";

		public static bool IsNameValid (string name)
		{
			if (string.IsNullOrEmpty (name) || name.Length > 255)
				return false;
			foreach (string part in name.Split ('/'))
			{
				if (part.Length == 0 || part == "." || part == "..")
					return false;
				foreach (char c in part)
					if (!char.IsLetterOrDigit (c) && allowed.IndexOf (c) < 0)
						return false;
			}
			return true;
		}

		public static void ThrowIfNotValid (string name)
		{
			if (!IsNameValid (name))
				throw new ArgumentException ("Invalid post box name: " + name);
		}

		public static bool AreNamesEqual (string name1, string name2)
		{
			return string.Equals (name1, name2, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>True when child lies below parent.</summary>
		public static bool IsParentOf (string child, string parent)
		{
			return child != null && child.Length > parent.Length + 1 && child[parent.Length] == '/'
				&& AreNamesEqual (child.Substring (0, parent.Length), parent);
		}

		/// <summary>The post box whose messages the resolve name forwards.</summary>
		public static string ResolvePostBox (string resolveName)
		{
			return "Resolve/" + resolveName;
		}
	}
}
