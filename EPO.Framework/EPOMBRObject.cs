using System;
using EPO.Framework.Lifetime;

namespace EPO.Framework
{
	/// <summary>Base of the objects handed out over remoting: they live as long as the process (no lease ends).</summary>
	public abstract class EPOMBRObject : MarshalByRefObject, IMustBeKeptAlive
	{
		public override object InitializeLifetimeService ()
		{
			return null;
		}
	}
}
