using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace EPO.Framework.Remoting
{
	/// <summary>A proxy of an interface that passes each call on to every added object.</summary>
	public class Dispatcher : RealProxy
	{
		private readonly List<MarshalByRefObject> targets = new List<MarshalByRefObject> ();

		public Dispatcher (Type interfaceType) : base (interfaceType)
		{
		}

		/// <summary>The proxy, to cast to the interface.</summary>
		public object TransparentProxy { get { return GetTransparentProxy (); } }

		public void Add (MarshalByRefObject target)
		{
			lock (targets)
				targets.Add (target);
		}

		/// <summary>Removes the object; throws when it was not added.</summary>
		public void Remove (MarshalByRefObject target)
		{
			lock (targets)
				if (!targets.Remove (target))
					throw new ArgumentException ("The object is not in the dispatcher", "target");
		}

		/// <summary>Calls each object in turn; the first error is thrown after all were called. Returns nothing.</summary>
		public override IMessage Invoke (IMessage msg)
		{
			IMethodCallMessage call = (IMethodCallMessage) msg;
			MarshalByRefObject[] all;
			lock (targets)
				all = targets.ToArray ();
			Exception error = null;
			foreach (MarshalByRefObject target in all)
			{
				try
				{
					call.MethodBase.Invoke (target, call.Args);
				}
				catch (TargetInvocationException e)
				{
					if (error == null)
						error = e.InnerException;
				}
			}
			if (error != null)
				return new ReturnMessage (error, call);
			return new ReturnMessage (null, null, 0, call.LogicalCallContext, call);
		}
	}
}
