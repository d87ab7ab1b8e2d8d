/*
 * Settings object for one TCP listening endpoint: an address, a port and an encryption key. The
 * key is stored as bytes but exposed for persistence as a string through Configuration's
 * conversions. ToString gives a readable description that RalviVio uses when a listener cannot be
 * created.
 */
using EPO.Framework.Objects;
using System.Net;
using System.ComponentModel;
using System.Security.Cryptography;
using EPO.Framework.Messaging.Encryption;

namespace RalviVio
{
    [ShortTypeName ("ListenOn")]
    public class ListenOn
    {
        /// <summary>
        /// Defaults to IPAddress.Any, which ToString treats as listening on every interface.
        /// </summary>
        private IPAddress ipAddress = IPAddress.Any;
        [Field]
        [TypeConverter (typeof (EPO.Framework.ComponentModel.IPAddressTypeConverter))]
        public IPAddress IPAddress
        {
            get
            {
                return ipAddress;
            }
            set
            {
                ipAddress = value;
            }
        }
        
        /// <summary>
        /// Default port 7472, the same number RalviVio uses for its default discovery settings.
        /// </summary>
        private int port = 7472;
        [Field]
        public int Port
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
        /// Starts as Configuration.DefaultEncryptionKey. Both accessors clone the array, so neither
        /// callers nor later changes to a passed-in array can alter the stored key.
        /// </summary>
        private byte[] encryptionKeyAsBytes = Configuration.DefaultEncryptionKey;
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
        /// Only this string form carries the Field attribute. Reading converts the cloned bytes
        /// with KeyToString, and writing parses with StringToKey and stores through the cloning
        /// setter.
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

        public override string ToString ()
        {
            if (IPAddress == null || IPAddress == IPAddress.Any)
            {
                return string.Format ("Listen on port {0}", Port);
            }
            return string.Format ("Listen on {0}:{1}", IPAddress, Port);
        }
    }
}
