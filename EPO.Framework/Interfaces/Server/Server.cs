using System;
using System.Security.Principal;
using EPO.Framework.Actions;
using EPO.Framework.Security;
using EPO.Interfaces.Security;
using EPO.Interfaces.Server.Internal;

namespace EPO.Interfaces.Server
{
	/// <summary>The remote object "EPOServerSvc" of an EPO server.</summary>
	public interface IEPOServer
	{
		DateTime ServerTime { get; }
		Version VersionNumber { get; }
		string VersionRevision { get; }
		string VersionAdditionalInformation { get; }
		string ServerName { get; }
		EPOPrincipal GetServerPrincipal ();
		Role[] InstalledRoles { get; }
		IEPOServerClientSession Login (UserPasswordHolder login);
		IEPOServerClientSession Login (UserPasswordHolder login, int clientVersion);
		object Execute (EPOAction action);
		IEPOServerLongInvokation ExecuteLong (EPOAction action);
	}

	/// <summary>A client's session on the server, returned by a login.</summary>
	public interface IEPOServerClientSession
	{
		string LoginWarning { get; }
		void SessionClosed ();
		string[] ClientPluginFactoriesInXml { get; }
		string[] LoadSessionSettingsAsXml ();
		void PersistSessionSettingsAsXml (string[] settings);
		object[] GlobalServerPlugins { get; }
		object[] UserServerPlugins { get; }
		IPrincipal Principal { get; }
		bool IsEmergencyLogon { get; }
	}

	[Serializable]
	public class LoginOptions
	{
		/// <summary>The ePoints to claim; null = the sum of the costs of the user's roles.</summary>
		public int? EPointCost { get; set; }

		public string ClientName { get; set; }
	}

	/// <summary>One client plug-in a server hands to its clients, as XML; sorted by that XML.</summary>
	public abstract class ClientConfigurationItem : IComparable
	{
		public abstract string GetClientPluginAsXml ();

		public int CompareTo (object other)
		{
			return string.CompareOrdinal (GetClientPluginAsXml (), ((ClientConfigurationItem) other).GetClientPluginAsXml ());
		}
	}

	public interface IProvideClientConfigurationItems
	{
		ClientConfigurationItem[] GetClientConfiguration ();
	}
}
