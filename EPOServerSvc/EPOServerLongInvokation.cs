using System;
using System.Threading;

using EPO.Framework.Actions;
using EPO.Interfaces.Server.Internal;

namespace EPOServerSvc
{
	/// <summary>
	/// An action running on a worker thread of the server; the client gets its result through this handle.
	/// </summary>
	public class EPOServerLongInvokation : MarshalByRefObject, IEPOServerLongInvokation
	{
		private readonly ManualResetEvent done = new ManualResetEvent(false);
		private object result;
		private Exception error;

		public static IEPOServerLongInvokation Start(RemoteEPOServerSvc server, EPOAction action)
		{
			EPOServerLongInvokation invokation = new EPOServerLongInvokation();
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					invokation.result = server.Execute(action);
				}
				catch (Exception e)
				{
					invokation.error = e;
				}
				invokation.done.Set();
			});
			return invokation;
		}

		public bool IsCompleted
		{
			get { return done.WaitOne(0); }
		}

		public object Result
		{
			get
			{
				done.WaitOne();
				if (error != null)
				{
					throw error;
				}
				return result;
			}
		}
	}
}
