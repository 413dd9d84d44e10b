using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Eii
{
	/// <summary>
	/// Interfaces go over the wire as a 4-byte id: clients send the stub id of their proxy, servers
	/// send the id of a stub they look up or create for the instance.
	/// </summary>
	public static class EngineInformationInterfaceMarshaller
	{
		/// <summary>
		///  Calculates the size of data that is required to encode specific data
		/// </summary>
		/// <param name="value"> The data to encode</param>
		/// <returns>The size of the data</returns>
		public static int SizeOf(IEngineInformationInterface value)
		{
			return 4;
		}

		public static void Encode(BinaryWriter toSend, IEngineInformationInterface engineInformationInterface,
			ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			// On a client the value must be a proxy; a local implementation would make the cast
			// yield null and the write throw.
			if (!ch.IsServer)
			{
				var proxy = engineInformationInterface as IProxy;
				toSend.Write(proxy.StubId);
			}
			else
			{
				// Passing the same instance again reuses its existing stub, so the client ends up
				// with one id per server object.
				var stub = ch.GetOrCreateStub(engineInformationInterface, typeof(IEngineInformationInterface),
					(key, id, handler) => brokers.Eii.MakeEngineInformationInterfaceStub(key,
						id, handler, brokers, engineInformationInterface));
				toSend.Write(stub.Id);
			}
		}

		/// <summary>
		/// Decode specific data from a stream of data
		/// </summary>
		/// <param name="data"> The data to decode from</param>
		/// <param name="ch"> The connection</param>
		/// <returns>The data to be decoded as an object</returns>
		public static IEngineInformationInterface Decode(BinaryReader data, ConnectionHandler ch,
			IInterfaceBrokers brokers)
		{
			IEngineInformationInterface result_ = null;
			int id = data.ReadInt32();
			// Clients turn the id into a proxy, reusing one already held for that id.
			if (!ch.IsServer)
			{
				result_ =
					ch.GetOrCreateProxy(id, (stubId, handler) =>
						brokers.Eii.MakeEngineInformationInterfaceProxy(stubId, handler, brokers)) as
						IEngineInformationInterface;
			}
			else
			{
				// On the server the id names a stub this side created, and the caller gets the
				// real implementation back instead of a proxy.
				IStub stub = ch.GetStub(id);
				result_ = brokers.Eii.GetEngineInformationInterfaceInstance(stub);
			}

			return result_;
		}
	}
}
