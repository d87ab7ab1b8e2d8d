/*
 * Publisher settings for UDP discovery that add an encryption key to the base UDP settings. The
 * key is held as cloned bytes and persisted as a string through Configuration's conversions.
 * LocatorPublisher compares this key with each published entry's key to decide what to advertise.
 */
using EPO.Framework.Net;
using EPO.Framework.Objects;
using EPO.Framework.Messaging.Encryption;

namespace RalviVio
{
    [ShortTypeName ("MessageServicePublisherSettings")]
    public class MessageServicePublisherSettings : UdpServicePublisherSettings
    {
        /// <summary>
        /// Starts as Configuration.DefaultEncryptionKey. Both accessors clone, so callers cannot
        /// change the stored key by editing an array.
        /// </summary>
        private byte[] encryptionKeyAsBytes = Configuration.DefaultEncryptionKey;
        public MessageServicePublisherSettings ()
        {
        }
        /// <summary>
        /// Passes the port to the base UDP settings; RalviVio uses 7472 for its default.
        /// </summary>
        public MessageServicePublisherSettings (int portNumber)
            : base (portNumber)
        {
        }
        public byte[] EncryptionKeyAsBytes
        {
            get
            {
                byte[] tmpVal = encryptionKeyAsBytes;
                if (tmpVal != null)
                {
                    tmpVal = (byte[]) tmpVal.Clone ();
                }
                return tmpVal;
            }
            set
            {
                if (value != null)
                {
                    value = (byte[]) value.Clone ();
                }
                encryptionKeyAsBytes = value;
            }
        }

        /// <summary>
        /// The persisted string form. The getter converts a cloned copy with KeyToString, and the
        /// setter parses with StringToKey before the cloning byte setter stores it.
        /// </summary>
        [Field]
        public string EncryptionKey
        {
            get
            {
                return Configuration.KeyToString (EncryptionKeyAsBytes);
            }
            set
            {
                EncryptionKeyAsBytes = Configuration.StringToKey (value);
            }
        }
    }
}
