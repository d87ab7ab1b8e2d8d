using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace EPO.Framework.Messaging.Connectors
{
	/// <summary>A request or answer of the binary protocol: a type 0x01..0xFE and its data.</summary>
	public class BinaryPackage
	{
		public BinaryPackage (byte type, byte[] data)
		{
			Type = type;
			Data = data;
		}

		public byte Type { get; private set; }

		public byte[] Data { get; private set; }
	}

	/// <summary>
	/// The package framing of the binary protocol, after the handshake. Each package is a frame:
	/// int32 length (little-endian), then that many bytes of body. On a clear connection the body is the
	/// package; on an encrypted one it is the package encrypted with AES-CBC/PKCS7 (Encryption.Configuration),
	/// the IV of a frame being the last 16 body bytes of the previous frame sent in the same direction (the
	/// first frame of each direction uses the IV of the handshake). A package: byte kind (0 = request,
	/// 1 = answer, 2 = error answer), int32 id (chosen by the side that sends the request; its answer carries
	/// it back), byte type (the request's type, repeated in the answer), then the data to the end. An error
	/// answer's data is the error text as a string (BinaryPackageWriter.AddString); an unknown request gets
	/// the error answer "Unknown request 0xNN". Both sides send requests at any time; the requests that
	/// arrive are handled one at a time, in order, on the reader thread. The framing is the same for every
	/// protocol version (the version only changes the requests' data).
	/// </summary>
	public abstract class BinaryPackageStream : IDisposable
	{
		private readonly Stream stream;
		private readonly SymmetricAlgorithm encryption;
		private readonly object writeLock = new object ();
		private readonly Dictionary<int, WaitForAnswer> waiting = new Dictionary<int, WaitForAnswer> ();
		private byte[] readIv;
		private byte[] writeIv;
		private int nextId;
		private bool closed;

		protected BinaryPackageStream (Stream stream, SymmetricAlgorithm encryption, byte version)
		{
			this.stream = stream;
			this.encryption = encryption;
			if (encryption != null)
			{
				readIv = encryption.IV;
				writeIv = encryption.IV;
			}
		}

		/// <summary>Starts the reader thread.</summary>
		public void Start ()
		{
			Thread t = new Thread (ReadLoop);
			t.Name = "BinaryPackageStream reader";
			t.IsBackground = true;
			t.Start ();
		}

		/// <summary>Called once, when the connection has closed (exception null at a clean end).</summary>
		protected virtual void Closed (Exception exception)
		{
		}

		/// <summary>The answer's data; null = unknown request; an exception gives an error answer.</summary>
		protected abstract byte[] ReceivedRequest (BinaryPackage package);

		public bool IsClosed
		{
			get { lock (waiting) return closed; }
		}

		public WaitForAnswer SendRequest (byte type, byte[] data)
		{
			WaitForAnswer w = new WaitForAnswer (this);
			lock (waiting)
			{
				w.Id = nextId++;
				if (closed)
					w.Done.Set ();
				else
					waiting[w.Id] = w;
			}
			if (!w.Done.WaitOne (0))
				Write (0, w.Id, type, data);
			return w;
		}

		private void Write (byte kind, int id, byte type, byte[] data)
		{
			BinaryPackageWriter p = new BinaryPackageWriter ();
			p.AddByte (kind);
			p.AddInt (id);
			p.AddByte (type);
			p.AddBytes (data ?? new byte[0]);
			try
			{
				lock (writeLock)
				{
					byte[] body = p.GetData ();
					if (encryption != null)
					{
						using (ICryptoTransform t = encryption.CreateEncryptor (encryption.Key, writeIv))
							body = t.TransformFinalBlock (body, 0, body.Length);
						writeIv = Tail (body);
					}
					BinaryPackageWriter frame = new BinaryPackageWriter ();
					frame.AddInt (body.Length);
					frame.AddBytes (body);
					byte[] b = frame.GetData ();
					stream.Write (b, 0, b.Length);
					stream.Flush ();
				}
			}
			catch (Exception e)
			{
				Close (e);
			}
		}

		private static byte[] Tail (byte[] body)
		{
			byte[] iv = new byte[16];
			Array.Copy (body, body.Length - 16, iv, 0, 16);
			return iv;
		}

		private byte[] ReadExactly (int n)
		{
			byte[] b = new byte[Math.Min (n, 65536)];
			for (int got = 0; got < n; )
			{
				if (got == b.Length)
					Array.Resize (ref b, (int) Math.Min (n, 2L * got));
				int r = stream.Read (b, got, b.Length - got);
				if (r <= 0)
					return null;
				got += r;
			}
			return b;
		}

		private void ReadLoop ()
		{
			Exception error = null;
			try
			{
				for (;;)
				{
					byte[] head = ReadExactly (4);
					if (head == null)
						break;
					byte[] body = ReadExactly (new BinaryPackageReader (head).GetInt ());
					if (body == null)
						break;
					if (encryption != null)
					{
						byte[] iv = readIv;
						readIv = Tail (body);
						using (ICryptoTransform t = encryption.CreateDecryptor (encryption.Key, iv))
							body = t.TransformFinalBlock (body, 0, body.Length);
					}
					BinaryPackageReader r = new BinaryPackageReader (body);
					byte kind = r.GetByte ();
					int id = r.GetInt ();
					byte type = r.GetByte ();
					byte[] data = new byte[r.Left];
					Array.Copy (body, r.Offset, data, 0, data.Length);
					if (kind == 0)
						Handle (id, type, data);
					else
					{
						WaitForAnswer w;
						lock (waiting)
						{
							if (waiting.TryGetValue (id, out w))
								waiting.Remove (id);
						}
						if (w != null)
						{
							if (kind == 2)
								w.Error = new BinaryPackageReader (data).GetString ();
							w.Answer = new BinaryPackage (type, data);
							w.Done.Set ();
						}
					}
				}
			}
			catch (Exception e)
			{
				error = e;
			}
			Close (error);
		}

		private void Handle (int id, byte type, byte[] data)
		{
			byte[] answer;
			try
			{
				answer = ReceivedRequest (new BinaryPackage (type, data));
			}
			catch (Exception e)
			{
				BinaryPackageWriter w = new BinaryPackageWriter ();
				w.AddString (e.Message);
				Write (2, id, type, w.GetData ());
				return;
			}
			if (answer == null)
			{
				BinaryPackageWriter w = new BinaryPackageWriter ();
				w.AddString (string.Format ("Unknown request 0x{0:X2}", type));
				Write (2, id, type, w.GetData ());
			}
			else
				Write (1, id, type, answer);
		}

		private void Close (Exception error)
		{
			List<WaitForAnswer> left;
			lock (waiting)
			{
				if (closed)
					return;
				closed = true;
				left = new List<WaitForAnswer> (waiting.Values);
				waiting.Clear ();
			}
			try
			{
				stream.Dispose ();
			}
			catch
			{
			}
			foreach (WaitForAnswer w in left)
				w.Done.Set ();
			Closed (error);
		}

		public virtual void Dispose ()
		{
			Close (null);
		}

		public class WaitForAnswer : IDisposable
		{
			private readonly BinaryPackageStream owner;
			internal readonly ManualResetEvent Done = new ManualResetEvent (false);
			internal int Id;
			internal BinaryPackage Answer;
			internal string Error;

			internal WaitForAnswer (BinaryPackageStream owner)
			{
				this.owner = owner;
			}

			/// <summary>The answer; null when the connection closed. An error answer throws its text.</summary>
			public BinaryPackage Wait ()
			{
				Done.WaitOne ();
				if (Error != null)
					throw new ApplicationException (Error);
				return Answer;
			}

			public void Dispose ()
			{
				lock (owner.waiting)
					owner.waiting.Remove (Id);
			}
		}
	}
}
