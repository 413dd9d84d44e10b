using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using System.Collections.Generic;

namespace Ixvera.IFace.Eii
{
	/// <summary>
	/// This interface class is to be used if you need custom connection handling. The methods are the same as
	/// in the other connection methods. You need to make stubs and proxys (which should be IStub and IProxy, respectively)
	/// and return them when the broker methods are called. You should store your created stubs in a member variable,
	/// because the brokers are only used when the first stub is created (and remove them when using
	/// <see cref="EngineInformationInterfaceConnector.UnregisterServer()"/>) or last proxy is removed (when using
	/// <see cref="IEngineInformationInterface"/>). To set which broker to use, pass your brokers to the
	/// UsingBrokers methods of <see cref="EngineInformationInterfaceConnector"/>. The
	/// instances returned in the Get__Instance methods should either be a proxy (the implementation of your interface that is being used,
	/// returned for the client side) or a stub containing the implementation that should be called with the connection handler, for the server side.
	/// </summary>
	public class InterfaceBroker
	{
		/// <summary>
		/// Client-side factory for the top-level interface; the id is the stub id the server sent
		/// back, so the proxy addresses that stub in every message.
		/// </summary>
		public virtual IProxy MakeEngineInformationInterfaceProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			return new EngineInformationInterfaceProxy(id, ch, brokers);
		}

		public virtual IStub MakeEngineInformationInterfaceStub(object key, int id, ConnectionHandler ch,
			IInterfaceBrokers brokers, IEngineInformationInterface instance)
		{
			return new EngineInformationInterfaceStub(key, id, ch, brokers, instance);
		}

		public virtual IEngineInformationInterface GetEngineInformationInterfaceInstance(IStub stub)
		{
			// The cast assumes the stub was made by the matching Make...Stub method; a stub of
			// another type yields null here and the member access then throws.
			return (stub as EngineInformationInterfaceStub).Instance;
		}

		public virtual IProxy MakeEngineInformationServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			return new EngineInformationServerProxy(id, ch, brokers);
		}

		public virtual IStub MakeEngineInformationServerStub(object key, int id, ConnectionHandler ch,
			IInterfaceBrokers brokers, IEngineInformationServer instance)
		{
			return new EngineInformationServerStub(key, id, ch, brokers, instance);
		}

		public virtual IEngineInformationServer GetEngineInformationServerInstance(IStub stub)
		{
			return (stub as EngineInformationServerStub).Instance;
		}

		public virtual IProxy MakeEngineInformationClientProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			return new EngineInformationClientProxy(id, ch, brokers);
		}

		public virtual IStub MakeEngineInformationClientStub(object key, int id, ConnectionHandler ch,
			IInterfaceBrokers brokers, IEngineInformationClient instance)
		{
			return new EngineInformationClientStub(key, id, ch, brokers, instance);
		}

		public virtual IEngineInformationClient GetEngineInformationClientInstance(IStub stub)
		{
			return (stub as EngineInformationClientStub).Instance;
		}

		public virtual IProxy MakeStartCommunicationSessionDoneProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			return new StartCommunicationSessionDoneProxy(id, ch, brokers);
		}

		public virtual IStub MakeStartCommunicationSessionDoneStub(object key, int id, ConnectionHandler ch,
			IInterfaceBrokers brokers, IStartCommunicationSessionDone instance)
		{
			return new StartCommunicationSessionDoneStub(key, id, ch, brokers, instance);
		}

		public virtual IStartCommunicationSessionDone GetStartCommunicationSessionDoneInstance(IStub stub)
		{
			return (stub as StartCommunicationSessionDoneStub).Instance;
		}

		public virtual IProxy MakeStopCommunicationSessionDoneProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			return new StopCommunicationSessionDoneProxy(id, ch, brokers);
		}

		public virtual IStub MakeStopCommunicationSessionDoneStub(object key, int id, ConnectionHandler ch,
			IInterfaceBrokers brokers, IStopCommunicationSessionDone instance)
		{
			return new StopCommunicationSessionDoneStub(key, id, ch, brokers, instance);
		}

		public virtual IStopCommunicationSessionDone GetStopCommunicationSessionDoneInstance(IStub stub)
		{
			return (stub as StopCommunicationSessionDoneStub).Instance;
		}

		public virtual IProxy MakeClientDoneNotificationProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			return new ClientDoneNotificationProxy(id, ch, brokers);
		}

		public virtual IStub MakeClientDoneNotificationStub(object key, int id, ConnectionHandler ch,
			IInterfaceBrokers brokers, IClientDoneNotification instance)
		{
			return new ClientDoneNotificationStub(key, id, ch, brokers, instance);
		}

		public virtual IClientDoneNotification GetClientDoneNotificationInstance(IStub stub)
		{
			return (stub as ClientDoneNotificationStub).Instance;
		}

		public virtual IProxy MakeServerDoneNotificationProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			return new ServerDoneNotificationProxy(id, ch, brokers);
		}

		public virtual IStub MakeServerDoneNotificationStub(object key, int id, ConnectionHandler ch,
			IInterfaceBrokers brokers, IServerDoneNotification instance)
		{
			return new ServerDoneNotificationStub(key, id, ch, brokers, instance);
		}

		public virtual IServerDoneNotification GetServerDoneNotificationInstance(IStub stub)
		{
			return (stub as ServerDoneNotificationStub).Instance;
		}
	}

	/// <summary>
	/// Default broker set; every subinterface is made through the single Eii broker, so overriding
	/// one Make method in a subclass of InterfaceBroker changes just that type.
	/// </summary>
	public class InterfaceBrokers : IInterfaceBrokers
	{
		public InterfaceBrokers()
		{
			Eii = new InterfaceBroker();
		}

		public InterfaceBroker Eii { get; }
	}

	public class EngineInformationInterfaceConnector : Connector
	{
		/// <summary>
		/// Registers a server. By default doesn't allow remote connection.
		/// </summary>
		/// <param name="instance">implementation of the service being registered</param>
		public static void RegisterServer(IEngineInformationInterface instance)
		{
			// Local-only registration: allowRemote is false here.
			RegisterServerUsingBrokers(instance, false,
				new InterfaceBrokers());
		}

		/// <summary>
		/// Registers a server.
		/// </summary>
		/// <param name="instance">implementation of the service being registered</param>
		/// <param name="allowRemote">must be true to allow remote connections</param>
		public static void RegisterServer(IEngineInformationInterface instance, bool allowRemote)
		{
			RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
		}

		/// <summary>
		/// Registers a server using custom brokers, for example if you need to have separate connection handling for the
		/// subinterfaces.
		/// </summary>
		/// <param name="instance">implementation of the service being registered</param>
		/// <param name="brokers">the brokers to use</param>
		public static void RegisterServerUsingBrokers(IEngineInformationInterface instance, IInterfaceBrokers brokers)
		{
			RegisterServerUsingBrokers(instance, false, brokers);
		}

		/// <summary>
		/// Registers a server using custom brokers, for example if you need to have separate connection handling for the
		/// subinterfaces.
		/// </summary>
		/// <param name="instance">implementation of the service being registered</param>
		/// <param name="allowRemote">must be true to allow remote connections</param>
		/// <param name="brokers">the brokers to use</param>
		public static void RegisterServerUsingBrokers(IEngineInformationInterface instance, bool allowRemote,
			IInterfaceBrokers brokers)
		{
			// The checksum identifies the wire protocol; both ends built from the same interface
			// definition carry the same value, and it must change whenever the message layout
			// changes.
			sInstance.SetProtocolChksum("7687716DEA1253B03132797DD6E14396");
			// The module name "eii" must match the name the proxies and stubs pass to GetModuleId,
			// since that lookup gives the module byte sent in every message.
			List<string> dependencies = new List<string>{"eii",};
			// "EII" is the service name clients pass to ConnectImpl; the stub factory captures
			// both instance and brokers so later stubs are built with the same brokers.
			sInstance.RegisterServerImpl("EII", allowRemote, typeof(IEngineInformationInterface), instance,
				(key, id, ch) => brokers.Eii.MakeEngineInformationInterfaceStub(key,
					id, ch, brokers, instance), dependencies);
		}

		/// <summary>
		/// Unregister the service. Should be called in the end of the program execution.
		/// </summary>
		public static void UnregisterServer()
		{
			sInstance.UnregisterServerImpl();
		}

		/// <summary>
		/// Connects to the EngineInformationInterface service that is registered in localhost
		/// </summary>
		/// <returns>the interface that can be used to call methods</returns>
		public static IEngineInformationInterface Connect()
		{
			// A null host means the service registered on localhost.
			return ConnectUsingBrokers(null, new InterfaceBrokers());
		}

		/// <summary>
		/// Connects to the EngineInformationInterface service that is registered in specified host
		/// </summary>
		/// <param name="host">The host where the service has been registered</param>
		/// <returns>the interface that can be used to call methods</returns>
		public static IEngineInformationInterface Connect(string host)
		{
			return ConnectUsingBrokers(host, new InterfaceBrokers());
		}

		/// <summary>
		/// Connects to the EngineInformationInterface service that is registered in localhost using custom brokers, for example
		/// if you need to have separate connection handling for the subinterfaces.
		/// </summary>
		/// <param name="brokers">the brokers to use</param>
		/// <returns>the interface that can be used to call methods</returns>
		public static IEngineInformationInterface ConnectUsingBrokers(IInterfaceBrokers brokers)
		{
			return ConnectUsingBrokers(null, brokers);
		}

		/// <summary>
		/// Connects to the EngineInformationInterface service that is registered in specified host using custom brokers, for example
		/// if you need to have separate connection handling for the subinterfaces.
		/// </summary>
		/// <param name="host">The host where the service has been registered</param>
		/// <param name="brokers">the brokers to use</param>
		/// <returns>the interface that can be used to call methods</returns>
		public static IEngineInformationInterface ConnectUsingBrokers(string host, IInterfaceBrokers brokers)
		{
			List<string> dependencies = new List<string>{"eii",};
			// The service name and dependency list must match those given to RegisterServerImpl on
			// the server.
			ConnectionHandler ch = sInstance.ConnectImpl("EII", host, dependencies);
			// 9 bytes of header: stub id (4), module byte (1), function id (4). Stub id 0 with
			// the connect function id addresses the connect call.
			ByteStream sendData = ch.Allocate(9);
			IntMarshaller.Encode(sendData.Writer, 0, ch);
			ByteMarshaller.Encode(sendData.Writer, 0, ch);
			IntMarshaller.Encode(sendData.Writer, (int)FunctionID.ENGINEINFORMATIONINTERFACE__CONNECT, ch);
			ByteStream recvData = ch.Send(sendData, true);
			// The reply holds the interface id followed by the server version string, and must be
			// read in that order.
			IEngineInformationInterface ret = EngineInformationInterfaceMarshaller.Decode(recvData.Reader, ch, brokers);
			string version = StringMarshaller.Decode(recvData.Reader, ch);
			// The receive buffer is freed before the version check, so a failing assert does not
			// leave it allocated.
			ch.Free(recvData);
			// Client and server must carry the same version string; SERVER_VERSION in the stub and
			// CLIENT_VERSION here are both "1.0.0".
			Dus.Assert(version == CLIENT_VERSION, "Server version differs from client version (" + version + " != " +
			           CLIENT_VERSION + ")");
			return ret;
		}

		/// <summary>
		/// Disconnects from the service
		/// </summary>
		/// <param name="connectorProxy">the interface to disconnect from, should be same returned from the Connect -methods</param>
		public static void Disconnect(IEngineInformationInterface connectorProxy)
		{
			// Only a proxy returned by Connect works here; any other implementation makes the cast
			// return null and the call throw.
			sInstance.DisconnectImpl((connectorProxy as EngineInformationInterfaceProxy).GetConnectionHandler());
		}

		private const string CLIENT_VERSION = "1.0.0";
		private static EngineInformationInterfaceConnector sInstance = new EngineInformationInterfaceConnector();
	}
}
