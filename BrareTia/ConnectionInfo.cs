// Saved connections, in the registry (Mono's emulated registry off Windows):
//   HKEY_CURRENT_USER\Software\EPO\EPO-Elements\Connections\<name>   ("Default" when no name is given)
//   values: Server (string: host, host:port or "."), LoginName (string), Password (string: base64 of the
//   password protected for the current user, ProtectedData), UseIntegratedSecurity and AutoConnect (DWORD 0/1),
//   Language (string: a culture name, empty = the system's).
// The emergency login is chosen per start and is not saved.
using System;
using System.Configuration;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using EPO.Interfaces.Security;

namespace BrareTia
{
	/// <summary>
	/// Where and as whom the client logs in.
	/// </summary>
	public class ConnectionInfo
	{
		const string ConnectionsKey = @"Software\EPO\EPO-Elements\Connections";

		public string Server { get; set; } = "";
		public string LoginName { get; set; } = "";
		public string Password { get; set; } = "";
		public bool UseIntegratedSecurity { get; set; }
		public bool EmergencyLogin { get; set; }
		public bool AutoConnect { get; set; }
		public string Language { get; set; } = "";

		public ConnectionInfo()
		{
		}

		public ConnectionInfo Clone()
		{
			return (ConnectionInfo)MemberwiseClone();
		}

		static string KeyName(string name)
		{
			return ConnectionsKey + @"\" + (string.IsNullOrEmpty(name) ? "Default" : name);
		}

		/// <summary>The saved connection of that name (null = the default one); empty when none is saved.</summary>
		public static ConnectionInfo ReadFromRegistry(string name)
		{
			ConnectionInfo ci = new ConnectionInfo();
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName(name)))
			{
				if (key == null)
					return ci;
				ci.Server = (string)key.GetValue("Server", "");
				ci.LoginName = (string)key.GetValue("LoginName", "");
				ci.Password = Unprotect((string)key.GetValue("Password", ""));
				ci.UseIntegratedSecurity = (int)key.GetValue("UseIntegratedSecurity", 0) != 0;
				ci.AutoConnect = (int)key.GetValue("AutoConnect", 0) != 0;
				ci.Language = (string)key.GetValue("Language", "");
			}
			return ci;
		}

		public void SaveToRegistry(string name)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName(name)))
			{
				key.SetValue("Server", Server ?? "");
				key.SetValue("LoginName", LoginName ?? "");
				key.SetValue("Password", Protect(Password));
				key.SetValue("UseIntegratedSecurity", UseIntegratedSecurity ? 1 : 0);
				key.SetValue("AutoConnect", AutoConnect ? 1 : 0);
				key.SetValue("Language", Language ?? "");
			}
		}

		static string Protect(string s)
		{
			if (string.IsNullOrEmpty(s))
				return "";
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser));
		}

		static string Unprotect(string s)
		{
			if (string.IsNullOrEmpty(s))
				return "";
			try
			{
				return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser));
			}
			catch (Exception)
			{
				// Saved by another user or machine: ask again
				return "";
			}
		}

		/// <summary>Enough to log in without asking: a server (unless a server runs in this process) and a login.</summary>
		public bool IsComplete(bool newLocalClient)
		{
			if (newLocalClient && string.IsNullOrEmpty(Server))
				return false;
			return UseIntegratedSecurity || !string.IsNullOrEmpty(LoginName);
		}

		/// <summary>Switches the UI culture of this thread to the connection's language.</summary>
		public void ActivateLocale()
		{
			if (!string.IsNullOrEmpty(Language))
				Thread.CurrentThread.CurrentUICulture = new CultureInfo(Language);
		}

		/// <summary>
		/// The server's remoting URI: the configured "RemotingServer" with host (and port) from Server;
		/// "." is this machine. Null when no server is set.
		/// </summary>
		public Uri ServerUri
		{
			get
			{
				if (string.IsNullOrEmpty(Server))
					return null;
				UriBuilder uri = new UriBuilder(ConfigurationManager.AppSettings["RemotingServer"] ?? "tcp://localhost:8737/");
				string[] hostPort = Server.Trim().Split(':');
				uri.Host = hostPort[0] == "." ? "localhost" : hostPort[0];
				if (hostPort.Length > 1)
					uri.Port = int.Parse(hostPort[1], CultureInfo.InvariantCulture);
				return uri.Uri;
			}
		}

		public EPOLoginFlags LoginFlags
		{
			get
			{
				EPOLoginFlags flags = EPOLoginFlags.None;
				if (UseIntegratedSecurity)
					flags |= EPOLoginFlags.UseIntegratedSecurity;
				if (UseIntegratedSecurity && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
					flags |= EPOLoginFlags.OSAdministrator;	// under Mono: a member of the group root
				if (EmergencyLogin)
					flags |= EPOLoginFlags.EmergencyLogin;
				return flags;
			}
		}

		/// <summary>The login name sent: the operating system's user with integrated security.</summary>
		public string LoginNameToUse
		{
			get { return UseIntegratedSecurity ? Environment.UserName : LoginName; }
		}
	}
}
