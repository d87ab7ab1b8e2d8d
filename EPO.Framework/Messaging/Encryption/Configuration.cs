using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EPO.Framework.Messaging.Encryption
{
	/// <summary>
	/// Keys of the message connections. The un-encrypted key is the empty key (string form "none" or ""):
	/// it gives no encryptor, and only then the text protocol is served. The default key is a fixed 32-byte
	/// key (string form "default"). Any other key is written as base64. An encryptor is AES (CBC, PKCS7) with
	/// the key (hashed with SHA-256 when it is not 16, 24 or 32 bytes long) and the IV given or a fresh one.
	/// </summary>
	public static class Configuration
	{
		private static readonly byte[] defaultKey = new SHA256Managed ().ComputeHash (Encoding.ASCII.GetBytes ("EPO Message Transport default key"));

		public static byte[] DefaultEncryptionKey
		{
			get { return (byte[]) defaultKey.Clone (); }
		}

		public static bool IsUnEncryptedKey (byte[] key)
		{
			return key == null || key.Length == 0;
		}

		public static bool IsDefaultEncryptionKey (byte[] key)
		{
			return key != null && Convert.ToBase64String (key) == Convert.ToBase64String (defaultKey);
		}

		public static string KeyToString (byte[] key)
		{
			if (IsUnEncryptedKey (key))
				return "none";
			if (IsDefaultEncryptionKey (key))
				return "default";
			return Convert.ToBase64String (key);
		}

		public static byte[] StringToKey (string key)
		{
			if (key == null || key.Trim ().Length == 0 || key.Trim ().Equals ("none", StringComparison.OrdinalIgnoreCase))
				return new byte[0];
			if (key.Trim ().Equals ("default", StringComparison.OrdinalIgnoreCase))
				return DefaultEncryptionKey;
			return Convert.FromBase64String (key.Trim ());
		}

		/// <summary>Null for the un-encrypted key; a null iv gives a fresh IV (read it back from .IV).</summary>
		public static SymmetricAlgorithm GetEncryptor (byte[] key, byte[] iv)
		{
			if (IsUnEncryptedKey (key))
				return null;
			return CreateAes (key, iv);
		}

		internal static SymmetricAlgorithm CreateAes (byte[] key, byte[] iv)
		{
			Aes aes = Aes.Create ();
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			aes.Key = key.Length == 16 || key.Length == 24 || key.Length == 32 ? key : new SHA256Managed ().ComputeHash (key);
			if (iv != null)
				aes.IV = iv;
			else
				aes.GenerateIV ();
			return aes;
		}
	}

	/// <summary>
	/// XORs every byte with the ASCII bytes of the key, repeated; reading and writing each count their own
	/// position from 0. A client does the same on its side.
	/// </summary>
	public class SimpleEncryptStream : Stream
	{
		private readonly Stream inner;
		private readonly byte[] key;
		private long readPos;
		private long writePos;

		public SimpleEncryptStream (Stream inner, string key)
		{
			this.inner = inner;
			this.key = Encoding.ASCII.GetBytes (key);
		}

		public override int Read (byte[] buffer, int offset, int count)
		{
			int n = inner.Read (buffer, offset, count);
			for (int i = 0; i < n; i++)
				buffer[offset + i] ^= key[readPos++ % key.Length];
			return n;
		}

		public override void Write (byte[] buffer, int offset, int count)
		{
			byte[] b = new byte[count];
			for (int i = 0; i < count; i++)
				b[i] = (byte) (buffer[offset + i] ^ key[writePos++ % key.Length]);
			inner.Write (b, 0, count);
		}

		public override void Flush ()
		{
			inner.Flush ();
		}

		public override bool CanRead { get { return true; } }
		public override bool CanWrite { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override long Length { get { throw new NotSupportedException (); } }
		public override long Position { get { throw new NotSupportedException (); } set { throw new NotSupportedException (); } }
		public override long Seek (long offset, SeekOrigin origin) { throw new NotSupportedException (); }
		public override void SetLength (long value) { throw new NotSupportedException (); }

		protected override void Dispose (bool disposing)
		{
			if (disposing)
				inner.Dispose ();
			base.Dispose (disposing);
		}
	}
}
