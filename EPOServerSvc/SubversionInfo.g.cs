// Generated, do not change.
using System;
using System.Resources;
using System.Globalization;

internal sealed class SubversionInfo
{
	private SubversionInfo()
	{
	}
	
	public static Version Version
	{
		get { return new Version(12, 5, 2, 1); }
	}
	
	public static bool IsBeta
	{
		get { return false; }
	}
	
	public static string VersionString
	{
		get
		{
			Version ver = Version;
			if (IsBeta)
			{
				return string.Format(CultureInfo.InvariantCulture, "{0} beta revision {1}", ver.ToString(3), "12.5.2-1-g6e7ac96a4");
			}
			else
			{
				return string.Format(CultureInfo.InvariantCulture, "{0} revision {1}", ver.ToString(3), "12.5.2-1-g6e7ac96a4");
			}
		}
	}
	
	public static string WCUrl
	{
		get { return ""; }
	}
	
	public static string WCRevision
	{
		get { return "1-g6e7ac96a4"; }
	}
	
	public static string TargetFramework
	{
		get { return ".Net 4.0"; }
	}
}
