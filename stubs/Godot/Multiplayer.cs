// Stand-in for the Godot engine's high-level multiplayer: MultiplayerApi with its peer events and
// RPC dispatch by node path and method name, and an ENetMultiplayerPeer that carries the messages
// between processes over loopback TCP sockets instead of ENet's UDP.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Godot;

public class MultiplayerApi : RefCounted
{
    private readonly SceneTree _tree;
    private int _remoteSenderId;

    internal MultiplayerApi(SceneTree tree)
    {
        _tree = tree;
    }

    public enum RpcMode
    {
        Disabled,
        AnyPeer,
        Authority
    }

    public event Action<long>? PeerConnected;
    public event Action<long>? PeerDisconnected;
    public event Action? ConnectedToServer;
    public event Action? ConnectionFailed;
    public event Action? ServerDisconnected;

    public MultiplayerPeer? MultiplayerPeer { get; set; }

    /// <summary>With no peer the API is offline, and offline counts as the server, as in Godot.</summary>
    public bool IsServer() => MultiplayerPeer is null || MultiplayerPeer.GetUniqueId() == 1;
    public int GetUniqueId() => MultiplayerPeer?.GetUniqueId() ?? 1;
    public int GetRemoteSenderId() => _remoteSenderId;

    internal Error SendRpc(Node node, long targetPeerId, string method, Variant[] args)
    {
        if (MultiplayerPeer is not ENetMultiplayerPeer peer || peer.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Connected)
        {
            return Error.Unavailable;
        }

        var message = RpcMessage.Encode(node.GetPath(), method, args);
        // A target of 0 goes to every peer. A negative target, which Godot reads as everyone but
        // that peer, is taken here as a peer id and fails with Unavailable.
        return targetPeerId == 0 ? peer.SendToAll(message) : peer.SendTo(targetPeerId, message);
    }

    /// <summary>Raises the peer's events and runs received RPCs on the main loop, once a frame.</summary>
    internal void Poll()
    {
        var peer = MultiplayerPeer as ENetMultiplayerPeer;
        // A handler may replace or drop the peer; what the old peer still holds is then dropped.
        while (peer is not null && MultiplayerPeer == peer && peer.TryDequeue(out var peerEvent))
        {
            switch (peerEvent.Kind)
            {
                case PeerEventKind.PeerConnected: PeerConnected?.Invoke(peerEvent.PeerId); break;
                case PeerEventKind.PeerDisconnected: PeerDisconnected?.Invoke(peerEvent.PeerId); break;
                case PeerEventKind.ConnectedToServer: ConnectedToServer?.Invoke(); break;
                case PeerEventKind.ConnectionFailed: ConnectionFailed?.Invoke(); break;
                case PeerEventKind.ServerDisconnected: ServerDisconnected?.Invoke(); break;
                case PeerEventKind.Packet: Dispatch((int)peerEvent.PeerId, peerEvent.Payload!); break;
            }
        }
    }

    private void Dispatch(int senderId, byte[] payload)
    {
        var (path, methodName, args) = RpcMessage.Decode(payload);
        var node = _tree.Root.GetNodeOrNull(path);
        RpcAttribute? attribute = null;
        var method = node?.FindRpcMethod(methodName, out attribute);
        if (node is null || method is null || attribute is null)
        {
            GD.PushError($"RPC {methodName} on {path}: no node or no [Rpc] method there.");
            return;
        }

        var mode = attribute.Mode;
        // Authority methods are only accepted from the server, the default authority.
        if (mode == RpcMode.Disabled || (mode == RpcMode.Authority && senderId != 1))
        {
            GD.PushError($"RPC {methodName} from peer {senderId} refused by its RPC mode {mode}.");
            return;
        }

        var parameters = method.GetParameters();
        if (parameters.Length != args.Length)
        {
            GD.PushError($"RPC {methodName}: expected {parameters.Length} arguments, got {args.Length}.");
            return;
        }

        var values = parameters.Select((parameter, index) => args[index].ConvertTo(parameter.ParameterType)).ToArray();
        _remoteSenderId = senderId;
        try
        {
            method.Invoke(node, values);
        }
        finally
        {
            _remoteSenderId = 0;
        }
    }
}

public abstract class MultiplayerPeer : RefCounted
{
    /// <summary>
    /// No transfer mode reaches the sockets: every message goes over one TCP stream, so all of them
    /// arrive reliably and in order.
    /// </summary>
    public enum TransferModeEnum
    {
        Unreliable,
        UnreliableOrdered,
        Reliable
    }

    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected
    }

    public abstract int GetUniqueId();
    public abstract ConnectionStatus GetConnectionStatus();
    public abstract void Close();
}

internal enum PeerEventKind
{
    PeerConnected,
    PeerDisconnected,
    ConnectedToServer,
    ConnectionFailed,
    ServerDisconnected,
    Packet
}

internal readonly record struct PeerEvent(PeerEventKind Kind, long PeerId, byte[]? Payload = null);

public sealed class ENetMultiplayerPeer : MultiplayerPeer
{
    private const byte WelcomeFrame = 0;
    private const byte PacketFrame = 1;

    private readonly ConcurrentQueue<PeerEvent> _events = new();
    private readonly ConcurrentDictionary<long, Connection> _clients = new();
    private readonly object _stateLock = new();
    private TcpListener? _listener;
    private Connection? _server;
    private volatile int _uniqueId;
    private volatile ConnectionStatus _status = ConnectionStatus.Disconnected;
    private int _maxClients;

    public override int GetUniqueId() => _uniqueId;
    public override ConnectionStatus GetConnectionStatus() => _status;

    /// <summary>
    /// maxChannels and the bandwidth limits are ignored; Godot passes them to ENet.
    /// </summary>
    public Error CreateServer(int port, int maxClients = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0)
    {
        if (_status != ConnectionStatus.Disconnected)
        {
            return Error.AlreadyInUse;
        }

        try
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
        }
        catch (SocketException)
        {
            _listener = null;
            return Error.CantCreate;
        }

        _maxClients = maxClients;
        _uniqueId = 1;
        _status = ConnectionStatus.Connected;
        StartThread(AcceptLoop);
        return Error.Ok;
    }

    /// <summary>
    /// channelCount, the bandwidth limits and localPort are ignored; Godot passes them to ENet.
    /// </summary>
    public Error CreateClient(string address, int port, int channelCount = 0, int inBandwidth = 0, int outBandwidth = 0, int localPort = 0)
    {
        if (_status != ConnectionStatus.Disconnected)
        {
            return Error.AlreadyInUse;
        }

        if (string.IsNullOrWhiteSpace(address) || port is < 1 or > 65535)
        {
            return Error.InvalidParameter;
        }

        _status = ConnectionStatus.Connecting;
        StartThread(() => ConnectLoop(address, port));
        return Error.Ok;
    }

    public override void Close()
    {
        lock (_stateLock)
        {
            _status = ConnectionStatus.Disconnected;
            _server?.Dispose();
            _server = null;
        }

        _listener?.Stop();
        _listener = null;
        foreach (var client in _clients.Values)
        {
            client.Dispose();
        }

        _clients.Clear();
        _events.Clear();
    }

    internal bool TryDequeue(out PeerEvent peerEvent) => _events.TryDequeue(out peerEvent);

    internal Error SendToAll(byte[] message)
    {
        // A client sends only to the server, and Dispatch runs the call there without relaying it.
        // Other clients do not receive it, as they would through Godot's server relay.
        if (_server is not null)
        {
            return _server.Send(PacketFrame, message);
        }

        foreach (var client in _clients.Values)
        {
            client.Send(PacketFrame, message);
        }

        return Error.Ok;
    }

    internal Error SendTo(long peerId, byte[] message)
    {
        if (_server is not null)
        {
            return peerId == 1 ? _server.Send(PacketFrame, message) : Error.Unavailable;
        }

        return _clients.TryGetValue(peerId, out var client) ? client.Send(PacketFrame, message) : Error.Unavailable;
    }

    private static void StartThread(Action loop) => new Thread(() => loop()) { IsBackground = true }.Start();

    private void AcceptLoop()
    {
        var listener = _listener;
        while (listener is not null && _status == ConnectionStatus.Connected)
        {
            TcpClient socket;
            try
            {
                socket = listener.AcceptTcpClient();
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            // A full server refuses the extra client by closing before its welcome.
            if (_clients.Count >= _maxClients)
            {
                socket.Dispose();
                continue;
            }

            long peerId;
            do
            {
                peerId = Random.Shared.Next(2, int.MaxValue);
            }
            while (_clients.ContainsKey(peerId));

            // The welcome goes out before the client joins the broadcasts, so it is the first frame.
            var connection = new Connection(socket);
            connection.Send(WelcomeFrame, BitConverter.GetBytes(peerId));
            _clients[peerId] = connection;
            _events.Enqueue(new PeerEvent(PeerEventKind.PeerConnected, peerId));
            StartThread(() =>
            {
                while (connection.TryReceive(out _, out var payload))
                {
                    _events.Enqueue(new PeerEvent(PeerEventKind.Packet, peerId, payload));
                }

                if (_clients.TryRemove(peerId, out _))
                {
                    connection.Dispose();
                    _events.Enqueue(new PeerEvent(PeerEventKind.PeerDisconnected, peerId));
                }
            });
        }
    }

    private void ConnectLoop(string address, int port)
    {
        Connection connection;
        try
        {
            var socket = new TcpClient();
            socket.Connect(address, port);
            connection = new Connection(socket);
        }
        catch (SocketException)
        {
            _events.Enqueue(new PeerEvent(PeerEventKind.ConnectionFailed, 0));
            return;
        }

        if (!connection.TryReceive(out var kind, out var welcome) || kind != WelcomeFrame)
        {
            connection.Dispose();
            _events.Enqueue(new PeerEvent(PeerEventKind.ConnectionFailed, 0));
            return;
        }

        lock (_stateLock)
        {
            // Closed while connecting: the late connection is dropped, not adopted.
            if (_status != ConnectionStatus.Connecting)
            {
                connection.Dispose();
                return;
            }

            _server = connection;
            _uniqueId = (int)BitConverter.ToInt64(welcome);
            _status = ConnectionStatus.Connected;
            // A client is told only ConnectedToServer. It gets no PeerConnected for the server (id
            // 1) or for other clients, and the server tells no client of the others, while Godot
            // raises PeerConnected for each of them.
            _events.Enqueue(new PeerEvent(PeerEventKind.ConnectedToServer, 1));
        }
        while (connection.TryReceive(out _, out var payload))
        {
            _events.Enqueue(new PeerEvent(PeerEventKind.Packet, 1, payload));
        }

        if (_status == ConnectionStatus.Connected)
        {
            _status = ConnectionStatus.Disconnected;
            _events.Enqueue(new PeerEvent(PeerEventKind.ServerDisconnected, 1));
        }
    }

    /// <summary>One socket, framed as a length, a frame kind and the payload.</summary>
    private sealed class Connection : IDisposable
    {
        private readonly TcpClient _socket;
        private readonly NetworkStream _stream;
        private readonly object _sendLock = new();

        public Connection(TcpClient socket)
        {
            _socket = socket;
            _socket.NoDelay = true;
            _stream = socket.GetStream();
        }

        public Error Send(byte kind, byte[] payload)
        {
            var frame = new byte[5 + payload.Length];
            BitConverter.TryWriteBytes(frame, payload.Length + 1);
            frame[4] = kind;
            payload.CopyTo(frame, 5);
            try
            {
                lock (_sendLock)
                {
                    _stream.Write(frame);
                }

                return Error.Ok;
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                return Error.Unavailable;
            }
        }

        public bool TryReceive(out byte kind, out byte[] payload)
        {
            kind = 0;
            payload = [];
            try
            {
                var header = new byte[4];
                _stream.ReadExactly(header);
                var body = new byte[BitConverter.ToInt32(header)];
                _stream.ReadExactly(body);
                kind = body[0];
                payload = body[1..];
                return true;
            }
            catch (Exception exception) when (exception is IOException or EndOfStreamException or ObjectDisposedException)
            {
                return false;
            }
        }

        public void Dispose() => _socket.Dispose();
    }
}

/// <summary>The wire form of one RPC: node path, method name and the Variant arguments the game sends.</summary>
internal static class RpcMessage
{
    public static byte[] Encode(string path, string method, Variant[] args)
    {
        using var buffer = new MemoryStream();
        using var writer = new BinaryWriter(buffer);
        writer.Write(path);
        writer.Write(method);
        writer.Write((byte)args.Length);
        foreach (var arg in args)
        {
            switch (arg.Obj)
            {
                case bool value: writer.Write((byte)1); writer.Write(value); break;
                case int value: writer.Write((byte)2); writer.Write(value); break;
                case long value: writer.Write((byte)3); writer.Write(value); break;
                case float value: writer.Write((byte)4); writer.Write(value); break;
                case double value: writer.Write((byte)5); writer.Write(value); break;
                case string value: writer.Write((byte)6); writer.Write(value); break;
                case Vector2 value: writer.Write((byte)7); WriteVector(writer, value); break;
                case Vector2[] value:
                    writer.Write((byte)8);
                    writer.Write(value.Length);
                    foreach (var point in value)
                    {
                        WriteVector(writer, point);
                    }

                    break;
                case int[] value:
                    writer.Write((byte)9);
                    writer.Write(value.Length);
                    foreach (var item in value)
                    {
                        writer.Write(item);
                    }

                    break;
                // Any other type, such as Color or a Dictionary, goes out as null; Godot
                // serializes every Variant type.
                default: writer.Write((byte)0); break;
            }
        }

        writer.Flush();
        return buffer.ToArray();
    }

    public static (string Path, string Method, Variant[] Args) Decode(byte[] payload)
    {
        using var reader = new BinaryReader(new MemoryStream(payload));
        var path = reader.ReadString();
        var method = reader.ReadString();
        var args = new Variant[reader.ReadByte()];
        for (var index = 0; index < args.Length; index++)
        {
            args[index] = reader.ReadByte() switch
            {
                1 => reader.ReadBoolean(),
                2 => reader.ReadInt32(),
                3 => reader.ReadInt64(),
                4 => reader.ReadSingle(),
                5 => reader.ReadDouble(),
                6 => reader.ReadString(),
                7 => ReadVector(reader),
                8 => Enumerable.Range(0, reader.ReadInt32()).Select(_ => ReadVector(reader)).ToArray(),
                9 => Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadInt32()).ToArray(),
                _ => Variant.From(null)
            };
        }

        return (path, method, args);
    }

    private static void WriteVector(BinaryWriter writer, Vector2 value)
    {
        writer.Write(value.X);
        writer.Write(value.Y);
    }

    private static Vector2 ReadVector(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle());
}
