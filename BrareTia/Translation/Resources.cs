using System;
using System.Resources;

namespace BrareTia.Translation
{
	/// <summary>
	/// The translated texts of a type: its resources ("&lt;Namespace&gt;.&lt;Type&gt;.resources", from the type's .resx).
	/// </summary>
	public static class Resources
	{
		/// <summary>The texts of the type, or null when it has none.</summary>
		public static ResourceManager GetManager(Type type)
		{
			if (type.Assembly.GetManifestResourceInfo(type.FullName + ".resources") == null)
				return null;
			return new ResourceManager(type);
		}
	}
}
