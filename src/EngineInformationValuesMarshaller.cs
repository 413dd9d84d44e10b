/*
 * Serializes a list of integers as an Int32 element count followed by each element written through
 * IntMarshaller. On read, it rebuilds the list in the same order.
 */
using System.IO;
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Eii
{
    #region Marshalling

    /// <summary> Marshaller for EngineInformationValues </summary>
    public static class EngineInformationValuesMarshaller
    {
        #region Local Functions

        public static int SizeOf(List<int> value)
        {
            // 4 bytes for the count, plus IntMarshaller.SizeOf of each element.
            int size = 4;
            foreach (int val in value)
            {
                size += IntMarshaller.SizeOf(val);
            }
            return size;
        }

        public static void Encode(System.IO.BinaryWriter toSend, List<int> engineInformationValues, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // Count and elements come from the same copy, so the written count equals the number
            // of elements that follow.
            List<int> local = new List<int>(engineInformationValues);
            int size = local.Count;
            toSend.Write(size);
            foreach (int val in local)
            {
                IntMarshaller.Encode(toSend, val, ch);
            }
        }

        public static List<int> Decode(System.IO.BinaryReader data, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            int size = data.ReadInt32();
            // A negative count is rejected, and zero gives an empty list without reading further.
            if (size < 0)
            {
                throw new InvalidDataException("Invalid element count: " + size);
            }
            List<int> values = new List<int>();
            for (int i = 0; i < size; i++)
            {
                values.Add(IntMarshaller.Decode(data, ch));
            }
            return values;
        }
        #endregion
    }
    #endregion
}
