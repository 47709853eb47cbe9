// Stand-in for LabFusion, the game's multiplayer mod: the lobby (server, players and their rigs,
// the local player's id, name and avatar height) and module messages, with a real byte writer
// and reader. The host fills the lobby, reads what the local player relayed and delivers the
// bytes other players send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using UnityEngine;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        void Serialize(INetSerializer serializer);
    }

    /// <summary>One call serves both ways: a writer reads each value, a reader sets it.</summary>
    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref int value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
    }
}

namespace LabFusion.Utilities
{
    /// <summary>Little-endian values; a string is its UTF-8 length (-1 for null), then its bytes.</summary>
    public sealed class NetWriter : INetSerializer
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter w;
        public NetWriter() { w = new BinaryWriter(stream); }
        public void SerializeValue(ref byte value) { w.Write(value); }
        public void SerializeValue(ref bool value) { w.Write(value); }
        public void SerializeValue(ref int value) { w.Write(value); }
        public void SerializeValue(ref float value) { w.Write(value); }

        public void SerializeValue(ref string value)
        {
            if (value == null) { w.Write(-1); return; }
            byte[] b = Encoding.UTF8.GetBytes(value);
            w.Write(b.Length);
            w.Write(b);
        }

        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
    }

    public sealed class NetReader : INetSerializer
    {
        private readonly BinaryReader r;
        public NetReader(byte[] bytes) { r = new BinaryReader(new MemoryStream(bytes)); }
        public void SerializeValue(ref byte value) { value = r.ReadByte(); }
        public void SerializeValue(ref bool value) { value = r.ReadBoolean(); }
        public void SerializeValue(ref int value) { value = r.ReadInt32(); }
        public void SerializeValue(ref float value) { value = r.ReadSingle(); }

        public void SerializeValue(ref string value)
        {
            int n = r.ReadInt32();
            if (n < 0) { value = null; return; }
            byte[] b = r.ReadBytes(n);
            if (b.Length != n) throw new EndOfStreamException("string runs past the message");
            value = Encoding.UTF8.GetString(b);
        }
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer;
    }

    /// <summary>Where relayed bytes go; the stand-in keeps the last ones for the host to read.</summary>
    public sealed class MessageRoute
    {
        public byte[] LastSent { get; private set; }
        internal void Send(byte[] bytes) { LastSent = bytes; }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute();
    }

    public static class MessageRelay
    {
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            var w = new NetWriter();
            data.Serialize(w);
            route.Send(w.ToArray());
        }
    }

    public sealed class ReceivedMessage
    {
        private readonly byte[] bytes;
        public byte? Sender { get; }
        public ReceivedMessage(byte? sender, byte[] bytes) { Sender = sender; this.bytes = bytes; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetReader(bytes));
            return data;
        }
    }
}

namespace LabFusion.SDK.Modules
{
    using LabFusion.Network;

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);
        internal void Handle(ReceivedMessage received) { OnHandleMessage(received); }
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<Type, ModuleMessageHandler> handlers = new Dictionary<Type, ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() { handlers[typeof(T)] = new T(); }

        /// <summary>Hands bytes from another player to the handler registered for T.</summary>
        public static void Deliver<T>(byte sender, byte[] bytes) where T : ModuleMessageHandler
        {
            if (handlers.TryGetValue(typeof(T), out var h)) h.Handle(new ReceivedMessage(sender, bytes));
        }
    }
}

namespace LabFusion.Entities
{
    public sealed class RigRefs
    {
        public RigManager RigManager;
        public Transform Headset, Head;
        public Hand LeftHand, RightHand;
    }

    public sealed class NetworkPlayer
    {
        public RigRefs RigRefs;
        public bool HasRig => RigRefs != null && RigRefs.RigManager != null;
    }

    public static class NetworkPlayerManager
    {
        /// <summary>The other players present, by small id.</summary>
        public static readonly Dictionary<byte, NetworkPlayer> Players = new Dictionary<byte, NetworkPlayer>();
        public static bool TryGetPlayer(byte id, out NetworkPlayer player) { return Players.TryGetValue(id, out player); }
    }
}

namespace LabFusion.Player
{
    public static class PlayerIDManager
    {
        public static byte LocalSmallID;
        public static int PlayerCount => 1 + NetworkPlayerManager.Players.Count;
    }

    public static class LocalPlayer
    {
        public static string Username;
    }

    public static class LocalAvatar
    {
        public static float? HeightOverride;
        /// <summary>The local avatar's own height, whatever override is set.</summary>
        public static float AvatarHeight => BoneLib.Player.RigManager.avatar.height;
    }
}
