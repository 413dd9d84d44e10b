using Ixvera.Proglibs.Ipc2;
using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Eii
{
	internal class EngineInformationServerProxy : IEngineInformationServer, IProxy
	{
		bool mDisposed = false;
		/// <summary>
		/// The connection this proxy sends on; the stub id it targets is looked up and used only
		/// within this connection.
		/// </summary>
		ConnectionHandler mConnectionHandler;
		private readonly IInterfaceBrokers mBrokers;
		/// <summary>
		/// Fetched once for "eii" and written into every request header after the stub id.
		/// </summary>
		private byte mModuleId;

		internal EngineInformationServerProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
		{
			StubId = stubId;
			mConnectionHandler = connectionHandler;
			mBrokers = brokers;
			mModuleId = mConnectionHandler.GetModuleId("eii");
		}

		/// <summary>
		/// Exceptions are swallowed because one escaping a finalizer ends the process; mDisposed
		/// skips the release if ReleaseReferences already ran.
		/// </summary>
		~EngineInformationServerProxy()
		{
			try
			{
				if (!mDisposed)
				{
					ReleaseReferences();
				}
			}
			catch
			{
			}
		}

		public void ReleaseReferences()
		{
			mDisposed = true;
			if (mConnectionHandler.IsConnected)
			{
				// If the connection is gone, no message is sent, but the proxy is still removed
				// from the handler below.
				ByteStream data = mConnectionHandler.Allocate(13);
				IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
				ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
				IntMarshaller.Encode(data.Writer, (int)FunctionID.ENGINEINFORMATIONSERVER__REMOVE_REF, mConnectionHandler);
				// The count is sent in full, as in the interface proxy.
				IntMarshaller.Encode(data.Writer, mReferenceCount, mConnectionHandler);
				ByteStream ret = mConnectionHandler.Send(data, true);
				mConnectionHandler.Free(ret);
			}

			mConnectionHandler.RemoveProxy(StubId);
		}

		public void IncreaseReferenceCount()
		{
			// Locked so that increments from concurrent callers are not lost.
			lock(this)
			{
				mReferenceCount++;
			}
		}

		/// <summary>
		/// Starts at 1 for the reference held by the code that obtained this proxy;
		/// ReleaseReferences hands the full value to the stub.
		/// </summary>
		private int mReferenceCount = 1;
		public int StubId { get; }

		/// <summary>
		/// Hands the given client object to the server; the request is the 9-byte header plus
		/// whatever the client marshaller reports for that object.
		/// </summary>
		public void RegisterClient(IEngineInformationClient client)
		{
			int messageLength = 9;
			messageLength += EngineInformationClientMarshaller.SizeOf(client);
			ByteStream send_data_ = mConnectionHandler.Allocate(messageLength);
			IntMarshaller.Encode(send_data_.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(send_data_.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(send_data_.Writer, (int)FunctionID.ENGINEINFORMATIONSERVER_REGISTER_CLIENT, mConnectionHandler);
			EngineInformationClientMarshaller.Encode(send_data_.Writer, client,
				mConnectionHandler, mBrokers);
			ByteStream recv_data_ = mConnectionHandler.Send(send_data_, true);
			mConnectionHandler.Free(recv_data_);
			// Keeps the client object reachable until the server has replied, so it cannot be
			// collected while its encoded reference is in flight.
			GC.KeepAlive(client);
			GC.KeepAlive(this);
		}

		public void StartCommunicationSession(int version, int release, int level, int patch,
			bool versionCheckEnabled, IStartCommunicationSessionDone onDone)
		{
			int messageLength = 9;
			// Four ints at 4 bytes each add 16 to the 9-byte header, before the flag and callback
			// sizes are added.
			messageLength += IntMarshaller.SizeOf(version);
			messageLength += IntMarshaller.SizeOf(release);
			messageLength += IntMarshaller.SizeOf(level);
			messageLength += IntMarshaller.SizeOf(patch);
			messageLength += BoolMarshaller.SizeOf(versionCheckEnabled);
			messageLength += StartCommunicationSessionDoneMarshaller.SizeOf(onDone);
			// The buffer is allocated once at the summed length and then filled field by field.
			ByteStream send_data_ = mConnectionHandler.Allocate(messageLength);
			IntMarshaller.Encode(send_data_.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(send_data_.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(send_data_.Writer, (int)FunctionID.ENGINEINFORMATIONSERVER_START_COMMUNICATION_SESSION, mConnectionHandler);
			// Arguments are written in the same order as their sizes were summed; the receiving
			// side reads the stream sequentially, so it must take them in this order.
			IntMarshaller.Encode(send_data_.Writer, version, mConnectionHandler);
			IntMarshaller.Encode(send_data_.Writer, release, mConnectionHandler);
			IntMarshaller.Encode(send_data_.Writer, level, mConnectionHandler);
			IntMarshaller.Encode(send_data_.Writer, patch, mConnectionHandler);
			BoolMarshaller.Encode(send_data_.Writer, versionCheckEnabled, mConnectionHandler);
			StartCommunicationSessionDoneMarshaller.Encode(send_data_.Writer, onDone,
				mConnectionHandler, mBrokers);
			ByteStream recv_data_ = mConnectionHandler.Send(send_data_, true);
			mConnectionHandler.Free(recv_data_);
			GC.KeepAlive(onDone);
			GC.KeepAlive(this);
		}

		public void StopCommunicationSession(IStopCommunicationSessionDone onDone)
		{
			int messageLength = 9;
			messageLength += StopCommunicationSessionDoneMarshaller.SizeOf(onDone);
			ByteStream send_data_ = mConnectionHandler.Allocate(messageLength);
			IntMarshaller.Encode(send_data_.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(send_data_.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(send_data_.Writer, (int)FunctionID.ENGINEINFORMATIONSERVER_STOP_COMMUNICATION_SESSION, mConnectionHandler);
			StopCommunicationSessionDoneMarshaller.Encode(send_data_.Writer, onDone,
				mConnectionHandler, mBrokers);
			ByteStream recv_data_ = mConnectionHandler.Send(send_data_, true);
			mConnectionHandler.Free(recv_data_);
			GC.KeepAlive(onDone);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// ConfigureEngine and UnconfigureEngine differ only in function id and share the
		/// same callback type.
		/// </summary>
		public void ConfigureEngine(IServerDoneNotification onDone)
		{
			int messageLength = 9;
			messageLength += ServerDoneNotificationMarshaller.SizeOf(onDone);
			ByteStream send_data_ = mConnectionHandler.Allocate(messageLength);
			IntMarshaller.Encode(send_data_.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(send_data_.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(send_data_.Writer, (int)FunctionID.ENGINEINFORMATIONSERVER_CONFIGURE_ENGINE, mConnectionHandler);
			ServerDoneNotificationMarshaller.Encode(send_data_.Writer, onDone,
				mConnectionHandler, mBrokers);
			ByteStream recv_data_ = mConnectionHandler.Send(send_data_, true);
			mConnectionHandler.Free(recv_data_);
			GC.KeepAlive(onDone);
			GC.KeepAlive(this);
		}

		public void UnconfigureEngine(IServerDoneNotification onDone)
		{
			int messageLength = 9;
			messageLength += ServerDoneNotificationMarshaller.SizeOf(onDone);
			ByteStream send_data_ = mConnectionHandler.Allocate(messageLength);
			IntMarshaller.Encode(send_data_.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(send_data_.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(send_data_.Writer, (int)FunctionID.ENGINEINFORMATIONSERVER_UNCONFIGURE_ENGINE, mConnectionHandler);
			ServerDoneNotificationMarshaller.Encode(send_data_.Writer, onDone,
				mConnectionHandler, mBrokers);
			ByteStream recv_data_ = mConnectionHandler.Send(send_data_, true);
			mConnectionHandler.Free(recv_data_);
			GC.KeepAlive(onDone);
			GC.KeepAlive(this);
		}

		public void SetInformatonItemValue(string item, List<int> value)
		{
			int messageLength = 9;
			messageLength += StringMarshaller.SizeOf(item);
			// The length is the header, the item string and the encoded list, summed before
			// allocation so that one buffer holds the whole request.
			messageLength += EngineInformationValuesMarshaller.SizeOf(value);
			ByteStream send_data_ = mConnectionHandler.Allocate(messageLength);
			IntMarshaller.Encode(send_data_.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(send_data_.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(send_data_.Writer, (int)FunctionID.ENGINEINFORMATIONSERVER_SET_INFORMATON_ITEM_VALUE, mConnectionHandler);
			StringMarshaller.Encode(send_data_.Writer, item, mConnectionHandler);
			EngineInformationValuesMarshaller.Encode(send_data_.Writer, value,
				mConnectionHandler, mBrokers);
			ByteStream recv_data_ = mConnectionHandler.Send(send_data_, true);
			mConnectionHandler.Free(recv_data_);
			// Only this proxy is kept alive here, since neither argument is a callback object.
			GC.KeepAlive(this);
		}

		public void SetEngineState(EngineState state)
		{
			int messageLength = 9;
			// Header plus the encoded state, which goes by value through its own marshaller.
			messageLength += EngineStateMarshaller.SizeOf(state);
			ByteStream send_data_ = mConnectionHandler.Allocate(messageLength);
			IntMarshaller.Encode(send_data_.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(send_data_.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(send_data_.Writer, (int)FunctionID.ENGINEINFORMATIONSERVER_SET_ENGINE_STATE, mConnectionHandler);
			// The state is encoded without brokers, unlike the callback and list arguments of the
			// other methods.
			EngineStateMarshaller.Encode(send_data_.Writer, state,
				mConnectionHandler);
			ByteStream recv_data_ = mConnectionHandler.Send(send_data_, true);
			mConnectionHandler.Free(recv_data_);
			GC.KeepAlive(this);
		}
	}
}
