// STAND-IN for the ePoint licence manager (EPO.Interfaces.EPointManager.EPointManager), which cannot be had here.
// It holds no licence: every claim is refused and no enterprise licence is reported. Never add a key, setting
// or date that lets a claim pass.
using System;
using EPO.Framework;

namespace EPO.Interfaces.EPointManager
{
	public class EPointManager : EPOMBRObject, IEPointManager
	{
		private static readonly EPointManager instance = new EPointManager ();

		public static EPointManager Instance { get { return instance; } }

		public static IEPointPool CreatePool (string poolName)
		{
			return new RefusingPool ();
		}

		public bool EnterpriseCheck ()
		{
			return false;
		}

		public bool EnterpriseLicenseInstalled { get { return false; } }

		private sealed class RefusingPool : IEPointPool
		{
			public string Info { set { } }
			public void StartUpdating () { }
			public void FinishUpdating () { }
			public bool Claim (int ePoints) { return false; }
			public int EPointsUsed { get { return 0; } }
			public void Dispose () { }
		}
	}
}
