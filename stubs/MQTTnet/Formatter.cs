// Stand-in for MQTTnet's packet formatter: writes and reads the MQTT 3.1.1 control packets that
// the managed client needs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MQTTnet.Client.Options;

namespace MQTTnet.Formatter
{
    /// <summary>
    /// Only six of the fourteen MQTT 3.1.1 packet types are named here, while MQTTnet handles them
    /// all; a packet of another type still reads back, cast to an unnamed value.
    /// </summary>
    public enum MqttControlPacketType { Connect = 1, ConnAck = 2, Publish = 3, PubAck = 4, Subscribe = 8, PingReq = 12 }

    public class MqttPacket
    {
        public MqttControlPacketType Type { get; set; }
        public int Flags { get; set; }
        public byte[] Body { get; set; }
    }

    public static class MqttPacketWriter
    {
        public static byte[] Connect(MqttClientOptions options)
        {
            var body = new List<byte>();
            body.AddRange(String("MQTT"));
            // Protocol level 4 is MQTT 3.1.1, the only version this writer speaks, unlike MQTTnet,
            // which also speaks others.
            body.Add(4);
            body.Add((byte)((options.UserName != null ? 0x80 : 0) | (options.Password != null ? 0x40 : 0) | (options.CleanSession ? 0x02 : 0)));
            body.AddRange(UInt16((int)options.KeepAlivePeriod.TotalSeconds));
            body.AddRange(String(options.ClientId));
            if (options.UserName != null) body.AddRange(String(options.UserName));
            if (options.Password != null) body.AddRange(String(options.Password));
            return Packet(MqttControlPacketType.Connect, 0, body);
        }

        public static byte[] Subscribe(int packetIdentifier, IEnumerable<MqttTopicFilter> filters) =>
            Packet(MqttControlPacketType.Subscribe, 2, UInt16(packetIdentifier)
                .Concat(filters.SelectMany(f => String(f.Topic).Concat(new[] { (byte)f.QualityOfServiceLevel }))));

        public static byte[] PubAck(int packetIdentifier) => Packet(MqttControlPacketType.PubAck, 0, UInt16(packetIdentifier));

        public static byte[] PingReq() => Packet(MqttControlPacketType.PingReq, 0, new byte[0]);

        private static byte[] Packet(MqttControlPacketType type, int flags, IEnumerable<byte> body)
        {
            byte[] content = body.ToArray();
            var packet = new List<byte> { (byte)((int)type << 4 | flags) };
            int length = content.Length;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.Add(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            packet.AddRange(content);
            return packet.ToArray();
        }

        private static byte[] UInt16(int value) => new[] { (byte)(value >> 8), (byte)value };

        private static IEnumerable<byte> String(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            return UInt16(bytes.Length).Concat(bytes);
        }
    }

    public static class MqttPacketReader
    {
        public static MqttPacket Read(Stream stream)
        {
            int header = ReadByte(stream);
            int length = 0, shift = 0, digit;
            do
            {
                digit = ReadByte(stream);
                length |= (digit & 0x7F) << shift;
                shift += 7;
            } while ((digit & 0x80) != 0);
            var body = new byte[length];
            for (int read = 0; read < length;)
            {
                int count = stream.Read(body, read, length - read);
                if (count <= 0) throw new EndOfStreamException();
                read += count;
            }
            return new MqttPacket { Type = (MqttControlPacketType)(header >> 4), Flags = header & 0x0F, Body = body };
        }

        public static MqttApplicationMessage ReadPublish(MqttPacket packet, out int packetIdentifier)
        {
            int topicLength = packet.Body[0] << 8 | packet.Body[1];
            int offset = 2 + topicLength;
            packetIdentifier = 0;
            if ((packet.Flags >> 1 & 3) > 0)
            {
                packetIdentifier = packet.Body[offset] << 8 | packet.Body[offset + 1];
                offset += 2;
            }
            return new MqttApplicationMessage
            {
                Topic = Encoding.UTF8.GetString(packet.Body, 2, topicLength),
                Payload = packet.Body.Skip(offset).ToArray()
            };
        }

        private static int ReadByte(Stream stream)
        {
            int value = stream.ReadByte();
            if (value < 0) throw new EndOfStreamException();
            return value;
        }
    }
}
