/*
 * Converts an IServerDoneNotification to and from a single Int32 stub id, with the roles reversed
 * from the client-done marshaller. Here the client registers its local object as a stub, built
 * once through the broker, and writes that stub's id, while the server writes the StubId of the
 * proxy it holds. On decode, the server turns the id into a new or existing proxy, and the client
 * maps it back to its stub's object.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Eii
{
    #region Marshalling

    /// <summary> Marshaller for ServerDoneNotification </summary>
    public static class ServerDoneNotificationMarshaller
    {
        public static int SizeOf(IServerDoneNotification value)
        {
            // Only the stub id goes on the wire, so the size is 4 for any value.
            return 4;
        }
        
        public static void Encode(System.IO.BinaryWriter toSend, IServerDoneNotification serverDoneNotification, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
          if (!ch.IsServer)
          {
            IStub stub = ch.GetOrCreateStub(serverDoneNotification, typeof(IServerDoneNotification), (key, id, handler) => brokers.Eii.MakeServerDoneNotificationStub(key, id, handler, brokers, serverDoneNotification));
            toSend.Write(stub.Id);
          }
          else
          {
            // The server side expects a proxy obtained earlier through Decode; its StubId names
            // the client's stub.
            IProxy proxy = serverDoneNotification as IProxy;
            toSend.Write(proxy.StubId);
          }
        }

       public static IServerDoneNotification Decode(System.IO.BinaryReader data, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
       {
		  IServerDoneNotification serverDoneNotification = null;
          int stubId = data.ReadInt32();
          if (ch.IsServer)
          {
            serverDoneNotification = ch.GetOrCreateProxy(stubId, (id, handler) => brokers.Eii.MakeServerDoneNotificationProxy(id, handler, brokers)) as IServerDoneNotification;
          }
          else
          {
            IStub serverDoneNotificationStub = ch.GetStub(stubId);
            serverDoneNotification = brokers.Eii.GetServerDoneNotificationInstance(serverDoneNotificationStub);
          }
          return serverDoneNotification;
       }
    }
    #endregion
}
