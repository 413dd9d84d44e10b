/*
 * Converts an IClientDoneNotification to and from a single Int32 stub id. On the server, the local
 * object is registered with the connection handler as a stub, built once through the broker, and
 * that stub's id is written. On the client, the value is a proxy and its StubId is written back.
 * Decode mirrors these roles: the client turns an id into a new or existing proxy, and the server
 * maps the id to its stub and fetches the object behind it.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Eii
{
    #region Marshalling

    /// <summary> Marshaller for ClientDoneNotification </summary>
    public static class ClientDoneNotificationMarshaller
    {
        public static int SizeOf(IClientDoneNotification value)
        {
            // Only the stub id goes on the wire, so the size is 4 for any value.
            return 4;
        }
        
        public static void Encode(System.IO.BinaryWriter toSend, IClientDoneNotification clientDoneNotification, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
          if (ch.IsServer)
          {
            IStub stub = ch.GetOrCreateStub(clientDoneNotification, typeof(IClientDoneNotification), (key, id, handler) => brokers.Eii.MakeClientDoneNotificationStub(key, id, handler, brokers, clientDoneNotification));
            toSend.Write(stub.Id);
          }
          else
          {
            // The client side expects a proxy obtained earlier through Decode; its StubId names
            // the server's stub.
            IProxy proxy = clientDoneNotification as IProxy;
            toSend.Write(proxy.StubId);
          }
        }

       public static IClientDoneNotification Decode(System.IO.BinaryReader data, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
       {
		  IClientDoneNotification clientDoneNotification = null;
          int stubId = data.ReadInt32();
          if (!ch.IsServer)
          {
            clientDoneNotification = ch.GetOrCreateProxy(stubId, (id, handler) => brokers.Eii.MakeClientDoneNotificationProxy(id, handler, brokers)) as IClientDoneNotification;
          }
          else
          {
            IStub clientDoneNotificationStub = ch.GetStub(stubId);
            clientDoneNotification = brokers.Eii.GetClientDoneNotificationInstance(clientDoneNotificationStub);
          }
          return clientDoneNotification;
       }
    }
    #endregion
}
