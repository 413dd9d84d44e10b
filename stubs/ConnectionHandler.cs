// Stand-in for the maker's IPC library Ixvera.Proglibs.Ipc2, written from what src/ calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2
{
	/// <summary>
	/// One TCP connection, at either end. A frame is a call id (4), a kind byte (0 call, 1 reply),
	/// a length (4) and the bytes. A thread reads the frames; each incoming call runs on a thread
	/// of its own, so that calls can nest both ways while a caller waits for its reply.
	/// </summary>
	public class ConnectionHandler
	{
		internal ConnectionHandler(TcpClient client, bool isServer, List<string> dependencies,
			object instance, Func<object, int, ConnectionHandler, IStub> rootFactory)
		{
			mClient = client;
			mClient.NoDelay = true;
			mStream = client.GetStream();
			IsServer = isServer;
			mDependencies = dependencies;
			if (rootFactory != null)
			{
				mRootStub = rootFactory(instance, 0, this);
			}
			new Thread(ReadFrames) { IsBackground = true }.Start();
		}

		public bool IsServer { get; }
		public bool IsConnected { get; private set; } = true;

		public byte GetModuleId(string name)
		{
			return (byte)mDependencies.IndexOf(name);
		}

		public ByteStream Allocate(int size)
		{
			return new ByteStream(new byte[size]);
		}

		public void Free(ByteStream data)
		{
			data?.Dispose();
		}

		/// <summary>
		/// Sends the bytes and waits for the peer's reply; null when the connection is or gets lost.
		/// Every call is answered, so the reply is always awaited.
		/// </summary>
		public ByteStream Send(ByteStream data, bool waitForResend)
		{
			byte[] body = data.ToArray();
			Free(data);
			int callId = Interlocked.Increment(ref mNextCallId);
			var reply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
			lock (mPending)
			{
				if (!IsConnected)
				{
					return null;
				}
				mPending[callId] = reply;
			}
			try
			{
				WriteFrame(callId, 0, body);
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException)
			{
				Close();
			}
			byte[] result = reply.Task.Result;
			return result == null ? null : new ByteStream(result);
		}

		#region Stubs

		public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> factory)
		{
			lock (mStubs)
			{
				foreach (KeyValuePair<int, Tuple<IStub, Type>> entry in mStubs)
				{
					if (ReferenceEquals(entry.Value.Item1.Key, key) && entry.Value.Item2 == type)
					{
						entry.Value.Item1.IncreaseReferenceCount();
						return entry.Value.Item1;
					}
				}
				IStub stub = factory(key, ++mNextStubId, this);
				mStubs[stub.Id] = Tuple.Create(stub, type);
				return stub;
			}
		}

		/// <summary> Id 0 is the service's root stub; null where no stub has that id. </summary>
		public IStub GetStub(int id)
		{
			if (id == 0)
			{
				return mRootStub;
			}
			lock (mStubs)
			{
				return mStubs.TryGetValue(id, out Tuple<IStub, Type> entry) ? entry.Item1 : null;
			}
		}

		public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
		{
			lock (mStubs)
			{
				if (stub.DecreaseReferenceCount(amount) == 0)
				{
					mStubs.Remove(stub.Id);
				}
			}
		}

		#endregion

		#region Proxies

		/// <summary>
		/// Proxies are held weakly, so that one nobody holds is finalized and releases its references.
		/// </summary>
		public IProxy GetOrCreateProxy(int stubId, Func<int, ConnectionHandler, IProxy> factory)
		{
			lock (mProxies)
			{
				if (mProxies.TryGetValue(stubId, out WeakReference<IProxy> weak) && weak.TryGetTarget(out IProxy proxy))
				{
					proxy.IncreaseReferenceCount();
					return proxy;
				}
				proxy = factory(stubId, this);
				mProxies[stubId] = new WeakReference<IProxy>(proxy);
				return proxy;
			}
		}

		public void RemoveProxy(int stubId)
		{
			lock (mProxies)
			{
				mProxies.Remove(stubId);
			}
		}

		#endregion

		/// <summary>
		/// Closes the connection; the calls that wait for a reply get null.
		/// </summary>
		internal void Close()
		{
			List<TaskCompletionSource<byte[]>> waiting;
			lock (mPending)
			{
				IsConnected = false;
				waiting = new List<TaskCompletionSource<byte[]>>(mPending.Values);
				mPending.Clear();
			}
			mClient.Close();
			foreach (TaskCompletionSource<byte[]> reply in waiting)
			{
				reply.TrySetResult(null);
			}
		}

		#region private members

		private void WriteFrame(int callId, byte kind, byte[] body)
		{
			byte[] frame = new byte[9 + body.Length];
			BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), callId);
			frame[4] = kind;
			BitConverter.TryWriteBytes(new Span<byte>(frame, 5, 4), body.Length);
			body.CopyTo(frame, 9);
			lock (mStream)
			{
				mStream.Write(frame, 0, frame.Length);
			}
		}

		private void ReadFrames()
		{
			try
			{
				var reader = new BinaryReader(mStream);
				while (true)
				{
					int callId = reader.ReadInt32();
					byte kind = reader.ReadByte();
					byte[] body = new byte[reader.ReadInt32()];
					mStream.ReadExactly(body);
					if (kind == 1)
					{
						TaskCompletionSource<byte[]> reply;
						lock (mPending)
						{
							mPending.Remove(callId, out reply);
						}
						reply?.TrySetResult(body);
					}
					else
					{
						new Thread(() => Dispatch(callId, body)) { IsBackground = true }.Start();
					}
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException)
			{
			}
			finally
			{
				Close();
			}
		}

		/// <summary>
		/// Runs one incoming call on the stub that its first 4 bytes name and sends back what the
		/// stub returns. An exception is written to standard error and closes the connection.
		/// </summary>
		private void Dispatch(int callId, byte[] body)
		{
			try
			{
				var data = new ByteStream(body);
				int stubId = data.Reader.ReadInt32();
				IStub stub = GetStub(stubId);
				int methodId = BitConverter.ToInt32(body, 5);
				if (stub.LogCall(methodId))
				{
					Trace.WriteLine("Ipc2: call " + methodId + " on stub " + stubId);
				}
				ByteStream result = stub.Receive(data, this);
				WriteFrame(callId, 1, result.ToArray());
				Free(result);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Ipc2: call on the connection failed: " + e);
				Close();
			}
		}

		private readonly TcpClient mClient;
		private readonly NetworkStream mStream;
		private readonly List<string> mDependencies;
		private readonly IStub mRootStub;
		private readonly Dictionary<int, Tuple<IStub, Type>> mStubs = new Dictionary<int, Tuple<IStub, Type>>();
		private readonly Dictionary<int, WeakReference<IProxy>> mProxies = new Dictionary<int, WeakReference<IProxy>>();
		private readonly Dictionary<int, TaskCompletionSource<byte[]>> mPending = new Dictionary<int, TaskCompletionSource<byte[]>>();
		private int mNextStubId;
		private int mNextCallId;

		#endregion private members
	}
}
