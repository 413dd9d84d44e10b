/*
 * Runs one scripted round trip of the engine information interface and prints every call, so the
 * output shows the order of steps and callbacks. Main registers an Engine as the server, connects,
 * and takes a client through these steps in turn: session start, configure, one value update, a
 * state change, unconfigure, session stop and teardown. Engine keeps its registered clients in one
 * list and sends updates and configure actions to each of them. Each client reports back through
 * Engine.SignalDone, and Engine then signals the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvera.IFace.Eii;

namespace Ixvera.IFace.Eii.Example
{
	/// <summary>
	/// The caller's part, in one process over the real connection: a server is registered, a client
	/// connects to it, and each step and callback prints one line.
	/// Usage: [item] [state] [value...]
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			string item = args.Length > 0 ? args[0] : "Speed";
			// The parse ignores case, so "running" matches; an unknown name throws before any step
			// prints.
			EngineState state = args.Length > 1 ? Enum.Parse<EngineState>(args[1], true) : EngineState.Running;
			// Every argument from the third one on is parsed as an int; "Speed Running 3 7" gives
			// [3, 7]. A non-number throws FormatException, and with no values the list is [10].
			List<int> values = args.Length > 2 ? args.Skip(2).Select(int.Parse).ToList() : new List<int> { 10 };

			Step("register the server");
			EngineInformationInterfaceConnector.RegisterServer(new Engine());
			Step("connect");
			IEngineInformationInterface connection = EngineInformationInterfaceConnector.Connect();
			Step("get the server");
			// On the Engine shown, the name is only printed and the Engine returns itself.
			IEngineInformationServer server = connection.GetEngineInformationServer("example");
			var client = new Client();
			Step("register the client");
			// Engine calls client.Connected inside RegisterClient, so "client: Connected" follows
			// "server: RegisterClient".
			server.RegisterClient(client);
			Step("start the communication session");
			server.StartCommunicationSession(1, 0, 0, 0, true, client);
			Step("configure the engine");
			// Every client's configure actions finish, each calling Engine.SignalDone, before the
			// client gets its own done signal.
			server.ConfigureEngine(client);
			Step("set " + item + " to [" + string.Join(", ", values) + "]");
			server.SetInformatonItemValue(item, values);
			Step("set the state " + state);
			server.SetEngineState(state);
			Step("unconfigure the engine");
			server.UnconfigureEngine(client);
			Step("stop the communication session");
			server.StopCommunicationSession(client);
			Step("disconnect");
			EngineInformationInterfaceConnector.Disconnect(connection);
			Step("unregister the server");
			EngineInformationInterfaceConnector.UnregisterServer();
		}

		private static void Step(string text)
		{
			Console.WriteLine("step: " + text);
		}
	}

	/// <summary>
	/// The engine's side: it keeps its clients, runs their actions and passes values on to them.
	/// </summary>
	internal class Engine : IEngineInformationInterface, IEngineInformationServer, IClientDoneNotification
	{
		/// <summary>
		/// Returns itself whatever the name, so one Engine serves every caller.
		/// </summary>
		public IEngineInformationServer GetEngineInformationServer(string client)
		{
			Console.WriteLine("server: GetEngineInformationServer(" + client + ")");
			return this;
		}

		public void RegisterClient(IEngineInformationClient client)
		{
			Console.WriteLine("server: RegisterClient");
			// There is no duplicate check, so registering a client twice makes it get every update
			// twice.
			mClients.Add(client);
			client.Connected();
		}

		public void StartCommunicationSession(int version, int release, int level, int patch, bool versionCheckEnabled,
			IStartCommunicationSessionDone onDone)
		{
			Console.WriteLine($"server: StartCommunicationSession({version}.{release}.{level}.{patch}, check {versionCheckEnabled})");
			// Always passes true; the four numbers and the flag are only printed.
			onDone.SignalDone(true);
		}

		public void StopCommunicationSession(IStopCommunicationSessionDone onDone)
		{
			Console.WriteLine("server: StopCommunicationSession");
			onDone.SignalDone();
		}

		public void ConfigureEngine(IServerDoneNotification onDone)
		{
			Console.WriteLine("server: ConfigureEngine");
			// Clients run in registration order and synchronously, so onDone comes after all of
			// them.
			mClients.ForEach(client => client.ExecuteConfigureActions(this));
			onDone.SignalDone();
		}

		public void UnconfigureEngine(IServerDoneNotification onDone)
		{
			Console.WriteLine("server: UnconfigureEngine");
			mClients.ForEach(client => client.ExecuteUnconfigureActions(this));
			onDone.SignalDone();
		}

		public void SetInformatonItemValue(string item, List<int> value)
		{
			Console.WriteLine("server: SetInformatonItemValue(" + item + ", [" + string.Join(", ", value) + "])");
			mClients.ForEach(client => client.EngineInformationUpdate(item, value));
		}

		public void SetEngineState(EngineState state)
		{
			Console.WriteLine("server: SetEngineState(" + state + ")");
			mClients.ForEach(client => client.EngineStateUpdate(state));
		}

		/// <summary>
		/// Each client calls this after its configure or unconfigure actions; it only prints.
		/// </summary>
		public void SignalDone()
		{
			Console.WriteLine("server: the client's actions are done");
		}

		/// <summary>
		/// Nothing removes a client, so unconfiguring or stopping a session leaves it listed.
		/// </summary>
		private readonly List<IEngineInformationClient> mClients = new List<IEngineInformationClient>();
	}

	/// <summary>
	/// The client's side: it prints each callback and signals done on its actions.
	/// </summary>
	internal class Client : IEngineInformationClient, IStartCommunicationSessionDone, IStopCommunicationSessionDone,
		IServerDoneNotification
	{
		public void Connected() => Console.WriteLine("client: Connected");
		public void Disconnected() => Console.WriteLine("client: Disconnected");
		public void EngineInformationUpdate(string item, List<int> values) =>
			Console.WriteLine("client: EngineInformationUpdate(" + item + ", [" + string.Join(", ", values) + "])");
		public void EngineStateUpdate(EngineState state) => Console.WriteLine("client: EngineStateUpdate(" + state + ")");
		/// <summary>
		/// Implements IStartCommunicationSessionDone. The two parameterless SignalDone methods
		/// below are explicit because two interfaces both declare SignalDone(), and this lets each
		/// one print its own line.
		/// </summary>
		public void SignalDone(bool versionOk) => Console.WriteLine("client: the session started, version ok " + versionOk);
		void IStopCommunicationSessionDone.SignalDone() => Console.WriteLine("client: the session stopped");
		void IServerDoneNotification.SignalDone() => Console.WriteLine("client: the server is done");

		public void ExecuteConfigureActions(IClientDoneNotification onDone)
		{
			Console.WriteLine("client: ExecuteConfigureActions");
			// Signals at once, so the server's loop goes on within the same call.
			onDone.SignalDone();
		}

		public void ExecuteUnconfigureActions(IClientDoneNotification onDone)
		{
			Console.WriteLine("client: ExecuteUnconfigureActions");
			onDone.SignalDone();
		}
	}
}
