using System;
using System.Security.Principal;

namespace EPO.Framework.Security
{
	[Serializable]
	public class EPOIdentity : IIdentity
	{
		private readonly string name;
		private readonly int userId;

		/// <param name="userId">The account's number; 0 or less for a principal without a real account.</param>
		public EPOIdentity (string name, int userId)
		{
			this.name = name;
			this.userId = userId;
		}

		public string Name { get { return name; } }

		public int UserId { get { return userId; } }

		public string AuthenticationType { get { return "EPO"; } }

		public bool IsAuthenticated { get { return true; } }
	}

	[Serializable]
	public class EPOPrincipal : IPrincipal
	{
		private static EPOPrincipal applicationPrincipal;
		[ThreadStatic]
		private static EPOPrincipal currentPrincipal;

		private readonly EPOIdentity identity;
		private readonly string[] roles;

		public EPOPrincipal (EPOIdentity identity, string[] roles)
		{
			this.identity = identity;
			this.roles = roles;
		}

		/// <summary>The principal of this application (the server's own, or the logged-in user's in a client).</summary>
		public static EPOPrincipal ApplicationPrincipal
		{
			get { return applicationPrincipal; }
			set { applicationPrincipal = value; }
		}

		/// <summary>The principal the current thread acts for.</summary>
		public static EPOPrincipal CurrentPrincipal
		{
			get { return currentPrincipal; }
			set { currentPrincipal = value; }
		}

		public EPOIdentity EPOIdentity { get { return identity; } }

		public IIdentity Identity { get { return identity; } }

		public bool IsInRole (string role)
		{
			return Array.IndexOf (roles, role) >= 0;
		}
	}
}
