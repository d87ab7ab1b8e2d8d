/*
 * Rewrites messages from its postbox according to a stored route and sends them on. If the route
 * has a postbox, that postbox replaces the message's target, and the route's transits are placed
 * in front of the existing To transits. The message is then stored in the in-postbox, where InBox
 * dispatches it again. InstallNewRoute can replace the route at runtime: each install keeps its
 * own clone, and a lock guards only the swap of the reference. OutputDebugInfo prints the route,
 * using one line per branch when the route is a single split transit.
 */
using EPO.Framework;
using EPO.Framework.Messaging;
using EPO.Framework.Log;

namespace RalviVio.PostBoxHandlers
{
	public class ResolveHandler : PostBoxHandler
	{
		#region Constructor
		public ResolveHandler(PostBoxManager postBoxManager, PostBox postBox, MessageRoute route)
			: base(postBox)
		{
			this.postBoxManager = postBoxManager;
            this.route = route.Clone();
		}
		#endregion

		PostBoxManager postBoxManager;
		
		MessageRoute route;
		public override bool AllowCallOnStored
		{
			get { return true; }
		}

		public override bool AllowReentrant
		{
			get { return true; }
		}

		public override bool OneThreadOnly
		{
			get { return false; }
		}

		public override bool HandlesMessages
		{
			get { return true; }
		}

		public void InstallNewRoute(MessageRoute route)
		{
			lock (this)
			{
				this.route = route.Clone();
			}
		}

		protected override void Tick()
		{
		}

		protected override void ProcessMessage(Message message, out int waitMs)
		{
			waitMs = -1;
			MessageRoute newRoute;
			lock (this)
			{
				newRoute = route;
			}
            // A null or empty route postbox leaves the message's own target in place.
            if (newRoute.PostBox != null && newRoute.PostBox != "") 
				message.To.PostBox = newRoute.PostBox;
            newRoute.AddTransitsToAtStart(message.To); 
			postBoxManager.InPostBox.Store(message);
		}

		private void WriteRoute(MessageRoute route)
		{
			if (route == null)
				return;

			// A route with no transits prints only its postbox, one transit prints that transit,
			// and longer routes print RouteAsString.
			if (route.Count == 0)
			{
				if (route.PostBox != null && route.PostBox != "")
					Output.WriteLine("       -> postbox {0}", route.PostBox);
			}
			else if (route.Count == 1)
			{
				if (route.PostBox != null && route.PostBox != "")
					Output.WriteLine("       -> {0} on {1}", route.PostBox, route.Get(0));
				else
					Output.WriteLine("       -> on {0}", route.Get(0));
			}
			else
			{
				if (route.PostBox != null && route.PostBox != "")
					Output.WriteLine("       -> {0} on {1}", route.PostBox, route.RouteAsString);
				else
					Output.WriteLine("       -> on {0}", route.RouteAsString);
			}
		}

		public override void OutputDebugInfo()
		{
			MessageRoute newRoute;
			lock (this)
			{
				newRoute = route;
			}
			if (newRoute != null && newRoute.Count == 1)
			{
				SplitTransit splitTransit = newRoute.Get(0) as SplitTransit;
				if (splitTransit != null)
				{
					for (int i = 0; i < splitTransit.Count; i++)
						WriteRoute(splitTransit[i]);
					return;
				}
			}
			WriteRoute(newRoute);
		}
	}
}
