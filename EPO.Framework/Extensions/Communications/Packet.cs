using System;
using System.IO;
using System.Threading;
using EPO.Framework.Messaging;

namespace EPO.Framework.Extensions.Communications
{
	/// <summary>
	/// A packet of the extension port: int command number, int payload length (little-endian), payload.
	/// An error answer is a packet with command number -1 and the error text as its payload (a string as
	/// BinaryPackageWriter.AddString writes it).
	/// </summary>
	public class Packet
	{
		public Packet (int commandNumber, byte[] data)
		{
			CommandNumber = commandNumber;
			Data = data ?? new byte[0];
		}

		public int CommandNumber { get; private set; }

		public byte[] Data { get; private set; }

		internal static Packet ErrorPacket (string error)
		{
			BinaryPackageWriter w = new BinaryPackageWriter ();
			w.AddString (error);
			return new Packet (-1, w.GetData ());
		}

		public byte[] GetAsByteArray ()
		{
			BinaryPackageWriter w = new BinaryPackageWriter ();
			w.AddInt (CommandNumber);
			w.AddInt (Data.Length);
			w.AddBytes (Data);
			return w.GetData ();
		}

		/// <summary>Collects bytes until a whole packet is there.</summary>
		public class ReadState
		{
			private readonly MemoryStream buffer = new MemoryStream ();

			/// <summary>Takes bytes from data[offset..offset+length); the packet when complete, else null.</summary>
			public Packet Process (byte[] data, ref int offset, ref int length)
			{
				while (length > 0)
				{
					int need = 8;
					if (buffer.Length >= 8)
					{
						BinaryPackageReader h = new BinaryPackageReader (buffer.ToArray ());
						h.GetInt ();
						need = 8 + h.GetInt ();
					}
					if (buffer.Length >= need)
						break;
					int take = (int) Math.Min (length, need - buffer.Length);
					buffer.Write (data, offset, take);
					offset += take;
					length -= take;
				}
				byte[] all = buffer.ToArray ();
				if (all.Length < 8)
					return null;
				BinaryPackageReader r = new BinaryPackageReader (all);
				int command = r.GetInt ();
				int size = r.GetInt ();
				if (size < 0 || size > int.MaxValue - 8)
					throw new IOException ("Invalid packet length " + size);
				if (all.Length < 8 + size)
					return null;
				byte[] payload = new byte[size];
				Array.Copy (all, 8, payload, 0, size);
				buffer.SetLength (0);
				return new Packet (command, payload);
			}
		}
	}

	public delegate void ReceivedRequestHandler (EPOConnection connection, IExtensionCommandInfo requestInfo);

	/// <summary>
	/// A connection on the extension port. The client sends a request packet and reads its answer before it
	/// sends the next: the answer is a packet with the request's command number, or an error packet (Packet).
	/// Requests go to OnReceivedRequest one at a time on the connection's reader thread; the answer may be
	/// sent later from any thread.
	/// </summary>
	public class EPOConnection
	{
		private readonly Stream stream;

		public EPOConnection (Stream stream)
		{
			this.stream = stream;
		}

		public event ReceivedRequestHandler OnReceivedRequest;

		public void Start ()
		{
			Thread t = new Thread (ReadLoop);
			t.Name = "EPOConnection reader";
			t.IsBackground = true;
			t.Start ();
		}

		private void ReadLoop ()
		{
			Packet.ReadState state = new Packet.ReadState ();
			byte[] buffer = new byte[8192];
			try
			{
				for (int n; (n = stream.Read (buffer, 0, buffer.Length)) > 0; )
				{
					int offset = 0;
					while (n > 0)
					{
						Packet p = state.Process (buffer, ref offset, ref n);
						if (p != null)
							RaiseReceivedRequest (new RequestInfo (this, p));
					}
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			stream.Dispose ();
		}

		private void Send (Packet packet)
		{
			byte[] b = packet.GetAsByteArray ();
			lock (stream)
			{
				stream.Write (b, 0, b.Length);
				stream.Flush ();
			}
		}

		private void RaiseReceivedRequest (IExtensionCommandInfo info)
		{
			ReceivedRequestHandler h = OnReceivedRequest;
			if (h != null)
				h (this, info);
		}

		private class RequestInfo : ExtensionCommandInfo
		{
			private readonly EPOConnection connection;

			public RequestInfo (EPOConnection connection, Packet request)
				: base (request)
			{
				this.connection = connection;
			}

			public override void SendResponse (Packet response) { connection.Send (response); }
		}
	}
}
