using Ixvera.Proglibs.Ipc2;
using System;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Eii
{
	internal class EngineInformationInterfaceProxy : IEngineInformationInterface, IProxy
	{
		bool mDisposed = false;
		ConnectionHandler mConnectionHandler;
		private readonly IInterfaceBrokers mBrokers;
		private byte mModuleId;

		internal EngineInformationInterfaceProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
		{
			StubId = stubId;
			mConnectionHandler = connectionHandler;
			mBrokers = brokers;
			mModuleId = mConnectionHandler.GetModuleId("eii");
		}

		/// <summary>
		/// Every exception is swallowed, since one escaping a finalizer ends the process; the
		/// mDisposed check skips the release if ReleaseReferences already ran.
		/// </summary>
		~EngineInformationInterfaceProxy()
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
				// 13 bytes: the 9-byte header plus the 4-byte count.
				ByteStream data = mConnectionHandler.Allocate(13);
				IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
				ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
				IntMarshaller.Encode(data.Writer, (int)FunctionID.ENGINEINFORMATIONINTERFACE__REMOVE_REF, mConnectionHandler);
				IntMarshaller.Encode(data.Writer, mReferenceCount, mConnectionHandler);
				ByteStream ret = mConnectionHandler.Send(data, true);
				mConnectionHandler.Free(ret);
			}

			// This runs even when disconnected, so the handler no longer maps StubId to this
			// proxy.
			mConnectionHandler.RemoveProxy(StubId);
		}

		public void IncreaseReferenceCount()
		{
			lock(this)
			{
				mReferenceCount++;
			}
		}

		public ConnectionHandler GetConnectionHandler()
		{
			return mConnectionHandler;
		}

		private int mReferenceCount = 1;
		public int StubId { get; }

		public IEngineInformationServer GetEngineInformationServer(string client)
		{
			// 9-byte header plus the encoded string.
			int messageLength = 9;
			messageLength += StringMarshaller.SizeOf(client);
			ByteStream send_data_ = mConnectionHandler.Allocate(messageLength);
			IntMarshaller.Encode(send_data_.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(send_data_.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(send_data_.Writer, (int)FunctionID.ENGINEINFORMATIONINTERFACE_GET_ENGINE_INFORMATION_SERVER, mConnectionHandler);
			StringMarshaller.Encode(send_data_.Writer, client, mConnectionHandler);
			ByteStream recv_data_ = mConnectionHandler.Send(send_data_, true);
			Dus.Assert(recv_data_ != null,
				"The connection was lost unexpectedly during method call but 'EngineInformationInterface.GetEngineInformationServer' has a return value or out params!");
			IEngineInformationServer result_ =
				EngineInformationServerMarshaller.Decode(recv_data_.Reader, mConnectionHandler, mBrokers);
			mConnectionHandler.Free(recv_data_);
			// Keeps this proxy reachable until the reply is decoded, so its finalizer cannot
			// release the remote stub in the middle of the call.
			GC.KeepAlive(this);
			return result_;
		}
	}
}
