// Stand-in for LabFusion, the game's multiplayer mod: a lobby of players on this machine's
// loopback, each listening on its own UDP port. A module message is serialized to bytes and sent,
// tagged with its handler type, to every other player; each frame the melon hands every datagram
// that arrived to that handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using MelonLoader;

[assembly: MelonInfo(typeof(LabFusion.FusionMod), "LabFusion", "1.0.0", "stand-in")]

namespace LabFusion
{
    public class FusionMod : MelonMod
    {
        public override void OnUpdate() => NetworkInfo.Receive();
    }
}

namespace LabFusion.Player
{
    public static class PlayerIDManager
    {
        public static byte LocalSmallID { get; internal set; }
    }
}

namespace LabFusion.Network.Serialization
{
    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref int value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
    }

    public interface INetSerializable
    {
        void Serialize(INetSerializer serializer);
    }

    // Writes values as bytes, or reads them back in the same order: byte, int and float as they
    // are (little-endian), a string as its UTF-8 byte count and bytes.
    public sealed class NetSerializer : INetSerializer
    {
        readonly MemoryStream _stream;
        readonly BinaryWriter _writer;
        readonly BinaryReader _reader;

        public NetSerializer() { _writer = new BinaryWriter(_stream = new MemoryStream()); }
        public NetSerializer(byte[] data) { _reader = new BinaryReader(new MemoryStream(data)); }

        public void SerializeValue(ref byte value) { if (_reader != null) value = _reader.ReadByte(); else _writer.Write(value); }
        public void SerializeValue(ref int value) { if (_reader != null) value = _reader.ReadInt32(); else _writer.Write(value); }
        public void SerializeValue(ref float value) { if (_reader != null) value = _reader.ReadSingle(); else _writer.Write(value); }

        public void SerializeValue(ref string value)
        {
            if (_reader != null)
            {
                value = Encoding.UTF8.GetString(_reader.ReadBytes(_reader.ReadInt32()));
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(value);
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }

        public byte[] ToArray() => _stream.ToArray();
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        static UdpClient _socket;
        static int[] _peers = Array.Empty<int>();

        public static bool HasServer => _socket != null;

        // Joins the lobby as player `id`, listening on `port`, with the other players on `peers`.
        public static void Join(byte id, int port, params int[] peers)
        {
            _socket?.Dispose();
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            _peers = peers;
            PlayerIDManager.LocalSmallID = id;
        }

        internal static void Send(byte[] datagram)
        {
            foreach (var port in _peers) _socket.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        // Runs on the main thread, once a frame.
        internal static void Receive()
        {
            while (_socket != null && _socket.Available > 0)
            {
                IPEndPoint from = null;
                ModuleMessageManager.Handle(new ReceivedMessage(_socket.Receive(ref from)));
            }
        }
    }

    public sealed class MessageRoute { }

    // Loopback datagrams arrive in order and whole, so both routes just send.
    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute();
        public static readonly MessageRoute UnreliableToOtherClients = new MessageRoute();
    }

    public static class MessageRelay
    {
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            var writer = new NetSerializer();
            var tag = typeof(TMessage).FullName;
            writer.SerializeValue(ref tag);
            data.Serialize(writer);
            NetworkInfo.Send(writer.ToArray());
        }
    }

    public sealed class ReceivedMessage
    {
        readonly NetSerializer _reader;
        internal readonly string Tag;

        public ReceivedMessage(byte[] datagram)
        {
            _reader = new NetSerializer(datagram);
            _reader.SerializeValue(ref Tag);
        }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(_reader);
            return data;
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);

        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        static readonly Dictionary<string, ModuleMessageHandler> Handlers = new Dictionary<string, ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[typeof(T).FullName] = new T();

        internal static void Handle(ReceivedMessage received)
        {
            if (Handlers.TryGetValue(received.Tag, out var handler)) handler.Handle(received);
        }
    }
}
