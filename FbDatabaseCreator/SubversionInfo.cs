/*
 * Exposes fixed build identification: a version number, a beta flag and a formatted version string
 * with a revision tag.
 */
using System;
using System.Globalization;

internal sealed class SubversionInfo
{
		/// <summary>
		/// Private constructor; only the static members are used.
		/// </summary>
		private SubversionInfo()
		{
		}

		public static Version Version => new Version(12, 5, 2, 1);

		public static bool IsBeta => false;

		public static string VersionString
		{
			get
			{
				var version = Version;
				// The three-part version, such as "12.5.2", is combined with the revision tag, and
				// "beta" is inserted when IsBeta is true.
				if (IsBeta)
					return string.Format(CultureInfo.InvariantCulture, "{0} beta revision {1}", version.ToString(3), "12.5.2-1-g6e7ac96a4");
				return string.Format(CultureInfo.InvariantCulture, "{0} revision {1}", version.ToString(3), "12.5.2-1-g6e7ac96a4");
			}
		}

		public static string WCUrl => "";

		public static string WCRevision => "1-g6e7ac96a4";

		public static string TargetFramework => ".Net 4.0";
}
