using System;

namespace EPO.Framework.Actions
{
	/// <summary>A piece of work sent to the server or stored for the next start.</summary>
	[Serializable]
	public abstract class EPOAction
	{
		public abstract object Execute ();
	}
}
