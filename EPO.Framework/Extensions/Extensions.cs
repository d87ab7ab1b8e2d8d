using System;
using EPO.Framework.Extensions.Communications;
using EPO.Framework.Messaging;

namespace EPO.Framework.Extensions
{
	/// <summary>A request on the extension command port, answered on its connection from any thread.</summary>
	public interface IExtensionCommandInfo
	{
		int CommandNumber { get; }
		Packet Request { get; }
		BinaryPackageReader Reader { get; }
		void SendResponse (Packet response);
		void SendResponse (byte[] response);
		void SendResponse (BinaryPackageWriter response);
		void SendError (string error);
		void SendError (Exception error);
	}

	/// <summary>An IExtensionCommandInfo whose answers and errors all go out through SendResponse (Packet).</summary>
	internal abstract class ExtensionCommandInfo : IExtensionCommandInfo
	{
		protected ExtensionCommandInfo (Packet request)
		{
			Request = request;
			Reader = new BinaryPackageReader (request.Data);
		}

		public int CommandNumber { get { return Request.CommandNumber; } }
		public Packet Request { get; private set; }
		public BinaryPackageReader Reader { get; private set; }
		public abstract void SendResponse (Packet response);
		public void SendResponse (byte[] response) { SendResponse (new Packet (CommandNumber, response)); }
		public void SendResponse (BinaryPackageWriter response) { SendResponse (response.GetData ()); }
		public void SendError (string error) { SendResponse (Packet.ErrorPacket (error)); }
		public void SendError (Exception error) { SendError (error.Message); }
	}

	public interface IExtensionCommandHandler
	{
		bool HandlesCommand (IExtensionCommandInfo commandInfo);
		void StartHandling (IExtensionCommandInfo commandInfo);
	}
}
