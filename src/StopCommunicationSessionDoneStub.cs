namespace Ixvera.IFace.Eii
{
    #region Stub
    /// <summary> Stub for StopCommunicationSessionDone Interface  </summary>
    internal class StopCommunicationSessionDoneStub : Ixvera.Proglibs.Ipc2.IStub
    {
        #region Fields
        
		private readonly byte mModuleId;
		private readonly Ixvera.Proglibs.Ipc2.ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
        private int mReferenceCount = 1;
    
        #endregion

 		#region Properties
        
 		///<summary>
 		/// Instance of actual implementation of the Stub Interface.
 		///</summary>
        internal IStopCommunicationSessionDone Instance { get; }

        /// <summary> Id of the Stub instance. </summary>
        public int Id { get; }
	
        /// <summary> 
        /// Key used to identify remote instance of Stub/proxy pair
        /// </summary>
        public object Key { get; }

        #endregion

        #region Local Functions

        /// <summary>
        /// The stub holds the local implementation that remote proxies call into through Receive.
        /// </summary>
        internal StopCommunicationSessionDoneStub(object key, int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers, IStopCommunicationSessionDone instance)
        {
            mModuleId = ch.GetModuleId("eii");
            Key = key;
            Id = id;
            mConnection = ch;
            mBrokers = brokers;
            Instance = instance;

        }

        /// <summary>
        /// Every call on this stub is always logged.
        /// </summary>
        public bool LogCall(int methodId)
        {
            return true;
        }

		/// <summary> <see cref="Ixvera.Proglibs.Ipc2.IStub.Receive(Ixvera.Proglibs.Ipc2.ByteStream, Ixvera.Proglibs.Ipc2.ConnectionHandler)"/> </summary>
        public Ixvera.Proglibs.Ipc2.ByteStream Receive(Ixvera.Proglibs.Ipc2.ByteStream data, Ixvera.Proglibs.Ipc2.ConnectionHandler ch)
        {
            Ixvera.Proglibs.Ipc2.ByteStream returnValue = null;
			// The module id is read only to move the reader forward; the switch decides on the
			// function id alone.
			Ixvera.Proglibs.Ipc2.ByteMarshaller.Decode(data.Reader, ch);

            int methodNumber = Ixvera.Proglibs.Ipc2.IntMarshaller.Decode(data.Reader, ch);
            switch((Ixvera.IFace.Eii.FunctionID)methodNumber)
            {
                case Ixvera.IFace.Eii.FunctionID.STOPCOMMUNICATIONSESSIONDONE__REMOVE_REF:
                {
                    int referenceCount = Ixvera.Proglibs.Ipc2.IntMarshaller.Decode(data.Reader, ch);
                    // Goes through the connection handler, which owns the stub table and can drop
                    // the stub once its count reaches zero.
                    DecreaseReferenceCountLocked(referenceCount);
                    returnValue = ch.Allocate(0);
                    ch.Free(data);
                    break;
                }

				case Ixvera.IFace.Eii.FunctionID.STOPCOMMUNICATIONSESSIONDONE_SIGNAL_DONE:
				{
				  // The request buffer is freed before the user callback runs, because SignalDone
				  // takes no arguments and nothing more is read from it.
				  ch.Free(data);
				  Instance.SignalDone();
				  returnValue = ch.Allocate(0);
				  break;
				}

			    default:
					// Any other function id is a protocol mismatch and is reported as fatal;
					// returnValue stays null.
					Ixvera.Proglibs.Dus.Dus.Fatal("Unsupported method: " + methodNumber);
                    break;
			}

            return returnValue;
        }
			
        /// <summary> 
        /// Increment reference counter.
        /// Called when a reference count for the stub is increased from C++.
        /// </summary>
		public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        /// <summary> 
        /// Decrement reference counter.
        /// Called when a reference count for the stub is decreased from C++.
        /// </summary>
		/// <param name="amount">The amount to decrement the reference count with.</param>
		/// <returns>The number of remaining references.</returns>
		public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount = mReferenceCount - amount;
            // Reaching zero is allowed; a negative count means the proxy side released more
            // references than it took.
            Ixvera.Proglibs.Dus.Dus.Assert((mReferenceCount >= 0), "Negative reference count");
            return mReferenceCount;
       }

        private void DecreaseReferenceCountLocked(int amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IStopCommunicationSessionDone));
        }
		#endregion
     }
	#endregion
}
