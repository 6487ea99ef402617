/*
 * Opens a TCP connection, then a background thread reads framed envelopes into a concurrent queue,
 * which the Godot main thread drains each frame so Message and Disconnected handlers run there. A
 * session counter tags each read thread; Connect and Disconnect bump it, so a leftover thread
 * stops looping and its closing exception isn't reported against a newer connection. Send writes
 * whole frames under a lock so concurrent callers don't interleave bytes.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using Godot;
using Google.Protobuf;
using MirNext.Protocol;

namespace MirNext;

/// <summary>
/// Thin C# TCP client skeleton for the MIRNext Protobuf protocol.
/// Use as an autoload or child node; UI code can subscribe to Message/Disconnected.
/// </summary>
public partial class NetGame : Node
{
	private TcpClient client;
	private NetworkStream stream;
	private readonly ConcurrentQueue<Envelope> inbox = new();
	private readonly object writeLock = new();
	private int session;
	private volatile bool running;
	private string disconnectReason;

	public event System.Action<Envelope> Message;
	public event System.Action<string> Disconnected;
	public bool Connected => running;

	/// <summary>Close the active socket without waiting for the background loop to notice.</summary>
	public void Disconnect()
	{
		// Bumping the session first means the exception the read loop gets from the closed socket
		// no longer matches its id, so no Disconnected event is queued.
		session++;
		CloseSocket();
	}

	public void Connect(string host, int port)
	{
		CloseSocket();
		// The read thread captures this id; if a later Connect or Disconnect bumps the session,
		// this thread quits quietly.
		int mine = ++session;
		var tcp = new TcpClient { NoDelay = true };
		tcp.Connect(host, port);
		client = tcp;
		stream = tcp.GetStream();
		running = true;
		var thread = new Thread(() => ReadLoop(mine)) { IsBackground = true, Name = "mir-next-net" };
		thread.Start();
	}

	public void Send(IMessage message, MsgType type)
	{
		if (!running || stream == null) return;
		byte[] frame = FrameCodec.EncodeFrame(message, type);
		lock (writeLock) stream.Write(frame, 0, frame.Length);
	}

	public override void _Process(double delta)
	{
		while (inbox.TryDequeue(out Envelope env)) Message?.Invoke(env);
		// The read thread only sets this field; taking it here raises Disconnected once, on the
		// main thread.
		if (disconnectReason != null)
		{
			string reason = disconnectReason;
			disconnectReason = null;
			Disconnected?.Invoke(reason);
		}
	}

	public override void _ExitTree() => CloseSocket();

	private void ReadLoop(int mine)
	{
		try
		{
			while (running && mine == session && stream != null)
				inbox.Enqueue(FrameCodec.ReadEnvelope(stream));
		}
		catch (System.Exception e)
		{
			if (mine == session)
			{
				running = false;
				disconnectReason = e.Message;
			}
		}
	}

	private void CloseSocket()
	{
		running = false;
		try { stream?.Close(); } catch { }
		try { client?.Close(); } catch { }
		stream = null;
		client = null;
	}
}
