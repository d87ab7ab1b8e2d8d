/*
 * Advertises the locally published services over UDP discovery, one advertiser per configured
 * publisher setting. A static registry of key, protocol and port entries is kept under one lock.
 * Publish and UnPublish update that registry and forward each entry to every InternalPublisher,
 * which keeps only entries whose key matches its own settings key. Each InternalPublisher creates
 * its UDP publisher on the first matching entry, rewrites the advertised text on every change, and
 * disposes the publisher when its list empties. SetDiscoverable replaces the advertisers and
 * replays the registry onto them. Discovery packets are encrypted and decrypted with the
 * advertiser's key.
 */
using System;
using System.Collections.Generic;
using EPO.Framework.Net;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Encryption;
using System.Security.Cryptography;
using System.IO;
using EPO.Framework.Log;
using System.Collections;
using EPO.Framework.Objects;

namespace RalviVio
{
    public sealed class LocatorPublisher
    {
        #region Publish externally to all clients

        /// <summary>
        /// Guards internalPublishers, discoverableOn and the static published list together. Every
        /// method that reads or swaps them takes this lock.
        /// </summary>
        private static readonly object internalPublishersLock = new object ();
        private static InternalPublisher[] internalPublishers = new InternalPublisher[0];
        private static UdpServicePublisherSettings[] discoverableOn = new UdpServicePublisherSettings[0];

        public static UdpServicePublisherSettings[] DiscoverableOn
        {
            get
            {
                lock (internalPublishersLock)
                {
                    // Returns a copy so callers cannot reorder or replace the stored settings
                    // array.
                    return (UdpServicePublisherSettings[]) discoverableOn.Clone ();
                }
            }
        }

        /// <summary>
        /// Builds the new advertisers outside the lock, since constructing an InternalPublisher
        /// only stores its arguments. The publisher is not created until the first matching Add.
        /// </summary>
        public static void SetDiscoverable (NetworkManager networkManager, MessageServicePublisherSettings[] list)
        {
            InternalPublisher[] newInternalPublishers = new InternalPublisher[list.Length];
            for (int i = 0; i < list.Length; i++)
            {
                newInternalPublishers[i] = new InternalPublisher (networkManager, list[i]);
            }
            lock (internalPublishersLock)
            {
                // The registry must be copied before StopAll, because StopAll replaces published
                // with an empty list. Without the copy nothing would be replayed onto the new
                // advertisers.
                ArrayList al = new ArrayList (published);
                discoverableOn = list;
                // Runs under the already-held lock; Monitor locks are re-entrant, so StopAll's own
                // lock on the same object does not block.
                StopAll ();
                internalPublishers = newInternalPublishers;
                foreach (PublishInfo info in al)
                {
                    // Publish adds each entry back to published and hands it to every new
                    // advertiser. Entries whose key matches none of them stay registered but
                    // unadvertised.
                    Publish (info.Key, info.Protocol, info.Port);
                }
            }
        }

        /// <summary>
        /// Same byte-by-byte rule as Helper.AreKeysEqual: identical references, including two
        /// nulls, are equal, and a single null is not.
        /// </summary>
        private static bool KeysEqual (byte[] k1, byte[] k2)
        {
            if (k1 == k2)
            {
                return true;
            }
            if (k1 == null || k2 == null)
            {
                return false;
            }
            if (k1.Length != k2.Length)
            {
                return false;
            }
            for (int i = 0; i < k1.Length; i++)
            {
                if (k1[i] != k2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One published service entry. Equality needs the same key bytes, protocol and port. The
        /// hash uses only protocol and port, which keeps equal entries hashing alike.
        /// </summary>
        private class PublishInfo
        {
            private byte[] key;
            public PublishInfo (byte[] key, string protocol, string port)
            {
                this.key = key;
                this.protocol = protocol;
                this.port = port;
            }
            public byte[] Key
            {
                get
                {
                    return key;
                }
                set
                {
                    key = value;
                }
            }
            private string protocol;
            public string Protocol
            {
                get
                {
                    return protocol;
                }
                set
                {
                    protocol = value;
                }
            }
            private string port;
            public string Port
            {
                get
                {
                    return port;
                }
                set
                {
                    port = value;
                }
            }
            /// <summary>
            /// Text form that goes into the advertisement, for example "tcp:7472".
            /// </summary>
            public string What
            {
                get
                {
                    return string.Format ("{0}:{1}", protocol, port);
                }
            }

            public override int GetHashCode ()
            {
                return port.GetHashCode () ^ protocol.GetHashCode ();
            }

            public override bool Equals (object obj)
            {
                PublishInfo inf = obj as PublishInfo;
                if (inf == null)
                {
                    return false;
                }
                return KeysEqual (key, inf.key) && object.Equals (protocol, inf.protocol) && object.Equals (port, inf.port);
            }
        }

        /// <summary>
        /// Registry of everything published, independent of which advertisers exist, so it can be
        /// replayed when SetDiscoverable swaps them. Duplicate entries are not stored.
        /// </summary>
        private static ArrayList published = new ArrayList ();

        public static void Publish (byte[] key, string protocol, string port)
        {
            PublishInfo info = new PublishInfo (key, protocol, port);
            lock (internalPublishersLock)
            {
                // Contains uses PublishInfo.Equals, so publishing the same key, protocol and port
                // twice keeps one entry. It is still forwarded to the advertisers, which
                // deduplicate as well.
                if (!published.Contains (info))
                {
                    published.Add (info);
                }
                foreach (InternalPublisher p in internalPublishers)
                {
                    p.Add (info);
                }
            }
        }

        public static void UnPublish (byte[] key, string protocol, string port)
        {
            PublishInfo info = new PublishInfo (key, protocol, port);
            lock (internalPublishersLock)
            {
                // Removes only the first equal entry; since Publish never stores duplicates, that
                // is the only one.
                published.Remove (info);
                foreach (InternalPublisher p in internalPublishers)
                {
                    p.Remove (info);
                }
            }
        }

        /// <summary>
        /// Swaps out the advertisers and clears the registry under the lock. Stopping each old
        /// advertiser happens outside the lock unless the caller already holds it, as
        /// SetDiscoverable does.
        /// </summary>
        public static void StopAll ()
        {
            InternalPublisher[] targets;
            lock (internalPublishersLock)
            {
                targets = internalPublishers;
                internalPublishers = new InternalPublisher[0];
                published = new ArrayList ();
            }
            foreach (InternalPublisher p in targets)
            {
                try
                {
                    // A failure in one advertiser is swallowed so the remaining ones are still
                    // stopped.
                    p.StopAll ();
                }
                catch { }
            }
        }

        /// <summary>
        /// Advertises the entries sharing one settings key on one UDP publisher setting. Its own
        /// lock serializes Add, Remove and StopAll.
        /// </summary>
        private class InternalPublisher
        {
            private MessageServicePublisherSettings settings;
            private NetworkManager networkManager;
            private MessageServicePublisher publisher = null;
            public InternalPublisher (NetworkManager networkManager, MessageServicePublisherSettings settings)
            {
                this.networkManager = networkManager;
                this.settings = settings;
            }
            private ArrayList published = new ArrayList ();
            /// <summary>
            /// Joins the distinct What strings in first-seen order with "|". For example, entries
            /// tcp:7472, tcp:7472 and udp:80 with different keys give "tcp:7472|udp:80".
            /// </summary>
            private string GetAdvertised ()
            {
                ArrayList all = new ArrayList ();
                foreach (PublishInfo p in published)
                {
                    string what = p.What;
                    if (!all.Contains (what))
                    {
                        all.Add (what);
                    }
                }
                return string.Join ("|", (string[]) all.ToArray (typeof (string)));
            }

            public void Add (PublishInfo info)
            {
                lock (this)
                {
                    // Entries published with a different key are ignored, so each advertiser
                    // announces only services reachable with its own key.
                    if (!KeysEqual (info.Key, settings.EncryptionKeyAsBytes))
                    {
                        return;
                    }
                    using (LogHolder closer = new LogHolder (GetType ()))
                    {
                        closer.LogI ("Advertising: {0}", info.What);
                        if (!published.Contains (info))
                        {
                            published.Add (info);
                        }
                        // The publisher is created lazily on the first accepted entry. If creation
                        // fails the entry stays in the list and the next Add tries again.
                        if (publisher == null)
                        {
                            try
                            {
                                publisher = new MessageServicePublisher (networkManager, settings);
                            }
                            catch (Exception ex)
                            {
                                closer.LogE ("Unable to create MessageServicePublisher {0}: {1}", settings, ex);
                                return;
                            }
                        }
                        string adv = GetAdvertised ();
                        closer.LogD ("Now advertising on {0}: {1}", settings, adv);
                        // Setting Advertise replaces the whole advertised text each time, so it
                        // always reflects the full current list.
                        publisher.Advertise = adv;
                    }
                }
            }

            /// <summary>
            /// Clears the list, then Remove(null) skips the key check and removal and falls
            /// straight through to disposing the publisher because the count is zero.
            /// </summary>
            public void StopAll ()
            {
                lock (this)
                {
                    published.Clear ();
                    Remove (null);
                }
            }

            public void Remove (PublishInfo info)
            {
                lock (this)
                {
                    if (info != null)
                    {
                        // A mismatched key returns before logging, matching Add, which never
                        // stored such an entry.
                        if (!KeysEqual (info.Key, settings.EncryptionKeyAsBytes))
                        {
                            return;
                        }
                    }
                    using (LogHolder closer = new LogHolder (GetType ()))
                    {
                        if (info != null)
                        {
                            closer.LogI ("Removing advertising on {0}: {1}", settings, info.What);
                            int i = published.IndexOf (info);
                            if (i >= 0)
                            {
                                published.RemoveAt (i);
                            }
                        }
                        // When the last entry goes the publisher is disposed and set to null, so a
                        // later Add creates a fresh one.
                        if (published.Count == 0 && publisher != null)
                        {
                            closer.LogI ("Nothing is left to be advertised on {0}...", settings);
                            publisher.Dispose ();
                            publisher = null;
                        }
                        else if (publisher != null)
                        {
                            string adv = GetAdvertised ();
                            closer.LogD ("Now advertising on {0}: {1}", settings, adv);
                            publisher.Advertise = adv;
                        }
                    }
                }
            }

            /// <summary>
            /// UDP service publisher for MessageServicesLocator.ServiceGuid that encrypts outgoing
            /// and decrypts incoming discovery packets. It uses the key captured when it was
            /// constructed.
            /// </summary>
            private class MessageServicePublisher : UdpServicePublisher
            {
                private byte[] key;
                private NetworkManager networkManager;
                public MessageServicePublisher (NetworkManager networkManager, MessageServicePublisherSettings settings)
                    : base (MessageServicesLocator.ServiceGuid, settings)
                {
                    this.networkManager = networkManager;
                    // The settings getter returns a clone, so later changes to the settings' key
                    // do not affect this publisher.
                    key = settings.EncryptionKeyAsBytes;
                }

                protected override void BeforeSend (ref byte[] request)
                {
                    // If GetEncryptor returns null the request is passed to the base unencrypted.
                    SymmetricAlgorithm enc = Configuration.GetEncryptor (key, MessageServicesLocator.LocatorIV);
                    if (enc != null)
                    {
                        using (MemoryStream to = new MemoryStream ())
                        {
                            using (CryptoStream fromStream = new CryptoStream (to, enc.CreateEncryptor (), CryptoStreamMode.Write))
                            {
                                fromStream.Write (request, 0, request.Length);
                                // FlushFinalBlock writes the padded final block; without it the
                                // ciphertext would be truncated before ToArray.
                                fromStream.FlushFinalBlock ();
                            }
                            request = to.ToArray ();
                        }
                    }
                    base.BeforeSend (ref request);
                }

                /// <summary>
                /// Incoming requests are dropped without reaching the base class while the network
                /// manager has discovery disabled. A null manager never blocks them.
                /// </summary>
                protected override void Received (ref byte[] request)
                {
                    if (networkManager != null)
                    {
                        if (!networkManager.DiscoveryEnabled)
                        {
                            return;
                        }
                    }
                    SymmetricAlgorithm enc = Configuration.GetEncryptor (key, MessageServicesLocator.LocatorIV);
                    if (enc != null)
                    {
                        using (MemoryStream to = new MemoryStream ())
                        {
                            using (MemoryStream fromStream = new MemoryStream (request))
                            {
                                fromStream.Position = 0;
                                using (CryptoStream c = new CryptoStream (fromStream, enc.CreateDecryptor (), CryptoStreamMode.Read))
                                {
                                    // Reads the plaintext in 128-byte chunks until the
                                    // CryptoStream reports end of data.
                                    byte[] buf = new byte[128];
                                    for (; ; )
                                    {
                                        int cbRead = c.Read (buf, 0, buf.Length);
                                        if (cbRead <= 0)
                                        {
                                            break;
                                        }
                                        to.Write (buf, 0, cbRead);
                                    }
                                }
                            }
                            to.Position = 0;
                            request = to.ToArray ();
                        }
                    }
                    base.Received (ref request);
                }
            }
        }

        #endregion
    }
}
