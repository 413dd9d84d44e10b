/*
 * Writes an EngineState as its underlying Int32 and casts it back on read, so it always takes 4
 * bytes.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Eii
{
    #region Marshalling

    /// <summary> Marshaller for EngineState </summary>
    public static class EngineStateMarshaller
    {
        #region Local Functions

        public static int SizeOf(EngineState value)
        {
            return 4;
        }


        public static void Encode(System.IO.BinaryWriter toSend, EngineState value, Ixvera.Proglibs.Ipc2.ConnectionHandler ch)
        {
            toSend.Write((int)value);
        }

        public static EngineState Decode(System.IO.BinaryReader data, Ixvera.Proglibs.Ipc2.ConnectionHandler ch)
        {
            // The cast does no range check, so an integer outside 0 to 14 becomes an unnamed
            // EngineState value rather than an error.
            return (EngineState)(data.ReadInt32());
        }

        #endregion
    }
    #endregion
}
