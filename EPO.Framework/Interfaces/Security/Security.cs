using System;
using System.Security.Principal;
using EPO.Interfaces.Server;

namespace EPO.Interfaces.Security
{
	[Flags]
	public enum EPOLoginFlags
	{
		None = 0,
		ClientIsLocal = 1,
		ClaimAdmin = 2,
		UseIntegratedSecurity = 4,
		EmergencyLogin = 8,
		OSAdministrator = 16,
	}

	/// <summary>A login name, its password and the login flags, as a client sends them.</summary>
	[Serializable]
	public class UserPasswordHolder
	{
		private readonly string userName;
		private string password;
		private EPOLoginFlags loginFlags;

		public UserPasswordHolder (string loginName, string password, EPOLoginFlags flags)
		{
			this.userName = loginName;
			this.password = password;
			this.loginFlags = flags;
		}

		public string UserName { get { return userName; } }

		public string Password { get { return password; } }

		public EPOLoginFlags LoginFlags
		{
			get { return loginFlags; }
			set { loginFlags = value; }
		}

		public bool ClientIsLocal { get { return (loginFlags & EPOLoginFlags.ClientIsLocal) != 0; } }

		public bool UseIntegratedSecurity { get { return (loginFlags & EPOLoginFlags.UseIntegratedSecurity) != 0; } }

		public bool OSAdministrator { get { return (loginFlags & EPOLoginFlags.OSAdministrator) != 0; } }

		public bool EmergencyLogin { get { return (loginFlags & EPOLoginFlags.EmergencyLogin) != 0; } }

		public void ClearPassword ()
		{
			password = null;
		}
	}

	/// <summary>Checks logins; a server loads one as a plug-in.</summary>
	public interface ISecurityProvider
	{
		bool HaveAccounts { get; }

		/// <summary>The principal of a valid login; throws when the login is refused.</summary>
		IPrincipal Login (UserPasswordHolder login, LoginOptions options, out string loginWarning);
	}

	/// <summary>A role the server supports, and what it costs in ePoints.</summary>
	[Serializable]
	public class Role
	{
		private readonly string name;
		private readonly int ePoints;

		public Role (string name, int ePoints)
		{
			this.name = name;
			this.ePoints = ePoints;
		}

		public string Name { get { return name; } }

		public bool HasUserRole (IPrincipal principal)
		{
			return principal != null && principal.IsInRole (name);
		}

		public void CalculateEPoints (EPO.Interfaces.EPointManager.EPOintCalculationContext context)
		{
			context.EPOintsNeeded += ePoints;
		}
	}
}
