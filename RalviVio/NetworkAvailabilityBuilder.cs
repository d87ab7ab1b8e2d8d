/*
 * Merges route availability reports into one state per route ID and splits the result into
 * available and unavailable route lists. Reports about our own routes always overwrite the stored
 * entry and, once stored, cannot be replaced by reports from elsewhere. Other reports replace an
 * entry only when their PublishedAtUtc is strictly newer. Callers feed reports through the Process
 * methods and then call Finish to read the merged lists.
 */
using System.Collections;
using EPO.Framework.Messaging.Clients;

namespace RalviVio
{
    public class NetworkAvailabilityBuilder
    {
        /// <summary>
        /// Keyed by RouteId and holding the winning ServerRouteState for each route.
        /// </summary>
        private Hashtable states = new Hashtable();
        /// <summary>
        /// Cleared by any Process call that receives input, including non-null but empty arrays.
        /// </summary>
        private bool isEmpty = true;

        public NetworkAvailabilityBuilder()
        {
        }

        /// <summary>
        /// An own state overwrites unconditionally. A non-own state is stored for a new ID or
        /// replaces a non-own entry with an older timestamp.
        /// </summary>
        private void Process(ServerRouteState srs)
        {
            object id = srs.RouteInfo.RouteId;
            if (srs.IsOur)
            {
                states[id] = srs;
                return;
            }
            ServerRouteState current = (ServerRouteState) states[id];
            if (current == null)
            {
                states[id] = srs;
                return;
            }

            if (current.IsOur) return;

            // The comparison is strict, so equal timestamps keep the existing entry. For example,
            // an entry stored at t1 as down is replaced by a report at t2 > t1 as up.
            if (current.RouteInfo.PublishedAtUtc < srs.RouteInfo.PublishedAtUtc)
            {
                states[id] = srs;
            }
        }

        /// <summary>
        /// Applies the same rule as Process to reports from other sources, building the state from
        /// the isUp flag and the route info.
        /// </summary>
        private void ProcessOther(bool isUp, ServerRouteInfo routeInfo)
        {
            object id = routeInfo.RouteId;
            ServerRouteState current = (ServerRouteState) states[id];
            if (current == null)
            {
                ServerRouteState state = new ServerRouteState(false, isUp, routeInfo);
                states[id] = state;
                return;
            }

            if (current.IsOur) return;

            if (current.RouteInfo.PublishedAtUtc < routeInfo.PublishedAtUtc)
            {
                ServerRouteState state = new ServerRouteState(false, isUp, routeInfo);
                states[id] = state;
            }
        }

        /// <summary>
        /// Records our route as up before merging the known lists, so the own entry is already in
        /// place and those lists cannot override it.
        /// </summary>
        public void ProcessAvailable(ServerRouteInfo routeInfo, ServerRouteInfo[] knownAvailableRoutes, ServerRouteInfo[] knownUnAvailableRoutes)
        {
            isEmpty = false;
            Process(new ServerRouteState(true, true, routeInfo));
            ProcessAvailable(knownAvailableRoutes, knownUnAvailableRoutes);
        }

        public void ProcessAvailable(ServerRouteInfo[] knownAvailableRoutes, ServerRouteInfo[] knownUnAvailableRoutes)
        {
            if (knownAvailableRoutes != null)
            { 
                isEmpty = false;
                for (int i = 0; i < knownAvailableRoutes.Length; ++i)
                {
                    ProcessOther(true, knownAvailableRoutes[i]);
                }
            }
            if (knownUnAvailableRoutes != null)
            {
                isEmpty = false;
                for (int i = 0; i < knownUnAvailableRoutes.Length; ++i)
                {
                    ProcessOther(false, knownUnAvailableRoutes[i]);
                }
            }
        }

        public void ProcessUnavailable(ServerRouteInfo routeInfo)
        {
            isEmpty = false;
            Process(new ServerRouteState(true, false, routeInfo));
        }

        public bool IsEmpty
        {
            get { return isEmpty;}
        }

        /// <summary>
        /// Hashtable enumeration order is unspecified, so the order of routes in the output arrays
        /// is not defined. Finish does not clear the states, so calling it again returns the same
        /// split.
        /// </summary>
        public void Finish(out ServerRouteInfo[] available, out ServerRouteInfo[] unavailable)
        {
            ArrayList als = new ArrayList();
            ArrayList alu = new ArrayList();
            foreach (DictionaryEntry entry in states)
            {
                ServerRouteState state = (ServerRouteState) entry.Value;
                if (state.IsUp)
                {
                    als.Add(state.RouteInfo);
                }
                else
                {
                    alu.Add(state.RouteInfo);
                }
            }
            available = (ServerRouteInfo[])als.ToArray(typeof(ServerRouteInfo));
            unavailable = (ServerRouteInfo[])alu.ToArray(typeof(ServerRouteInfo));
        }

        /// <summary>
        /// IsOur marks a report about our own route, and IsUp picks which output list Finish puts
        /// it in.
        /// </summary>
        private class ServerRouteState
        {
            public ServerRouteState(bool isOur, bool isUp,  ServerRouteInfo routeInfo)
            {
                IsOur = isOur;
                IsUp = isUp;
                RouteInfo = routeInfo;
            }
            public ServerRouteInfo RouteInfo;
            public bool IsUp;
            public bool IsOur;
        }
    }
}
