/*
 * Drives the connector end to end: each test registers the fake Engine as the server, connects,
 * calls across a real connection and checks the order of entries in one shared log. Open runs the
 * usual register, connect and get sequence and keeps the connection in mConnection, so Dispose can
 * disconnect it before unregistering; tests that connect another way set or clear that field
 * themselves. Some tests reach below the interfaces, through CountingBroker's captured
 * ConnectionHandler and the IProxy stub ids, to check stub lifetime and error paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Ixvera.IFace.Eii;
using Ixvera.Proglibs.Ipc2;
using Xunit;

namespace Ixvera.IFace.Eii.Tests
{
	/// <summary>
	/// A caller's calls through the connector and a real connection; they share the service's
	/// port, so they run one after another.
	/// </summary>
	[Collection("Eii port")]
	public class ConnectorTests : IDisposable
	{
		/// <summary>
		/// Both sides write into mEngine.Log, so one assertion sees the interleaving of server
		/// calls and client callbacks.
		/// </summary>
		private readonly Engine mEngine = new Engine();
		private readonly CountingBroker mBroker = new CountingBroker();
		/// <summary>
		/// Dispose disconnects only when this is non-null, so a test that disconnects by itself
		/// must reset it to null.
		/// </summary>
		private IEngineInformationInterface mConnection;

		/// <summary> Registers mEngine, connects and returns the server for the client "tester". </summary>
		private IEngineInformationServer Open()
		{
			EngineInformationInterfaceConnector.RegisterServer(mEngine);
			mConnection = EngineInformationInterfaceConnector.ConnectUsingBrokers(mBroker);
			return mConnection.GetEngineInformationServer("tester");
		}

		public void Dispose()
		{
			if (mConnection != null)
			{
				// The connection is dropped before the server is unregistered.
				EngineInformationInterfaceConnector.Disconnect(mConnection);
			}
			EngineInformationInterfaceConnector.UnregisterServer();
		}

		[Fact]
		public void RegisterConnectDisconnectAndUnregister()
		{
			EngineInformationInterfaceConnector.RegisterServer(mEngine, true);
			IEngineInformationInterface remote = EngineInformationInterfaceConnector.Connect("localhost");
			EngineInformationInterfaceConnector.Disconnect(remote);
			// After Disconnect the remote object refuses calls; "gone" never reaches the engine,
			// as the final log shows.
			Assert.Throws<InvalidOperationException>(() => remote.GetEngineInformationServer("gone"));
			EngineInformationInterfaceConnector.UnregisterServer();
			EngineInformationInterfaceConnector.RegisterServer(mEngine);
			mConnection = EngineInformationInterfaceConnector.Connect();
			mConnection.GetEngineInformationServer("local");
			EngineInformationInterfaceConnector.Disconnect(mConnection);
			mConnection = null;
			EngineInformationInterfaceConnector.UnregisterServer();
			// With the server unregistered nothing answers on the port, so Connect fails at the
			// socket level.
			Assert.Throws<SocketException>(() => EngineInformationInterfaceConnector.Connect());
			// Only "Get local" appears: the refused call left no entry.
			Assert.Equal(new[] { "Get local" }, mEngine.Log);
		}

		[Fact]
		public void ServerReachesTheImplementation()
		{
			Open().SetEngineState(EngineState.Running);
			Assert.Equal(new[] { "Get tester", "State Running" }, mEngine.Log);
		}

		[Fact]
		public void ServerCallsTheRegisteredClient()
		{
			Open().RegisterClient(new Client(mEngine.Log));
			// The engine holds a proxy, so each call below travels back over the connection to the
			// local Client, which writes into the same log.
			IEngineInformationClient client = mEngine.Clients[0];
			client.Connected();
			client.EngineInformationUpdate("Speed", new List<int> { 10, 20 });
			client.EngineStateUpdate(EngineState.Standby);
			client.Disconnected();
			Assert.Equal(new[] { "Get tester", "Connected", "Update Speed [10,20]", "State update Standby", "Disconnected" },
				mEngine.Log);
		}

		[Fact]
		public void CommunicationSessionSignalsTheClient()
		{
			IEngineInformationServer server = Open();
			var client = new Client(mEngine.Log);
			// The client doubles as the done callback; Engine always signals false, hence "Start
			// done False".
			server.StartCommunicationSession(1, 2, 3, 4, true, client);
			server.StopCommunicationSession(client);
			Assert.Equal(new[] { "Get tester", "Start 1 2 3 4 True", "Start done False", "Stop", "Stop done" }, mEngine.Log);
		}

		[Fact]
		public void ConfigureAndUnconfigureSignalBothWays()
		{
			IEngineInformationServer server = Open();
			var client = new Client(mEngine.Log);
			server.RegisterClient(client);
			// Engine calls the client's configure actions with itself as the client-done
			// notification, so "Client done" is logged before Engine signals the client's "Server
			// done".
			server.ConfigureEngine(client);
			server.UnconfigureEngine(client);
			Assert.Equal(new[] { "Get tester", "Configure actions", "Client done", "Server done",
				"Unconfigure actions", "Client done", "Server done" }, mEngine.Log);
		}

		[Fact]
		public void ValuesAndStatesArriveIntact()
		{
			IEngineInformationServer server = Open();
			// The negative value and int.MaxValue check that sign and the full 32-bit range
			// survive marshalling; the empty list checks a count of zero.
			server.SetInformatonItemValue("Speed", new List<int> { 1, -2, int.MaxValue });
			server.SetInformatonItemValue("Empty", new List<int>());
			var expected = new List<string> { "Get tester", "Item Speed [1,-2,2147483647]", "Item Empty []" };
			// Every defined state is sent, so one that fails to marshal shows up here.
			foreach (EngineState state in Enum.GetValues<EngineState>())
			{
				server.SetEngineState(state);
				expected.Add("State " + state);
			}
			Assert.Equal(expected, mEngine.Log);
		}

		[Fact]
		public void ReleasedAndCollectedProxiesDropTheirStubs()
		{
			int id = RegisterTwice();
			ConnectionHandler ch = mBroker.Connection;
			Assert.NotNull(ch.GetStub(id));
			((IProxy)mEngine.Clients[0]).ReleaseReferences();
			Assert.Null(ch.GetStub(id));

			// Both helpers are kept out of line so their locals do not hold the client or proxy
			// alive while GC.Collect runs here.
			int dropped = RegisterAndDrop();
			Assert.NotEqual(id, dropped);
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.Null(ch.GetStub(dropped));
		}

		/// <summary> Sends one client twice: one stub here, one proxy there. </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private int RegisterTwice()
		{
			IEngineInformationServer server = Open();
			var client = new Client(mEngine.Log);
			server.RegisterClient(client);
			server.RegisterClient(client);
			// Sending the same client twice yields one stub here, so the engine receives the very
			// same proxy both times.
			Assert.Same(mEngine.Clients[0], mEngine.Clients[1]);
			return ((IProxy)mEngine.Clients[0]).StubId;
		}

		/// <summary> Sends a client again and lets the server drop its fresh proxy. </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private int RegisterAndDrop()
		{
			// Reuses the connection opened by RegisterTwice; the fresh client must get its own
			// stub id.
			IEngineInformationServer server = mConnection.GetEngineInformationServer("again");
			server.RegisterClient(new Client(mEngine.Log));
			Assert.NotSame(mEngine.Clients[0], mEngine.Clients[2]);
			int id = ((IProxy)mEngine.Clients[2]).StubId;
			// Clearing the list drops the engine's last references to the proxies, leaving the
			// fresh one for collection.
			mEngine.Clients.Clear();
			return id;
		}

		[Fact]
		public void BrokersMakeTheStubsAndProxies()
		{
			// A separate broker for the server side, so each side's count is seen on its own.
			var serverBroker = new CountingBroker();
			EngineInformationInterfaceConnector.RegisterServerUsingBrokers(mEngine, serverBroker);
			mConnection = EngineInformationInterfaceConnector.ConnectUsingBrokers(mBroker);
			mConnection.GetEngineInformationServer("tester").SetEngineState(EngineState.Idle);
			Assert.Equal(1, serverBroker.ServerStubs);
			Assert.Equal(1, mBroker.ServerProxies);
			Assert.Equal(new[] { "Get tester", "State Idle" }, mEngine.Log);
		}

		[Fact]
		public void UnknownFunctionIdIsFatal()
		{
			Open();
			// Builds a client stub directly over the captured connection, with id 99 and no key.
			IStub stub = mBroker.MakeEngineInformationClientStub(null, 99, mBroker.Connection, mBroker, new Client(mEngine.Log));
			ByteStream data = mBroker.Connection.Allocate(5);
			// The message is a leading 0 byte followed by the 4-byte function id 99, matching the
			// 5 bytes allocated.
			data.Writer.Write((byte)0);
			data.Writer.Write(99);
			// Rewinds so Receive reads from the start of what was written.
			data.Reader.BaseStream.Position = 0;
			var error = Assert.Throws<InvalidOperationException>(() => stub.Receive(data, mBroker.Connection));
			Assert.Contains("Unsupported method: 99", error.Message);
		}

		[Fact]
		public void ResultLostWithTheConnectionFailsTheAssert()
		{
			// Engine unregisters the server while answering, so the connection drops before the
			// result is sent and the caller's wait ends with this error.
			mEngine.UnregisterOnGet = true;
			EngineInformationInterfaceConnector.RegisterServer(mEngine);
			IEngineInformationInterface remote = EngineInformationInterfaceConnector.Connect();
			var error = Assert.Throws<InvalidOperationException>(() => remote.GetEngineInformationServer("tester"));
			Assert.Contains("connection was lost", error.Message);
		}

		[Fact]
		public void NegativeValueCountIsRejected()
		{
			// The stream holds only a count of -1, which Decode must reject before it reads any
			// value.
			var data = new BinaryReader(new MemoryStream(BitConverter.GetBytes(-1)));
			Assert.Throws<InvalidDataException>(() => EngineInformationValuesMarshaller.Decode(data, null, null));
		}
	}
}
