using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Principal;

using EPO.Framework.Security;
using EPO.Interfaces.Server;
using EPO.Interfaces.Security;

namespace EPOServerSvc
{
	/// <summary>
	/// Checks logins against the accounts of the server's settings (EPOServerSvc.Accounts), one string each:
	/// "&lt;login name&gt;;&lt;password&gt;;&lt;role&gt;,&lt;role&gt;..." (no ';' in the name or the password).
	/// The accounts get the user ids 1, 2, ... in their order. Without any account only a claimed
	/// administrator (EPOLoginFlags.ClaimAdmin) who is a local, integrated-security OS administrator logs in,
	/// as user id 0 in all the given admin roles.
	/// </summary>
	public class SettingsSecurityProvider : ISecurityProvider
	{
		private class Account
		{
			public int UserId;
			public string Password;
			public string[] Roles;
		}

		private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
		private readonly string[] adminRoles;

		public SettingsSecurityProvider(string[] accountSettings, string[] adminRoles)
		{
			this.adminRoles = adminRoles;
			foreach (string setting in accountSettings)
			{
				string[] parts = setting.Split(new char[] { ';' }, 3);
				Account account = new Account();
				account.UserId = accounts.Count + 1;
				account.Password = parts.Length > 1 ? parts[1] : "";
				account.Roles = parts.Length > 2 ? parts[2].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
				accounts[parts[0]] = account;
			}
		}

		public bool HaveAccounts
		{
			get { return accounts.Count > 0; }
		}

		public IPrincipal Login(UserPasswordHolder login, LoginOptions options, out string loginWarning)
		{
			loginWarning = null;
			if (accounts.Count == 0 && (login.LoginFlags & EPOLoginFlags.ClaimAdmin) != 0
				&& login.OSAdministrator && login.UseIntegratedSecurity && login.ClientIsLocal)
			{
				return new EPOPrincipal(new EPOIdentity(login.UserName, 0), adminRoles);
			}
			Account account;
			if (login.UserName == null || !accounts.TryGetValue(login.UserName, out account) || account.Password != login.Password)
			{
				throw new SecurityException("Unknown user or wrong password");
			}
			return new EPOPrincipal(new EPOIdentity(login.UserName, account.UserId), account.Roles);
		}
	}
}
