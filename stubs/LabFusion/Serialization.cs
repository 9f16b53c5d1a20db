// Stands in for LabFusion's serialisation (LabFusion.Network.Serialization): a message's data
// written to and read from a byte buffer through one Serialize method.
using System.IO;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref short value);
        void SerializeValue(ref string value);
    }

    // Writes values, little-endian; strings as UTF-8 with a length prefix.
    public sealed class NetWriter : INetSerializer
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetWriter() { writer = new BinaryWriter(stream); }

        public bool IsReader => false;
        public void SerializeValue(ref byte value) => writer.Write(value);
        public void SerializeValue(ref short value) => writer.Write(value);
        public void SerializeValue(ref string value) => writer.Write(value);

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }

    // Reads what NetWriter wrote; reading past the end throws EndOfStreamException.
    public sealed class NetReader : INetSerializer
    {
        private readonly BinaryReader reader;

        public NetReader(byte[] bytes, int offset)
        {
            reader = new BinaryReader(new MemoryStream(bytes, offset, bytes.Length - offset, false));
        }

        public bool IsReader => true;
        public void SerializeValue(ref byte value) => value = reader.ReadByte();
        public void SerializeValue(ref short value) => value = reader.ReadInt16();
        public void SerializeValue(ref string value) => value = reader.ReadString();
    }
}
