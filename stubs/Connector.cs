// Stand-in for the maker's IPC library Ixvera.Proglibs.Ipc2, written from what src/ calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2
{
	/// <summary>
	/// Registers a service on a TCP port and connects to it. The port is EII_IPC_PORT, or 47621
	/// where that is not set.
	/// </summary>
	public class Connector
	{
		protected void SetProtocolChksum(string chksum)
		{
			mProtocolChksum = chksum;
		}

		/// <summary>
		/// Listens on this machine's loopback, or on every address where allowRemote is set; each
		/// accepted connection gets its root stub, id 0, from the factory and the instance.
		/// </summary>
		protected void RegisterServerImpl(string serviceName, bool allowRemote, Type type, object instance,
			Func<object, int, ConnectionHandler, IStub> factory, List<string> dependencies)
		{
			var listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, Port);
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listener.Start();
			mListener = listener;
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient client = listener.AcceptTcpClient();
						lock (mServerConnections)
						{
							mServerConnections.RemoveAll(ch => !ch.IsConnected);
							mServerConnections.Add(new ConnectionHandler(client, true, dependencies, instance, factory));
						}
					}
				}
				catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
				{
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary> Stops listening and closes the server's connections. </summary>
		protected void UnregisterServerImpl()
		{
			mListener?.Stop();
			mListener = null;
			List<ConnectionHandler> connections;
			lock (mServerConnections)
			{
				connections = new List<ConnectionHandler>(mServerConnections);
				mServerConnections.Clear();
			}
			foreach (ConnectionHandler ch in connections)
			{
				ch.Close();
			}
		}

		/// <summary> Connects to the service on host; null is this machine. </summary>
		protected ConnectionHandler ConnectImpl(string serviceName, string host, List<string> dependencies)
		{
			var client = new TcpClient();
			if (host == null)
			{
				client.Connect(IPAddress.Loopback, Port);
			}
			else
			{
				client.Connect(host, Port);
			}
			return new ConnectionHandler(client, false, dependencies, null, null);
		}

		protected void DisconnectImpl(ConnectionHandler ch)
		{
			ch.Close();
		}

		#region private members

		private static int Port
		{
			get { return int.TryParse(Environment.GetEnvironmentVariable("EII_IPC_PORT"), out int port) ? port : 47621; }
		}

		private string mProtocolChksum;
		private TcpListener mListener;
		private readonly List<ConnectionHandler> mServerConnections = new List<ConnectionHandler>();

		#endregion private members
	}
}
