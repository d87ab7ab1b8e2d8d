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

	public interface IExtensionCommandHandler
	{
		bool HandlesCommand (IExtensionCommandInfo commandInfo);
		void StartHandling (IExtensionCommandInfo commandInfo);
	}
}
