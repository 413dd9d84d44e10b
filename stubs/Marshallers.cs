// Stand-in for the maker's IPC library Ixvera.Proglibs.Ipc2, written from what src/ calls.
using System.IO;
using System.Text;

namespace Ixvera.Proglibs.Ipc2
{
	#region Marshalling

	/// <summary> Little-endian 4-byte int. </summary>
	public static class IntMarshaller
	{
		public static int SizeOf(int value)
		{
			return 4;
		}

		public static void Encode(BinaryWriter toSend, int value, ConnectionHandler ch)
		{
			toSend.Write(value);
		}

		public static int Decode(BinaryReader data, ConnectionHandler ch)
		{
			return data.ReadInt32();
		}
	}

	/// <summary> One byte. </summary>
	public static class ByteMarshaller
	{
		public static int SizeOf(byte value)
		{
			return 1;
		}

		public static void Encode(BinaryWriter toSend, byte value, ConnectionHandler ch)
		{
			toSend.Write(value);
		}

		public static byte Decode(BinaryReader data, ConnectionHandler ch)
		{
			return data.ReadByte();
		}
	}

	/// <summary> One byte, 0 or 1. </summary>
	public static class BoolMarshaller
	{
		public static int SizeOf(bool value)
		{
			return 1;
		}

		public static void Encode(BinaryWriter toSend, bool value, ConnectionHandler ch)
		{
			toSend.Write(value);
		}

		public static bool Decode(BinaryReader data, ConnectionHandler ch)
		{
			return data.ReadBoolean();
		}
	}

	/// <summary> A 4-byte count of UTF-8 bytes, then the bytes. </summary>
	public static class StringMarshaller
	{
		public static int SizeOf(string value)
		{
			return 4 + Encoding.UTF8.GetByteCount(value);
		}

		public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			toSend.Write(bytes.Length);
			toSend.Write(bytes);
		}

		public static string Decode(BinaryReader data, ConnectionHandler ch)
		{
			int length = data.ReadInt32();
			return Encoding.UTF8.GetString(data.ReadBytes(length));
		}
	}

	#endregion
}
