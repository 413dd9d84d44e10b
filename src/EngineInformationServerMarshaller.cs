using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Eii
{
	/// <summary>
	/// Same id-based encoding as the interface marshaller, for IEngineInformationServer.
	/// </summary>
	public static class EngineInformationServerMarshaller
	{
		/// <summary>
		///  Calculates the size of data that is required to encode specific data
		/// </summary>
		/// <param name="value"> The data to encode</param>
		/// <returns>The size of the data</returns>
		public static int SizeOf(IEngineInformationServer value)
		{
			return 4;
		}

		public static void Encode(BinaryWriter toSend, IEngineInformationServer engineInformationServer,
			ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			// On a client only proxies can be sent; a local implementation would make the cast
			// yield null and the write throw.
			if (!ch.IsServer)
			{
				var proxy = engineInformationServer as IProxy;
				toSend.Write(proxy.StubId);
			}
			else
			{
				// Returning the same server instance twice reuses one stub, whose reference count
				// then goes up instead of a new id being created.
				var stub = ch.GetOrCreateStub(engineInformationServer, typeof(IEngineInformationServer),
					(key, id, handler) => brokers.Eii.MakeEngineInformationServerStub(key,
						id, handler, brokers, engineInformationServer));
				toSend.Write(stub.Id);
			}
		}

		/// <summary>
		/// Decode specific data from a stream of data
		/// </summary>
		/// <param name="data"> The data to decode from</param>
		/// <param name="ch"> The connection</param>
		/// <returns>The data to be decoded as an object</returns>
		public static IEngineInformationServer Decode(BinaryReader data, ConnectionHandler ch,
			IInterfaceBrokers brokers)
		{
			IEngineInformationServer result_ = null;
			int id = data.ReadInt32();
			if (!ch.IsServer)
			{
				result_ =
					ch.GetOrCreateProxy(id, (stubId, handler) =>
						brokers.Eii.MakeEngineInformationServerProxy(stubId, handler, brokers)) as
						IEngineInformationServer;
			}
			else
			{
				// The id must belong to a stub created on this connection.
				IStub stub = ch.GetStub(id);
				result_ = brokers.Eii.GetEngineInformationServerInstance(stub);
			}

			return result_;
		}
	}
}
