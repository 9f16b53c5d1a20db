// Stands in for LabFusion's network surface (LabFusion.Network): the server state, routes, and
// relaying a module message. Here the "network" is Loopback: one other player who echoes back
// what is sent to the other clients.
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Network
{
    public enum RelayType { None, ToServer, ToClients, ToOtherClients }

    public enum NetworkChannel { Reliable, Unreliable }

    public struct MessageRoute
    {
        public RelayType Type;

        // The channel matters to a real network only: every message arrives here.
        public MessageRoute(RelayType type, NetworkChannel channel)
        {
            Type = type;
        }
    }

    public static class NetworkInfo
    {
        public static bool HasServer => Loopback.On;
    }

    // One message as it arrives: who sent it and its bytes (after the handler tag).
    public sealed class ReceivedMessage
    {
        public byte? Sender { get; }
        public byte[] Bytes { get; }
        private readonly int offset;

        public ReceivedMessage(byte? sender, byte[] bytes, int offset)
        {
            Sender = sender;
            Bytes = bytes;
            this.offset = offset;
        }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetReader(Bytes, offset));
            return data;
        }
    }

    public static class MessageRelay
    {
        // Writes the handler's tag and the data to bytes and sends them along the route.
        // Without a server nothing is sent.
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler
            where TData : INetSerializable
        {
            if (!NetworkInfo.HasServer || route.Type == RelayType.None) return;
            int tag = ModuleMessageManager.TagOf(typeof(TMessage));
            if (tag < 0) throw new System.InvalidOperationException("No handler registered for " + typeof(TMessage).Name);
            var writer = new NetWriter();
            short t = (short)tag;
            writer.SerializeValue(ref t);
            data.Serialize(writer);
            Loopback.Send(writer.ToArray(), route.Type);
        }
    }
}
