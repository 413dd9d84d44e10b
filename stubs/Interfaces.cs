// Stand-in for the maker's IPC library Ixvera.Proglibs.Ipc2, written from what src/ calls.
namespace Ixvera.Proglibs.Ipc2
{
	#region Interfaces

	/// <summary>
	/// The receiving end of an object handed to the peer: the connection gives it each call that
	/// names its id, after the id itself has been read.
	/// </summary>
	public interface IStub
	{
		int Id { get; }
		object Key { get; }
		bool LogCall(int methodId);
		ByteStream Receive(ByteStream data, ConnectionHandler ch);
		void IncreaseReferenceCount();
		int DecreaseReferenceCount(int amount);
	}

	/// <summary>
	/// The sending end: it stands for the peer's stub StubId and holds the references it was given.
	/// </summary>
	public interface IProxy
	{
		int StubId { get; }
		void ReleaseReferences();
		void IncreaseReferenceCount();
	}

	#endregion
}
