/*
 * Static equality and lookup helpers for byte keys, Guid arrays, arrays of any element type, and
 * arrays or lists of ServerRouteInfo matched by RouteId. Each comparison first treats two
 * identical references, including two nulls, as equal and a single null as unequal. Only then does
 * it compare lengths and elements position by position. The route lookups scan from index 0,
 * return the first match, and report absence as null or -1. A private constructor keeps the class
 * from being instantiated.
 */
using System;
using System.Collections.Generic;
using EPO.Framework.Messaging.Clients;
using EPO.Framework.Messaging.Commands;
using EPO.Framework.Messaging;
using EPO.Framework.Xml;
using EPO.Framework.Objects;
using EPO.Framework.Settings;
using System.Collections;
using EPO.Framework.Net;
using EPO.Framework.Messaging.Encryption;
using System.Security.Cryptography;
using EPO.Framework.Log;
using EPO.Framework.Threading;
using EPO.Framework.IO;

namespace RalviVio
{
    public sealed class Helper
    {
        private Helper ()
        {
        }

        /// <summary>
        /// Compares byte by byte, so {1,2} and {1,2} are equal while {1,2} and {2,1} are not.
        /// Arrays of different length return false without a loop.
        /// </summary>
        public static bool AreKeysEqual (byte[] key1, byte[] key2)
        {
            if (key1 == key2)
            {
                return true;
            }
            if (key1 == null || key2 == null)
            {
                return false;
            }
            if (key1.Length != key2.Length)
            {
                return false;
            }
            for (int i = 0; i < key1.Length; ++i)
            {
                if (key1[i] != key2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Order matters: {a,b} and {b,a} compare unequal. The hash-code test before Equals can
        /// reject a pair early, but Equals decides the result.
        /// </summary>
        public static bool AreGuidArraysEqual (Guid[] a1, Guid[] a2)
        {
            if (a1 == a2)
            {
                return true;
            }
            if (a1 == null || a2 == null)
            {
                return false;
            }
            if (a1.Length != a2.Length)
            {
                return false;
            }
            for (int i = 0; i < a1.Length; ++i)
            {
                Guid g1 = a1[i];
                Guid g2 = a2[i];
                if (g1.GetHashCode () != g2.GetHashCode () || !a1[i].Equals (a2[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Elements are boxed by GetValue and compared with object.Equals, so element types must
        /// match as well as values. For example, an Int32 1 and an Int64 1 compare unequal.
        /// </summary>
        public static bool AreArraysEqual (Array a1, Array a2)
        {
            if (a1 == a2)
            {
                return true;
            }
            if (a1 == null || a2 == null)
            {
                return false;
            }
            if (a1.Length != a2.Length)
            {
                return false;
            }
            for (int i = 0; i < a1.Length; ++i)
            {
                if (!object.Equals (a1.GetValue (i), a2.GetValue (i)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A null array yields null rather than an exception. With several entries sharing a
        /// RouteId, the lowest index wins.
        /// </summary>
        public static ServerRouteInfo FindServerRouteInfoIn (ServerRouteInfo[] a, Guid routeId)
        {
            if (a == null)
            {
                return null;
            }
            int hash = routeId.GetHashCode ();
            for (int i = 0; i < a.Length; i++)
            {
                Guid id = a[i].RouteId;
                if (id.GetHashCode () == hash && id.Equals (routeId))
                {
                    return a[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Every element is cast to ServerRouteInfo, so the list must hold only that type or the
        /// cast throws InvalidCastException.
        /// </summary>
        public static int IndexOfServerRouteInfo (IList l, Guid routeId)
        {
            if (l == null)
            {
                return -1;
            }
            int hash = routeId.GetHashCode ();
            for (int i = 0; i < l.Count; i++)
            {
                ServerRouteInfo info = (ServerRouteInfo) l[i];
                Guid id = info.RouteId;
                if (id.GetHashCode () == hash && routeId.Equals (id))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Array overload with the same contract as the IList version: -1 for a null array or no
        /// match, otherwise the first matching index.
        /// </summary>
        public static int IndexOfServerRouteInfo (ServerRouteInfo[] l, Guid routeId)
        {
            if (l == null)
            {
                return -1;
            }
            int hash = routeId.GetHashCode ();
            for (int i = 0; i < l.Length; i++)
            {
                Guid id = l[i].RouteId;
                if (id.GetHashCode () == hash && routeId.Equals (id))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// True exactly when the array overload of IndexOfServerRouteInfo finds the RouteId.
        /// </summary>
        public static bool ContainsServerRouteInfo (ServerRouteInfo[] l, Guid routeId)
        {
            return IndexOfServerRouteInfo (l, routeId) >= 0;
        }
    }
}
