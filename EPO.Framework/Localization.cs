// Strings of [Localize] members: the resources named after the object's type in its assembly
// ("<Namespace>.<Type>.resources", i.e. the type's .resx and its culture satellites), key = the member's name.
// A missing resource or key leaves the member as it is.
using System;
using System.Reflection;
using System.Resources;

namespace EPO.Framework
{
	/// <summary>
	/// Marks a string field or settable property that <see cref="EPOApp.Localize"/> fills with its translation.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class LocalizeAttribute : Attribute
	{
	}

	public static partial class EPOApp
	{
		/// <summary>
		/// Sets each [Localize] field and property of the target to its string in the current UI culture.
		/// </summary>
		public static void Localize(object target)
		{
			Type type = target.GetType();
			if (type.Assembly.GetManifestResourceInfo(type.FullName + ".resources") == null)
				return;

			ResourceManager rm = new ResourceManager(type);
			const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			foreach (MemberInfo member in type.GetMembers(all))
			{
				if (!member.IsDefined(typeof(LocalizeAttribute), false))
					continue;

				string text = rm.GetString(member.Name);
				if (text == null)
					continue;

				if (member is FieldInfo)
					((FieldInfo)member).SetValue(target, text);
				else if (member is PropertyInfo)
					((PropertyInfo)member).SetValue(target, text, null);
			}
		}
	}
}
