/*
 * Server-side receiver for the entry-point interface. Receive reads the function id from an
 * incoming request and calls into the wrapped implementation. It returns a reply buffer sized from
 * the marshallers' SizeOf values. The stub keeps its own reference count, starting at 1, which
 * proxies lower through remove-reference requests that are routed via the connection handler.
 */
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Eii
{
	internal class EngineInformationInterfaceStub : IStub
	{
		internal EngineInformationInterfaceStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers,
			IEngineInformationInterface instance)
		{
			mModuleId = ch.GetModuleId("eii");
			this.Key = key;
			this.Id = id;
			mConnection = ch;
			mBrokers = brokers;
			Instance = instance;
		}

		internal IEngineInformationInterface Instance { get; }

		private readonly byte mModuleId;
		private readonly ConnectionHandler mConnection;
		private readonly IInterfaceBrokers mBrokers;
		private const string SERVER_VERSION = "1.0.0";
		private int mReferenceCount = 1;
		public int Id { get; }
		public object Key { get; }

		public bool LogCall(int methodId)
		{
			return true;
		}

		public ByteStream Receive(ByteStream data, ConnectionHandler ch)
		{
			ByteStream ret = null;
			// The stub id has already been read before Receive, so this read skips the module byte
			// to reach the function id.
			ByteMarshaller.Decode(data.Reader, ch);
			int functionId = IntMarshaller.Decode(data.Reader, ch);
			switch((FunctionID) functionId)
			{
			case FunctionID.ENGINEINFORMATIONINTERFACE__CONNECT:
			{
				int responseLength = 0;
				responseLength += EngineInformationInterfaceMarshaller.SizeOf(Instance);
				// The reply holds this stub's id (4 bytes) and this version string, which the
				// client's connect compares with its own.
				responseLength += StringMarshaller.SizeOf(SERVER_VERSION);
				ret = ch.Allocate(responseLength);
				ch.Free(data);
				EngineInformationInterfaceMarshaller.Encode(ret.Writer, Instance, ch, mBrokers);
				StringMarshaller.Encode(ret.Writer, SERVER_VERSION, ch);
				break;
			}

			case FunctionID.ENGINEINFORMATIONINTERFACE__REMOVE_REF:
			{
				int amount = IntMarshaller.Decode(data.Reader, ch);
				// A proxy sends its whole count at once: a stub at 3 receiving 3 drops to 0, while
				// receiving 4 would trip the negative-count assert.
				DecreaseReferenceCountLocked(amount);
				ret = ch.Allocate(0);
				ch.Free(data);
				break;
			}

			case FunctionID.ENGINEINFORMATIONINTERFACE_GET_ENGINE_INFORMATION_SERVER:
			{
				string client = StringMarshaller.Decode(data.Reader, ch);
				// The request buffer is freed before the implementation runs, so it is not held
				// during that call.
				ch.Free(data);
				IEngineInformationServer result_ = Instance.GetEngineInformationServer(client);
				int responseLength = 0;
				responseLength += EngineInformationServerMarshaller.SizeOf(result_);
				ret = ch.Allocate(responseLength);
				EngineInformationServerMarshaller.Encode(ret.Writer, result_, ch, mBrokers);
				break;
			}

			default:
			{
				Dus.Fatal("Unsupported method: " + functionId);
				break;
			}
			}

			return ret;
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

		private void DecreaseReferenceCountLocked(int amount)
		{
			mConnection.DecreaseStubReferenceCount(this, amount, typeof(IEngineInformationInterface));
		}
	}
}
