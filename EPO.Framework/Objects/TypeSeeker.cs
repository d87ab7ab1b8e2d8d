using System;
using System.Collections.Generic;
using System.Reflection;

namespace EPO.Framework.Objects
{
	/// <summary>
	/// Names of types in the object XML: the [ShortTypeName] if the type has one, else the full name;
	/// an array type is its element type's name followed by "[]".
	/// </summary>
	public static class TypeSeeker
	{
		private static readonly Dictionary<string, Type> byName = new Dictionary<string, Type> ();
		private static int assemblyCount;

		public static string GetTypeName (Type type)
		{
			if (type.IsArray)
				return GetTypeName (type.GetElementType ()) + "[]";
			ShortTypeNameAttribute sn = (ShortTypeNameAttribute) Attribute.GetCustomAttribute (type, typeof (ShortTypeNameAttribute), false);
			return sn != null ? sn.Name : type.FullName;
		}

		/// <summary>The type of a name written by GetTypeName, searched in the loaded assemblies; null if none.</summary>
		public static Type FindType (string name)
		{
			if (name.EndsWith ("[]"))
			{
				Type e = FindType (name.Substring (0, name.Length - 2));
				return e == null ? null : e.MakeArrayType ();
			}
			lock (byName)
			{
				Type t;
				Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies ();
				if (assemblies.Length != assemblyCount)
				{
					byName.Clear ();
					assemblyCount = assemblies.Length;
				}
				if (byName.TryGetValue (name, out t))
					return t;
				t = Type.GetType (name, false);
				foreach (Assembly a in assemblies)
				{
					if (t != null)
						break;
					t = a.GetType (name, false);
				}
				foreach (Assembly a in assemblies)
				{
					if (t != null)
						break;
					if (a.IsDynamic)
						continue;
					Type[] types;
					try
					{
						types = a.GetTypes ();
					}
					catch (ReflectionTypeLoadException ex)
					{
						types = ex.Types;
					}
					foreach (Type c in types)
					{
						if (c != null && c.IsDefined (typeof (ShortTypeNameAttribute), false) && GetTypeName (c) == name)
						{
							t = c;
							break;
						}
					}
				}
				byName[name] = t;
				return t;
			}
		}
	}
}
