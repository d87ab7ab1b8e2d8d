using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

namespace EPO.Framework.Remoting
{
	/// <summary>Server side: makes the request's Caller the current one while the call runs.</summary>
	internal sealed class CallerSinkProvider : IServerChannelSinkProvider
	{
		private readonly RemotingEnvironment environment;

		public CallerSinkProvider (RemotingEnvironment environment)
		{
			this.environment = environment;
		}

		public IServerChannelSinkProvider Next { get; set; }

		public IServerChannelSink CreateSink (IChannelReceiver channel)
		{
			return new CallerSink (environment, Next.CreateSink (channel));
		}

		public void GetChannelData (IChannelDataStore channelData)
		{
		}
	}

	internal sealed class CallerSink : BaseChannelSinkWithProperties, IServerChannelSink
	{
		private readonly RemotingEnvironment environment;
		private readonly IServerChannelSink next;

		public CallerSink (RemotingEnvironment environment, IServerChannelSink next)
		{
			this.environment = environment;
			this.next = next;
		}

		public IServerChannelSink NextChannelSink { get { return next; } }

		public ServerProcessing ProcessMessage (IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream,
			out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			Caller outer = RemotingEnvironments.currentCaller;
			RemotingEnvironments.currentCaller = environment.CallerFor (requestHeaders);
			try
			{
				return next.ProcessMessage (sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
			}
			finally
			{
				RemotingEnvironments.currentCaller = outer;
			}
		}

		public void AsyncProcessResponse (IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			next.AsyncProcessResponse (sinkStack, state, msg, headers, stream);
		}

		public Stream GetResponseStream (IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
		{
			return null;
		}
	}

	/// <summary>Client side: adds the client's id to every request.</summary>
	internal sealed class ClientIdSinkProvider : IClientChannelSinkProvider
	{
		public IClientChannelSinkProvider Next { get; set; }

		public IClientChannelSink CreateSink (IChannelSender channel, string url, object remoteChannelData)
		{
			return new ClientIdSink (Next.CreateSink (channel, url, remoteChannelData));
		}
	}

	internal sealed class ClientIdSink : BaseChannelSinkWithProperties, IClientChannelSink
	{
		private readonly IClientChannelSink next;

		public ClientIdSink (IClientChannelSink next)
		{
			this.next = next;
		}

		public IClientChannelSink NextChannelSink { get { return next; } }

		public void ProcessMessage (IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			requestHeaders[RemotingEnvironment.ClientHeader] = RemotingEnvironment.ClientId;
			next.ProcessMessage (msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
		}

		public void AsyncProcessRequest (IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			headers[RemotingEnvironment.ClientHeader] = RemotingEnvironment.ClientId;
			next.AsyncProcessRequest (sinkStack, msg, headers, stream);
		}

		public void AsyncProcessResponse (IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
		{
			sinkStack.AsyncProcessResponse (headers, stream);
		}

		public Stream GetRequestStream (IMessage msg, ITransportHeaders headers)
		{
			return null;
		}
	}
}
