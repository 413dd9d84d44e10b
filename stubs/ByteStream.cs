// Stand-in for the maker's IPC library Ixvera.Proglibs.Ipc2, written from what src/ calls.
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{
	/// <summary>
	/// One message buffer: what the sender writes through Writer, the receiver reads through Reader.
	/// An allocated buffer has the size it was given and cannot grow.
	/// </summary>
	public class ByteStream
	{
		internal ByteStream(byte[] buffer)
		{
			mStream = new MemoryStream(buffer);
			Writer = new BinaryWriter(mStream);
			Reader = new BinaryReader(mStream);
		}

		public BinaryWriter Writer { get; }
		public BinaryReader Reader { get; }

		internal byte[] ToArray()
		{
			return mStream.ToArray();
		}

		internal void Dispose()
		{
			mStream.Dispose();
		}

		private readonly MemoryStream mStream;
	}
}
