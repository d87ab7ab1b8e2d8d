using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace EPO.Framework.Settings.Encryption
{
	/// <summary>
	/// Encryption of stored data (post box files). The key is the appSettings value "StorageEncryptionKey"
	/// (base64); without it nothing is encrypted (GetEncryptor gives null). AES with the key and the IV.
	/// </summary>
	public static class Configuration
	{
		private static byte[] key = ReadKey ();

		private static byte[] ReadKey ()
		{
			string s = ConfigurationManager.AppSettings["StorageEncryptionKey"];
			return string.IsNullOrEmpty (s) ? null : Convert.FromBase64String (s);
		}

		/// <summary>The storage key; null = no encryption.</summary>
		public static byte[] Key
		{
			get { return key; }
			set { key = value; }
		}

		/// <summary>A 16-byte IV derived from a name (MD5 of its UTF-8 bytes).</summary>
		public static byte[] CreateIV (string name)
		{
			return MD5.Create ().ComputeHash (Encoding.UTF8.GetBytes (name));
		}

		public static SymmetricAlgorithm GetEncryptor (byte[] iv)
		{
			byte[] k = key;
			return k == null ? null : EPO.Framework.Messaging.Encryption.Configuration.CreateAes (k, iv);
		}
	}
}
