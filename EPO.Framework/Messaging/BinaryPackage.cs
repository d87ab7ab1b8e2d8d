using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EPO.Framework.Messaging
{
	/// <summary>
	/// Reads the fields of a binary package: byte; int = 4 bytes, long = 8 bytes, little-endian;
	/// string = int byte count (-1 = null) then UTF-8 bytes; Guid = its 16 bytes.
	/// </summary>
	public class BinaryPackageReader
	{
		private readonly byte[] data;

		public BinaryPackageReader (byte[] data)
		{
			this.data = data ?? new byte[0];
		}

		public int Offset { get; private set; }

		public int Left
		{
			get { return data.Length - Offset; }
		}

		public bool IsEmpty
		{
			get { return Left <= 0; }
		}

		private byte[] Take (int n)
		{
			if (n < 0 || n > Left)
				throw new EndOfStreamException ("Binary package too short");
			byte[] b = new byte[n];
			Array.Copy (data, Offset, b, 0, n);
			Offset += n;
			return b;
		}

		public byte GetByte () { return Take (1)[0]; }
		public int GetInt () { return BitConverter.ToInt32 (Le (Take (4)), 0); }
		public long GetLong () { return BitConverter.ToInt64 (Le (Take (8)), 0); }
		public Guid GetGuid () { return new Guid (Take (16)); }

		public string GetString ()
		{
			int n = GetInt ();
			return n < 0 ? null : Encoding.UTF8.GetString (Take (n));
		}

		internal static byte[] Le (byte[] b)
		{
			if (!BitConverter.IsLittleEndian)
				Array.Reverse (b);
			return b;
		}
	}

	/// <summary>Writes the fields that BinaryPackageReader reads (format stated there).</summary>
	public class BinaryPackageWriter
	{
		private readonly List<byte> data = new List<byte> ();

		public void AddByte (byte b) { data.Add (b); }
		public void AddInt (int i) { data.AddRange (BinaryPackageReader.Le (BitConverter.GetBytes (i))); }
		public void AddLong (long l) { data.AddRange (BinaryPackageReader.Le (BitConverter.GetBytes (l))); }
		public void AddGuid (Guid g) { data.AddRange (g.ToByteArray ()); }
		/// <summary>Raw bytes, no length.</summary>
		public void AddBytes (byte[] b) { data.AddRange (b); }

		public void AddString (string s)
		{
			if (s == null)
			{
				AddInt (-1);
				return;
			}
			byte[] b = Encoding.UTF8.GetBytes (s);
			AddInt (b.Length);
			data.AddRange (b);
		}

		public byte[] GetData ()
		{
			return data.ToArray ();
		}
	}
}
