using System;
using System.Security.Principal;

namespace EPO.Interfaces.EPointManager
{
	/// <summary>A pool of ePoints claimed from the licence; Dispose gives the claim back.</summary>
	public interface IEPointPool : IDisposable
	{
		string Info { set; }
		void StartUpdating ();
		void FinishUpdating ();
		bool Claim (int ePoints);
		int EPointsUsed { get; }
	}

	public interface IEPointManager
	{
		bool EnterpriseLicenseInstalled { get; }
	}

	/// <summary>Adds up the ePoints a principal needs.</summary>
	public class EPOintCalculationContext
	{
		private readonly IPrincipal principal;

		public EPOintCalculationContext (IPrincipal principal)
		{
			this.principal = principal;
		}

		public IPrincipal Principal { get { return principal; } }

		public int EPOintsNeeded { get; set; }
	}
}
