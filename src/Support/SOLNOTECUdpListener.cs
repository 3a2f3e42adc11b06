/*
 * Listens on one UDP port on all local addresses, with address reuse, and hands each datagram and
 * its sender to onDataBytes. A bind or receive failure goes to onException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
	public class SOLNOTECUdpListener : IDisposable
	{
		public bool											traceRx					{ get; set; } = false;
		public Action<string>								onConsole;
		public Action<string, Exception>					onException;
		public Action<IPEndPoint, byte[]>					onDataBytes;
		private readonly int								port;
		private volatile UdpClient							client										= null;

		public SOLNOTECUdpListener(int port)
		{
			this.port = port;
		}

		public void Start()
		{
			var c = new UdpClient();
			try
			{
				c.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				c.Client.Bind(new IPEndPoint(IPAddress.Any, port));
				client = c;
				Task.Run(() => receive(c));
			}
			catch (Exception e)
			{
				c.Dispose();
				onException?.Invoke("SOLNOTECUdpListener bind " + port, e);
			}
		}

		private async Task receive(UdpClient c)
		{
			try
			{
				while (true)
				{
					var r = await c.ReceiveAsync();
					if (traceRx) onConsole?.Invoke("SOLNOTECUdpListener " + port + " from " + r.RemoteEndPoint + ": " + BitConverter.ToString(r.Buffer));
					onDataBytes?.Invoke(r.RemoteEndPoint, r.Buffer);
				}
			}
			catch (Exception e)
			{
				// Closing the client in Dispose ends the loop without a report.
				if (client == c) onException?.Invoke("SOLNOTECUdpListener receive " + port, e);
			}
		}

		public void Dispose()
		{
			var c = client;
			client = null;
			c?.Dispose();
		}
	}
}
