/*
 * Fakes for both ends of the connection. Engine implements the interface root, the server and the
 * client-done notification, and returns itself from GetEngineInformationServer; Client implements
 * the client and every done callback, so one object serves as all of them. Both append to the same
 * list, so tests read the order in which calls crossed the connection. CountingBroker wraps the
 * base broker, counting server stubs and proxies and capturing the connection.
 */
using System.Collections.Generic;
using Ixvera.IFace.Eii;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Eii.Tests
{
	/// <summary>
	/// The caller's server: it writes each call into the log and answers as the tests expect.
	/// </summary>
	internal class Engine : IEngineInformationInterface, IEngineInformationServer, IClientDoneNotification
	{
		/// <summary>
		/// Handed to every Client the tests create, so all calls land in one list.
		/// </summary>
		public readonly List<string> Log = new List<string>();
		/// <summary>
		/// Holds whatever arrives in RegisterClient, which is a proxy when called remotely, in
		/// arrival order; tests index it directly.
		/// </summary>
		public readonly List<IEngineInformationClient> Clients = new List<IEngineInformationClient>();
		/// <summary>
		/// When set, the server unregisters itself in the middle of answering
		/// GetEngineInformationServer.
		/// </summary>
		public bool UnregisterOnGet;

		public IEngineInformationServer GetEngineInformationServer(string client)
		{
			Log.Add("Get " + client);
			if (UnregisterOnGet)
			{
				EngineInformationInterfaceConnector.UnregisterServer();
			}
			// The same Engine serves every client name; only the log records the name.
			return this;
		}

		public void RegisterClient(IEngineInformationClient client)
		{
			Clients.Add(client);
		}

		public void StartCommunicationSession(int version, int release, int level, int patch, bool versionCheckEnabled,
			IStartCommunicationSessionDone onDone)
		{
			Log.Add($"Start {version} {release} {level} {patch} {versionCheckEnabled}");
			// Always reports false, which tests expect as "Start done False".
			onDone.SignalDone(false);
		}

		public void StopCommunicationSession(IStopCommunicationSessionDone onDone)
		{
			Log.Add("Stop");
			onDone.SignalDone();
		}

		public void ConfigureEngine(IServerDoneNotification onDone)
		{
			// Engine passes itself as the client-done notification, so each client's done signal
			// logs "Client done" before the caller's own onDone runs.
			Clients.ForEach(client => client.ExecuteConfigureActions(this));
			onDone.SignalDone();
		}

		public void UnconfigureEngine(IServerDoneNotification onDone)
		{
			Clients.ForEach(client => client.ExecuteUnconfigureActions(this));
			onDone.SignalDone();
		}

		public void SetInformatonItemValue(string item, List<int> value)
		{
			Log.Add("Item " + item + " [" + string.Join(",", value) + "]");
		}

		public void SetEngineState(EngineState state)
		{
			Log.Add("State " + state);
		}

		public void SignalDone()
		{
			Log.Add("Client done");
		}
	}

	/// <summary>
	/// The caller's client and its done callbacks, writing into the log it is given.
	/// </summary>
	internal class Client : IEngineInformationClient, IStartCommunicationSessionDone, IStopCommunicationSessionDone,
		IServerDoneNotification
	{
		public Client(List<string> log)
		{
			mLog = log;
		}

		public void Connected() => mLog.Add("Connected");
		public void Disconnected() => mLog.Add("Disconnected");
		public void EngineInformationUpdate(string item, List<int> values) => mLog.Add("Update " + item + " [" + string.Join(",", values) + "]");
		public void EngineStateUpdate(EngineState state) => mLog.Add("State update " + state);
		/// <summary>
		/// Serves IStartCommunicationSessionDone; the two parameterless SignalDone methods are
		/// explicit because both interfaces share that signature but need different log text.
		/// </summary>
		public void SignalDone(bool versionOk) => mLog.Add("Start done " + versionOk);
		void IStopCommunicationSessionDone.SignalDone() => mLog.Add("Stop done");
		void IServerDoneNotification.SignalDone() => mLog.Add("Server done");

		public void ExecuteConfigureActions(IClientDoneNotification onDone)
		{
			mLog.Add("Configure actions");
			onDone.SignalDone();
		}

		public void ExecuteUnconfigureActions(IClientDoneNotification onDone)
		{
			mLog.Add("Unconfigure actions");
			onDone.SignalDone();
		}

		private readonly List<string> mLog;
	}

	/// <summary>
	/// A broker that counts the server stubs and proxies it makes and keeps the connection of the
	/// last.
	/// </summary>
	internal class CountingBroker : InterfaceBroker, IInterfaceBrokers
	{
		public int ServerStubs;
		public int ServerProxies;
		public ConnectionHandler Connection;

		/// <summary>
		/// Eii returns this, so the broker also serves as its own broker set.
		/// </summary>
		public InterfaceBroker Eii => this;

		public override IProxy MakeEngineInformationServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			ServerProxies++;
			// Keeps the handler of the latest server proxy, which tests use to inspect stubs and
			// build messages on the caller's connection.
			Connection = ch;
			return base.MakeEngineInformationServerProxy(id, ch, brokers);
		}

		public override IStub MakeEngineInformationServerStub(object key, int id, ConnectionHandler ch,
			IInterfaceBrokers brokers, IEngineInformationServer instance)
		{
			ServerStubs++;
			return base.MakeEngineInformationServerStub(key, id, ch, brokers, instance);
		}
	}
}
