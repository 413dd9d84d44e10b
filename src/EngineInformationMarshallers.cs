/*
 * Carries calls on the eii interfaces across a ConnectionHandler: proxies turn each method call
 * into a message, and stubs decode that message and call a local object. A proxy body holds the
 * target stub id as int32, a module byte from GetModuleId("eii"), an int32 FunctionID and then the
 * arguments. Every body therefore starts with a 9-byte header. Each stub's Receive decodes the
 * arguments in that same order, frees the request, calls its Instance and answers with an empty
 * reply. Interface-typed arguments travel as a 4-byte id that the marshallers map to a stub or a
 * proxy depending on ch.IsServer. Proxies and stubs both start with a reference count of 1, and a
 * proxy's ReleaseReferences sends REMOVE_REF with its count so the remote stub lowers its own
 * count by that amount.
 */
using System;
using System.IO;

using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

using System.Collections.Generic;

namespace Ixvera.IFace.Eii
{
	/// <summary>
	/// Dispatches incoming IEngineInformationServer messages to Instance, and uses mBrokers to
	/// decode the callback arguments the messages carry. Its reference count is lowered by
	/// REMOVE_REF messages through the connection handler.
	/// </summary>
	internal class EngineInformationServerStub : IStub
	{
		internal EngineInformationServerStub(object key, int  id, ConnectionHandler ch, IInterfaceBrokers brokers , IEngineInformationServer instance)
		{
			mModuleId = ch.GetModuleId("eii");
			Key = key;
			Id = id;
			mConnection = ch;
			mBrokers = brokers;
			Instance = instance;
		}

		#region IStub Members

		internal IEngineInformationServer Instance { get; }
		public int Id { get; }
		public object Key { get; }

		/// <summary>
		/// Answers true for every method id without looking at it.
		/// </summary>
		public bool LogCall(int methodId)
		{
			return true;
		}

		/// <summary>
		/// Each message starts with a module byte and then a function id as int32. Both
		/// must be read in this order before any arguments. Every handled call returns an empty
		/// reply body.
		/// </summary>
		public ByteStream Receive(ByteStream data, ConnectionHandler ch)
		{
			// Stays null only when the function id matches no case below.
			ByteStream result = null;

			// The decoded module byte is dropped and never compared with mModuleId. The stub id
			// that proxies write ahead of it is not read in this method.
			ByteMarshaller.Decode(data.Reader, ch);
			int func = IntMarshaller.Decode(data.Reader, ch);
			switch ((FunctionID)func)
			{
				// REMOVE_REF carries one int32 amount, which is the whole count the releasing
				// proxy held. Example: a proxy whose count reached 3 sends 3, and this stub's
				// count drops by 3.
				case FunctionID.ENGINEINFORMATIONSERVER__REMOVE_REF:
					int amount = IntMarshaller.Decode(data.Reader, ch);
					DecreaseReferenceCountLocked(amount);
					
					result = ch.Allocate(0);
					// This case frees the request after the decrement, while the other cases free
					// it before calling Instance. In every case all arguments are decoded before
					// Free.
					ch.Free(data);
					break;			

				case FunctionID.ENGINEINFORMATIONSERVER_REGISTER_CLIENT:
				{
					// The client arrives as a 4-byte id. On the server side this yields a proxy,
					// so calls RegisterClient makes on it go back over the connection.
					IEngineInformationClient client = EngineInformationClientMarshaller.Decode(data.Reader, ch, mBrokers);
					
					// The request buffer is released here, so nothing after this point may read
					// from data.
					ch.Free(data);
					Instance.RegisterClient(client);
					
					result = ch.Allocate(0);					
					
					break;
				}					
				case FunctionID.ENGINEINFORMATIONSERVER_START_COMMUNICATION_SESSION:
				{
					// Decode order must match the sending side exactly: four int32 version parts,
					// then the bool, then the callback id.
					int version = IntMarshaller.Decode(data.Reader, ch);
					int release = IntMarshaller.Decode(data.Reader, ch);
					int level = IntMarshaller.Decode(data.Reader, ch);
					int patch = IntMarshaller.Decode(data.Reader, ch);
					bool versionCheckEnabled = BoolMarshaller.Decode(data.Reader, ch);
					IStartCommunicationSessionDone onDone = StartCommunicationSessionDoneMarshaller.Decode(data.Reader, ch, mBrokers);
					
					// Freed only after all six arguments have been decoded.
					ch.Free(data);
					Instance.StartCommunicationSession(version, release, level, patch, versionCheckEnabled, onDone);
					
					// The reply has no body, so any outcome of the session start has to come back
					// through onDone.
					result = ch.Allocate(0);					
					
					break;
				}					
				case FunctionID.ENGINEINFORMATIONSERVER_STOP_COMMUNICATION_SESSION:
				{
					IStopCommunicationSessionDone onDone = StopCommunicationSessionDoneMarshaller.Decode(data.Reader, ch, mBrokers);
					
					ch.Free(data);
					Instance.StopCommunicationSession(onDone);
					
					result = ch.Allocate(0);					
					
					break;
				}					
				case FunctionID.ENGINEINFORMATIONSERVER_CONFIGURE_ENGINE:
				{
					// Configure and unconfigure both decode a single IServerDoneNotification id
					// and nothing else.
					IServerDoneNotification onDone = ServerDoneNotificationMarshaller.Decode(data.Reader, ch, mBrokers);
					
					ch.Free(data);
					Instance.ConfigureEngine(onDone);
					
					result = ch.Allocate(0);					
					
					break;
				}					
				case FunctionID.ENGINEINFORMATIONSERVER_UNCONFIGURE_ENGINE:
				{
					IServerDoneNotification onDone = ServerDoneNotificationMarshaller.Decode(data.Reader, ch, mBrokers);
					
					ch.Free(data);
					Instance.UnconfigureEngine(onDone);
					
					result = ch.Allocate(0);					
					
					break;
				}					
				case FunctionID.ENGINEINFORMATIONSERVER_SET_INFORMATON_ITEM_VALUE:
				{
					// The item name is decoded before the list of int values; swapping the two
					// would misread the stream.
					String item = StringMarshaller.Decode(data.Reader, ch);
					List<int> values = EngineInformationValuesMarshaller.Decode(data.Reader, ch, mBrokers);
					
					ch.Free(data);
					Instance.SetInformatonItemValue(item, values);
					
					result = ch.Allocate(0);					
					
					break;
				}					
				case FunctionID.ENGINEINFORMATIONSERVER_SET_ENGINE_STATE:
				{
					// EngineState is decoded without the brokers, unlike the interface-typed
					// arguments above.
					EngineState state = EngineStateMarshaller.Decode(data.Reader, ch);
					
					ch.Free(data);
					Instance.SetEngineState(state);
					
					result = ch.Allocate(0);					
					
					break;
				}					

				// An unknown function id goes to Dus.Fatal with the id in the message.
				default:
					Dus.Fatal("Unsupported method: " + func);
					break;
			}
			return result;
		}

		public void IncreaseReferenceCount()
		{
			mReferenceCount++;
		}

		/// <summary>
		/// Subtracts the amount and returns what remains. Example: the count starts at 1 and is
		/// raised twice to 3; an amount of 3 leaves 0, while 4 would give -1 and trip the assert.
		/// </summary>
		public int DecreaseReferenceCount(int amount)
		{
			mReferenceCount -= amount;
			Dus.Assert(mReferenceCount >= 0, "Negative reference count");
			return mReferenceCount;
		}

		#endregion IStub Members

		#region private members

		/// <summary>
		/// Hands the decrement and the interface type to the connection handler instead of changing
		/// mReferenceCount directly.
		/// </summary>
		private void DecreaseReferenceCountLocked(int amount)
		{
			mConnection.DecreaseStubReferenceCount(this, amount, typeof(IEngineInformationServer));
		}

		/// <summary>
		/// Starts at 1 for the reference that exists when the stub is created.
		/// </summary>
		private int mReferenceCount = 1;
		private readonly byte mModuleId;
		private readonly ConnectionHandler mConnection;
		private readonly IInterfaceBrokers mBrokers;

		#endregion private members
	}

	/// <summary>
	/// An IEngineInformationClient crosses the wire only as an int32 id, which is why SizeOf
	/// returns 4 for any value.
	/// </summary>
	public static class EngineInformationClientMarshaller
	{
		public static int SizeOf(IEngineInformationClient value)
		{
			return 4;
		}

		public static void Encode(BinaryWriter toSend, IEngineInformationClient engineInformationClient, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			// On the server side the value is expected to be a proxy, and its StubId is written
			// back unchanged. On the other side, a stub keyed by the object itself is fetched or
			// made, and its id is written.
			if (ch.IsServer)
			{
				IProxy proxy = engineInformationClient as IProxy;
				toSend.Write(proxy.StubId);
			}
			else
			{
				// The factory lambda builds the stub through the brokers and binds it to this
				// object as its Instance.
				IStub stub = ch.GetOrCreateStub(engineInformationClient, typeof(IEngineInformationClient), (key, id, handler) => brokers.Eii.MakeEngineInformationClientStub(key, id, handler, brokers, engineInformationClient));
				toSend.Write(stub.Id);
			}
		}

		public static IEngineInformationClient Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			IEngineInformationClient result = null;
			// The id is read before branching, so both sides consume exactly 4 bytes.
			int stubId = data.ReadInt32();
			if (ch.IsServer)
			{
				// Server side: the id becomes a proxy built by the broker factory, and calls on it
				// are sent to the stub with that id.
				result = ch.GetOrCreateProxy(stubId, (id, handler) => brokers.Eii.MakeEngineInformationClientProxy(id, handler, brokers)) as IEngineInformationClient;
			}
			else
			{
				// Other side: the id names a local stub, and the broker maps it back to the object
				// the stub wraps.
				IStub stub = ch.GetStub(stubId);
				result = brokers.Eii.GetEngineInformationClientInstance(stub);
			}
			return result;
		}
	}

	/// <summary>
	/// Implements IEngineInformationClient by sending each call as a message to the stub with
	/// StubId. Each method frees the reply it gets back and returns nothing.
	/// </summary>
	internal class EngineInformationClientProxy : IEngineInformationClient, IProxy
	{
		/// <summary>
		/// Set by ReleaseReferences so that the finalizer does not release a second time.
		/// </summary>
		private bool mDisposed = false;
		private ConnectionHandler mConnectionHandler;

		public int StubId { get; }
		private byte mModuleId;
		private readonly IInterfaceBrokers mBrokers;

		/// <summary>
		/// Starts at 1 and goes up with IncreaseReferenceCount. The whole value is sent in
		/// REMOVE_REF.
		/// </summary>
		private int mReferenceCount = 1;

		internal EngineInformationClientProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
		{
			this.StubId = stubId;
			this.mConnectionHandler = connectionHandler;
			this.mBrokers = brokers;
			mModuleId = mConnectionHandler.GetModuleId("eii");
		}

		/// <summary>
		/// If ReleaseReferences was never called, it runs here. Any exception is swallowed, because
		/// an exception escaping a finalizer would end the process.
		/// </summary>
		~EngineInformationClientProxy()
		{
			try
			{
				if (!mDisposed)
				{
					ReleaseReferences();
				}
			}
			catch (Exception)
			{
				// do not attampt sending a message if the handler is already terminated.
				return;
			}
		}

		public void ReleaseReferences()
		{
			// Set first, so a later finalizer run skips the release even if the send below throws.
			mDisposed = true;
			if (mConnectionHandler.IsConnected)
			{
				// 13 bytes: the 9-byte header plus the int32 count. Example: after two
				// IncreaseReferenceCount calls the count is 3, so the stub is told to drop 3.
				ByteStream bodyData= mConnectionHandler.Allocate(13);
				IntMarshaller.Encode(bodyData.Writer, StubId, mConnectionHandler);
				ByteMarshaller.Encode(bodyData.Writer, mModuleId, mConnectionHandler);
				IntMarshaller.Encode(bodyData.Writer, (int)FunctionID.ENGINEINFORMATIONCLIENT__REMOVE_REF, mConnectionHandler);
				IntMarshaller.Encode(bodyData.Writer, mReferenceCount, mConnectionHandler);
				ByteStream returnValue = mConnectionHandler.Send(bodyData, true);
				mConnectionHandler.Free(returnValue);
			}

			// Runs whether or not the message was sent, so a disconnected proxy is still dropped
			// from the handler.
			mConnectionHandler.RemoveProxy(StubId);
		}

		public void IncreaseReferenceCount()
		{
			// Locks on this instance around the increment.
			lock (this)
			{
				mReferenceCount++;
			}
		}
		public void Connected()
		{
			// Connected has no arguments, so the body is only the 9-byte header: stub id, module
			// byte and function id.
			int bodySize = 9;
			
			ByteStream bodyData = mConnectionHandler.Allocate(bodySize);
			IntMarshaller.Encode(bodyData.Writer, this.StubId, mConnectionHandler);
			ByteMarshaller.Encode(bodyData.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(bodyData.Writer, (int)FunctionID.ENGINEINFORMATIONCLIENT_CONNECTED, mConnectionHandler);			


			ByteStream returnValue = mConnectionHandler.Send(bodyData, true);
			mConnectionHandler.Free(returnValue);
			
			// Keeps the proxy reachable until Send has returned, so the finalizer cannot run
			// ReleaseReferences in the middle of this call.
			GC.KeepAlive(this);
		}
		public void Disconnected()
		{
			int bodySize = 9;
			
			ByteStream bodyData = mConnectionHandler.Allocate(bodySize);
			IntMarshaller.Encode(bodyData.Writer, this.StubId, mConnectionHandler);
			ByteMarshaller.Encode(bodyData.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(bodyData.Writer, (int)FunctionID.ENGINEINFORMATIONCLIENT_DISCONNECTED, mConnectionHandler);			


			ByteStream returnValue = mConnectionHandler.Send(bodyData, true);
			mConnectionHandler.Free(returnValue);
			
			GC.KeepAlive(this);
		}
		public void ExecuteConfigureActions(IClientDoneNotification onDone)
		{
			int bodySize = 9;		
			// The body is the 9-byte header plus the size reported for onDone, which goes out as
			// an id.
			bodySize += ClientDoneNotificationMarshaller.SizeOf(onDone);	

			ByteStream bodyData = mConnectionHandler.Allocate(bodySize);
			IntMarshaller.Encode(bodyData.Writer, this.StubId, mConnectionHandler);
			ByteMarshaller.Encode(bodyData.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(bodyData.Writer, (int)FunctionID.ENGINEINFORMATIONCLIENT_EXECUTE_CONFIGURE_ACTIONS, mConnectionHandler);			
			
			ClientDoneNotificationMarshaller.Encode(bodyData.Writer, onDone, mConnectionHandler, mBrokers);
			
			ByteStream returnValue = mConnectionHandler.Send(bodyData, true);
			mConnectionHandler.Free(returnValue);
			
			// onDone is kept reachable until the send has finished, since the body only carries
			// its id.
			GC.KeepAlive(onDone);
			GC.KeepAlive(this);
		}
		public void ExecuteUnconfigureActions(IClientDoneNotification onDone)
		{
			int bodySize = 9;		
			bodySize += ClientDoneNotificationMarshaller.SizeOf(onDone);	

			ByteStream bodyData = mConnectionHandler.Allocate(bodySize);
			IntMarshaller.Encode(bodyData.Writer, this.StubId, mConnectionHandler);
			ByteMarshaller.Encode(bodyData.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(bodyData.Writer, (int)FunctionID.ENGINEINFORMATIONCLIENT_EXECUTE_UNCONFIGURE_ACTIONS, mConnectionHandler);			
			
			ClientDoneNotificationMarshaller.Encode(bodyData.Writer, onDone, mConnectionHandler, mBrokers);
			
			ByteStream returnValue = mConnectionHandler.Send(bodyData, true);
			mConnectionHandler.Free(returnValue);
			
			GC.KeepAlive(onDone);
			GC.KeepAlive(this);
		}
		public void EngineInformationUpdate(String item, List<int> values)
		{
			int bodySize = 9;		
			// The size adds the string and the list as their marshallers measure them. The write
			// order below, item then values, must match the stub's decode order.
			bodySize += StringMarshaller.SizeOf(item);	
			bodySize += EngineInformationValuesMarshaller.SizeOf(values);	

			ByteStream bodyData = mConnectionHandler.Allocate(bodySize);
			IntMarshaller.Encode(bodyData.Writer, this.StubId, mConnectionHandler);
			ByteMarshaller.Encode(bodyData.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(bodyData.Writer, (int)FunctionID.ENGINEINFORMATIONCLIENT_ENGINE_INFORMATION_UPDATE, mConnectionHandler);			
			
			StringMarshaller.Encode(bodyData.Writer, item , mConnectionHandler);
			EngineInformationValuesMarshaller.Encode(bodyData.Writer, values , mConnectionHandler, mBrokers);
			
			ByteStream returnValue = mConnectionHandler.Send(bodyData, true);
			mConnectionHandler.Free(returnValue);
			
			GC.KeepAlive(this);
		}
		public void EngineStateUpdate(EngineState state)
		{
			int bodySize = 9;		
			// The body is the header plus EngineStateMarshaller's size for the state, which is
			// written without brokers.
			bodySize += EngineStateMarshaller.SizeOf(state);	

			ByteStream bodyData = mConnectionHandler.Allocate(bodySize);
			IntMarshaller.Encode(bodyData.Writer, this.StubId, mConnectionHandler);
			ByteMarshaller.Encode(bodyData.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(bodyData.Writer, (int)FunctionID.ENGINEINFORMATIONCLIENT_ENGINE_STATE_UPDATE, mConnectionHandler);			
			
			EngineStateMarshaller.Encode(bodyData.Writer, state , mConnectionHandler);
			
			ByteStream returnValue = mConnectionHandler.Send(bodyData, true);
			mConnectionHandler.Free(returnValue);
			
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// Dispatches messages for an IEngineInformationClient instance. Header handling and reference
	/// counting are the same as in EngineInformationServerStub, and there are six call messages
	/// plus REMOVE_REF.
	/// </summary>
	internal class EngineInformationClientStub : IStub
	{
		internal EngineInformationClientStub(object key, int  id, ConnectionHandler ch, IInterfaceBrokers brokers , IEngineInformationClient instance)
		{
			mModuleId = ch.GetModuleId("eii");
			Key = key;
			Id = id;
			mConnection = ch;
			mBrokers = brokers;
			Instance = instance;
		}

		#region IStub Members

		internal IEngineInformationClient Instance { get; }
		public int Id { get; }
		public object Key { get; }

		public bool LogCall(int methodId)
		{
			return true;
		}

		public ByteStream Receive(ByteStream data, ConnectionHandler ch)
		{
			ByteStream result = null;

			// The module byte is read and dropped, exactly as in the server stub.
			ByteMarshaller.Decode(data.Reader, ch);
			int func = IntMarshaller.Decode(data.Reader, ch);
			switch ((FunctionID)func)
			{
				// The amount lowers this stub's count through the connection handler, as in the
				// server stub.
				case FunctionID.ENGINEINFORMATIONCLIENT__REMOVE_REF:
					int amount = IntMarshaller.Decode(data.Reader, ch);
					DecreaseReferenceCountLocked(amount);
					
					result = ch.Allocate(0);
					ch.Free(data);
					break;			

				// CONNECTED and DISCONNECTED carry no arguments, so the request is freed at once.
				case FunctionID.ENGINEINFORMATIONCLIENT_CONNECTED:
				{
					
					ch.Free(data);
					Instance.Connected();
					
					result = ch.Allocate(0);					
					
					break;
				}					
				case FunctionID.ENGINEINFORMATIONCLIENT_DISCONNECTED:
				{
					
					ch.Free(data);
					Instance.Disconnected();
					
					result = ch.Allocate(0);					
					
					break;
				}					
				case FunctionID.ENGINEINFORMATIONCLIENT_EXECUTE_CONFIGURE_ACTIONS:
				{
					// Configure and unconfigure actions both decode one IClientDoneNotification id
					// before freeing the request.
					IClientDoneNotification onDone = ClientDoneNotificationMarshaller.Decode(data.Reader, ch, mBrokers);
					
					ch.Free(data);
					Instance.ExecuteConfigureActions(onDone);
					
					result = ch.Allocate(0);					
					
					break;
				}					
				case FunctionID.ENGINEINFORMATIONCLIENT_EXECUTE_UNCONFIGURE_ACTIONS:
				{
					IClientDoneNotification onDone = ClientDoneNotificationMarshaller.Decode(data.Reader, ch, mBrokers);
					
					ch.Free(data);
					Instance.ExecuteUnconfigureActions(onDone);
					
					result = ch.Allocate(0);					
					
					break;
				}					
				case FunctionID.ENGINEINFORMATIONCLIENT_ENGINE_INFORMATION_UPDATE:
				{
					String item = StringMarshaller.Decode(data.Reader, ch);
					// The values follow the item name, matching the order in
					// EngineInformationUpdate's encode.
					List<int> values = EngineInformationValuesMarshaller.Decode(data.Reader, ch, mBrokers);
					
					ch.Free(data);
					Instance.EngineInformationUpdate(item, values);
					
					result = ch.Allocate(0);					
					
					break;
				}					
				case FunctionID.ENGINEINFORMATIONCLIENT_ENGINE_STATE_UPDATE:
				{
					EngineState state = EngineStateMarshaller.Decode(data.Reader, ch);
					
					ch.Free(data);
					Instance.EngineStateUpdate(state);
					
					result = ch.Allocate(0);					
					
					break;
				}					

				default:
					Dus.Fatal("Unsupported method: " + func);
					break;
			}
			return result;
		}

		public void IncreaseReferenceCount()
		{
			mReferenceCount++;
		}

		/// <summary>
		/// Returns the remaining count after subtracting the amount, and asserts that it is not
		/// negative.
		/// </summary>
		public int DecreaseReferenceCount(int amount)
		{
			mReferenceCount -= amount;
			Dus.Assert(mReferenceCount >= 0, "Negative reference count");
			return mReferenceCount;
		}

		#endregion IStub Members

		#region private members

		private void DecreaseReferenceCountLocked(int amount)
		{
			mConnection.DecreaseStubReferenceCount(this, amount, typeof(IEngineInformationClient));
		}

		private int mReferenceCount = 1;
		private readonly byte mModuleId;
		private readonly ConnectionHandler mConnection;
		private readonly IInterfaceBrokers mBrokers;

		#endregion private members
	}

	/// <summary>
	/// Uses the same id-only scheme as EngineInformationClientMarshaller, for the callback passed
	/// to StartCommunicationSession. SizeOf is 4 for the int32 id.
	/// </summary>
	public static class StartCommunicationSessionDoneMarshaller
	{
		public static int SizeOf(IStartCommunicationSessionDone value)
		{
			return 4;
		}

		public static void Encode(BinaryWriter toSend, IStartCommunicationSessionDone startCommunicationSessionDone, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			if (ch.IsServer)
			{
				IProxy proxy = startCommunicationSessionDone as IProxy;
				toSend.Write(proxy.StubId);
			}
			else
			{
				// A stub keyed by the callback object wraps it, so a later SIGNAL_DONE for that id
				// reaches this object.
				IStub stub = ch.GetOrCreateStub(startCommunicationSessionDone, typeof(IStartCommunicationSessionDone), (key, id, handler) => brokers.Eii.MakeStartCommunicationSessionDoneStub(key, id, handler, brokers, startCommunicationSessionDone));
				toSend.Write(stub.Id);
			}
		}

		public static IStartCommunicationSessionDone Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			IStartCommunicationSessionDone result = null;
			int stubId = data.ReadInt32();
			if (ch.IsServer)
			{
				// Server side: the decoded callback is a proxy whose SignalDone sends a message
				// back over the connection.
				result = ch.GetOrCreateProxy(stubId, (id, handler) => brokers.Eii.MakeStartCommunicationSessionDoneProxy(id, handler, brokers)) as IStartCommunicationSessionDone;
			}
			else
			{
				IStub stub = ch.GetStub(stubId);
				result = brokers.Eii.GetStartCommunicationSessionDoneInstance(stub);
			}
			return result;
		}
	}

	/// <summary>
	/// Sends SignalDone to the remote stub. Its header layout, reference counting and finalizer
	/// behaviour follow EngineInformationClientProxy.
	/// </summary>
	internal class StartCommunicationSessionDoneProxy : IStartCommunicationSessionDone, IProxy
	{
		private bool mDisposed = false;
		private ConnectionHandler mConnectionHandler;

		public int StubId { get; }
		private byte mModuleId;
		private readonly IInterfaceBrokers mBrokers;

		private int mReferenceCount = 1;

		internal StartCommunicationSessionDoneProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
		{
			this.StubId = stubId;
			this.mConnectionHandler = connectionHandler;
			this.mBrokers = brokers;
			mModuleId = mConnectionHandler.GetModuleId("eii");
		}

		~StartCommunicationSessionDoneProxy()
		{
			try
			{
				if (!mDisposed)
				{
					ReleaseReferences();
				}
			}
			catch (Exception)
			{
				// do not attampt sending a message if the handler is already terminated.
				return;
			}
		}

		public void ReleaseReferences()
		{
			mDisposed = true;
			if (mConnectionHandler.IsConnected)
			{
				// The 13-byte REMOVE_REF body is the header plus the int32 reference count.
				ByteStream bodyData= mConnectionHandler.Allocate(13);
				IntMarshaller.Encode(bodyData.Writer, StubId, mConnectionHandler);
				ByteMarshaller.Encode(bodyData.Writer, mModuleId, mConnectionHandler);
				IntMarshaller.Encode(bodyData.Writer, (int)FunctionID.STARTCOMMUNICATIONSESSIONDONE__REMOVE_REF, mConnectionHandler);
				IntMarshaller.Encode(bodyData.Writer, mReferenceCount, mConnectionHandler);
				ByteStream returnValue = mConnectionHandler.Send(bodyData, true);
				mConnectionHandler.Free(returnValue);
			}

			mConnectionHandler.RemoveProxy(StubId);
		}

		public void IncreaseReferenceCount()
		{
			lock (this)
			{
				mReferenceCount++;
			}
		}
		public void SignalDone(bool versionOk)
		{
			// The body is the 9-byte header plus BoolMarshaller's size for versionOk.
			int bodySize = 9;		
			bodySize += BoolMarshaller.SizeOf(versionOk);	

			ByteStream bodyData = mConnectionHandler.Allocate(bodySize);
			IntMarshaller.Encode(bodyData.Writer, this.StubId, mConnectionHandler);
			ByteMarshaller.Encode(bodyData.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(bodyData.Writer, (int)FunctionID.STARTCOMMUNICATIONSESSIONDONE_SIGNAL_DONE, mConnectionHandler);			
			
			BoolMarshaller.Encode(bodyData.Writer, versionOk , mConnectionHandler);
			
			ByteStream returnValue = mConnectionHandler.Send(bodyData, true);
			mConnectionHandler.Free(returnValue);
			
			// Holds the proxy until the send completes, so its finalizer cannot release the remote
			// stub while SignalDone is in flight.
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// Handles REMOVE_REF and SIGNAL_DONE for an IStartCommunicationSessionDone instance.
	/// SIGNAL_DONE decodes one bool and passes it on.
	/// </summary>
	internal class StartCommunicationSessionDoneStub : IStub
	{
		internal StartCommunicationSessionDoneStub(object key, int  id, ConnectionHandler ch, IInterfaceBrokers brokers , IStartCommunicationSessionDone instance)
		{
			mModuleId = ch.GetModuleId("eii");
			Key = key;
			Id = id;
			mConnection = ch;
			mBrokers = brokers;
			Instance = instance;
		}

		#region IStub Members

		internal IStartCommunicationSessionDone Instance { get; }
		public int Id { get; }
		public object Key { get; }

		public bool LogCall(int methodId)
		{
			return true;
		}

		public ByteStream Receive(ByteStream data, ConnectionHandler ch)
		{
			ByteStream result = null;

			ByteMarshaller.Decode(data.Reader, ch);
			int func = IntMarshaller.Decode(data.Reader, ch);
			switch ((FunctionID)func)
			{
				case FunctionID.STARTCOMMUNICATIONSESSIONDONE__REMOVE_REF:
					int amount = IntMarshaller.Decode(data.Reader, ch);
					DecreaseReferenceCountLocked(amount);
					
					result = ch.Allocate(0);
					ch.Free(data);
					break;			

				case FunctionID.STARTCOMMUNICATIONSESSIONDONE_SIGNAL_DONE:
				{
					// The one bool is decoded before the buffer is freed and the instance is
					// called.
					bool versionOk = BoolMarshaller.Decode(data.Reader, ch);
					
					ch.Free(data);
					Instance.SignalDone(versionOk);
					
					result = ch.Allocate(0);					
					
					break;
				}					

				default:
					Dus.Fatal("Unsupported method: " + func);
					break;
			}
			return result;
		}

		public void IncreaseReferenceCount()
		{
			mReferenceCount++;
		}

		public int DecreaseReferenceCount(int amount)
		{
			mReferenceCount -= amount;
			Dus.Assert(mReferenceCount >= 0, "Negative reference count");
			return mReferenceCount;
		}

		#endregion IStub Members

		#region private members

		private void DecreaseReferenceCountLocked(int amount)
		{
			mConnection.DecreaseStubReferenceCount(this, amount, typeof(IStartCommunicationSessionDone));
		}

		private int mReferenceCount = 1;
		private readonly byte mModuleId;
		private readonly ConnectionHandler mConnection;
		private readonly IInterfaceBrokers mBrokers;

		#endregion private members
	}

	/// <summary>
	/// Id-only marshalling for the callback passed to StopCommunicationSession. The split is the
	/// same as the other marshallers: proxies when decoding on the server, stubs when encoding on
	/// the other side.
	/// </summary>
	public static class StopCommunicationSessionDoneMarshaller
	{
		public static int SizeOf(IStopCommunicationSessionDone value)
		{
			return 4;
		}

		public static void Encode(BinaryWriter toSend, IStopCommunicationSessionDone stopCommunicationSessionDone, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			if (ch.IsServer)
			{
				IProxy proxy = stopCommunicationSessionDone as IProxy;
				toSend.Write(proxy.StubId);
			}
			else
			{
				IStub stub = ch.GetOrCreateStub(stopCommunicationSessionDone, typeof(IStopCommunicationSessionDone), (key, id, handler) => brokers.Eii.MakeStopCommunicationSessionDoneStub(key, id, handler, brokers, stopCommunicationSessionDone));
				toSend.Write(stub.Id);
			}
		}

		public static IStopCommunicationSessionDone Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			IStopCommunicationSessionDone result = null;
			// The int32 id is always read first, so both branches leave the reader 4 bytes further
			// on.
			int stubId = data.ReadInt32();
			if (ch.IsServer)
			{
				result = ch.GetOrCreateProxy(stubId, (id, handler) => brokers.Eii.MakeStopCommunicationSessionDoneProxy(id, handler, brokers)) as IStopCommunicationSessionDone;
			}
			else
			{
				// The stub looked up here is the one Encode created for the original callback
				// object, and the broker returns the object it wraps.
				IStub stub = ch.GetStub(stubId);
				result = brokers.Eii.GetStopCommunicationSessionDoneInstance(stub);
			}
			return result;
		}
	}
}
