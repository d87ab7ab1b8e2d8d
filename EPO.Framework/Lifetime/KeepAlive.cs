using System;

namespace EPO.Framework.Lifetime
{
	/// <summary>Marks remote objects whose proxies a client keeps for a session.</summary>
	public interface IMustBeKeptAlive
	{
	}

	/// <summary>
	/// Holds a remote object until Dispose. The objects (EPOMBRObject) have no lease that can end,
	/// so holding the reference is all that is needed.
	/// </summary>
	public sealed class KeepAlive : IDisposable
	{
		private IMustBeKeptAlive kept;

		public KeepAlive (IMustBeKeptAlive kept)
		{
			this.kept = kept;
		}

		public void Dispose ()
		{
			kept = null;
		}
	}
}
