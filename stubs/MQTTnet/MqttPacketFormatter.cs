// Stand-in for MQTTnet's packet formatter: encodes the MQTT 3.1.1 packets that the stand-in client sends.
using System.Collections.Generic;
using System.Text;

namespace MQTTnet.Formatter
{
    public static class MqttPacketFormatter
    {
        public static byte[] Connect(string clientId, bool cleanSession, string userName, string password)
        {
            var body = new List<byte>();
            AddString(body, "MQTT");
            body.Add(4); // protocol level 3.1.1
            body.Add((byte)((userName != null ? 0x80 : 0) | (password != null ? 0x40 : 0) | (cleanSession ? 0x02 : 0)));
            // Fixed at 60 seconds here; MQTTnet's client writes its options' KeepAlivePeriod,
            // which is 15 seconds by default.
            body.Add(0); body.Add(60); // keep alive, seconds
            AddString(body, clientId ?? "");
            if (userName != null) AddString(body, userName);
            if (password != null) AddString(body, password);
            return Packet(0x10, body);
        }

        public static byte[] Publish(string topic, byte[] payload)
        {
            var body = new List<byte>();
            AddString(body, topic);
            body.AddRange(payload);
            return Packet(0x30, body);
        }

        public static byte[] Disconnect() => new byte[] { 0xE0, 0 };

        private static void AddString(List<byte> body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.Add((byte)(bytes.Length >> 8));
            body.Add((byte)bytes.Length);
            body.AddRange(bytes);
        }

        private static byte[] Packet(byte type, List<byte> body)
        {
            var packet = new List<byte> { type };
            int length = body.Count;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.Add(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            packet.AddRange(body);
            return packet.ToArray();
        }
    }
}
