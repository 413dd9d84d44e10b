namespace Ixvera.IFace.Eii
{
    #region Proxy
    /// <summary> Proxy for StopCommunicationSessionDone Interface  </summary>
    internal class StopCommunicationSessionDoneProxy : IStopCommunicationSessionDone, Proglibs.Ipc2.IProxy
    {
		#region Fields

		private bool mDisposed;
		private Ixvera.Proglibs.Ipc2.ConnectionHandler mConnectionHandler;
		private readonly IInterfaceBrokers mBrokers;
 		private byte mModuleId;

		#endregion

        #region Properties
 		
         public int StubId { get; }

        private int mReferenceCount = 1;

		#endregion
		
        #region Constructor

        internal StopCommunicationSessionDoneProxy(int stubId, Proglibs.Ipc2.ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
			mModuleId = mConnectionHandler.GetModuleId("eii");
        }

		// Destructor
        ~StopCommunicationSessionDoneProxy()
        {
            try
            {
                // Because ReleaseReferences marks mDisposed before anything else, a proxy already
                // released skips this. Exceptions are swallowed, since one escaping the finalizer
                // would bring down the process.
                if (!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch (System.Exception)
            {
                // prevent exceptions
            }
        }

        #endregion Constructor
        
        #region Local Functions

        public void ReleaseReferences()
        {
            // Do not release references twice 
            mDisposed = true;
            if (mConnectionHandler.IsConnected)
            {
                // Module id byte plus three Int32 fields: 1 + 4 + 4 + 4 = 13 bytes.
                int size = 1 /*moduleId*/ + 4 /*StubIdSize*/ + 4 /*FunctionIdSize*/ + 4 /* Size of reference count parameter */;
                Ixvera.Proglibs.Ipc2.ByteStream buffer = mConnectionHandler.Allocate(size);
                Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(buffer.Writer, StubId, mConnectionHandler);
				// Field order after the stub id must match the stub's Receive, which reads a byte,
				// then the function id, then the count.
				Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(buffer.Writer, mModuleId, mConnectionHandler);
				Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(buffer.Writer, (int)(Ixvera.IFace.Eii.FunctionID.STOPCOMMUNICATIONSESSIONDONE__REMOVE_REF), mConnectionHandler);
                Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(buffer.Writer, mReferenceCount, mConnectionHandler);
                Ixvera.Proglibs.Ipc2.ByteStream response = mConnectionHandler.Send(buffer, waitForResend: true);
                mConnectionHandler.Free(response);
            }

            // Reached even when disconnected, so the proxy is always dropped from the handler's
            // table.
            mConnectionHandler.RemoveProxy(StubId);
        }

		// Increment the reference counter
		public void IncreaseReferenceCount()
        {
            lock(this)
            {
                mReferenceCount++;
            }
        }

        public void SignalDone()
        {
            // No arguments, only the header: 1 + 4 + 4 = 9 bytes.
            int size = 1 /*module id*/ + 4 /*StubIdSize*/ + 4 /*FunctionIdSize*/;
            Ixvera.Proglibs.Ipc2.ByteStream buffer = mConnectionHandler.Allocate(size);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(buffer.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(buffer.Writer, mModuleId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(buffer.Writer, (int)(Ixvera.IFace.Eii.FunctionID.STOPCOMMUNICATIONSESSIONDONE_SIGNAL_DONE), mConnectionHandler);
            
            // The stub replies with an empty buffer, so the response is freed unread.
            Ixvera.Proglibs.Ipc2.ByteStream response = mConnectionHandler.Send(buffer, waitForResend : true);
            mConnectionHandler.Free(response);

			// Keeps this proxy reachable until the send returns, so finalization cannot release
			// its references while the call is outstanding.
			System.GC.KeepAlive(this);
        }


		#endregion
     }

	#endregion
}
