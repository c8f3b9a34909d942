// Stand-in for MQTTnet 4's client: only the types and members that src/Utils/MQTTBroker.cs calls.
// It speaks MQTT 3.1.1 over TCP, or TLS through SslStream, and publishes at QoS 0.
using MQTTnet.Client;
using MQTTnet.Formatter;
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MQTTnet
{
    public class MqttFactory
    {
        public IMqttClient CreateMqttClient() => new MqttClient();
    }

    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
    }

    public class MqttApplicationMessageBuilder
    {
        private readonly MqttApplicationMessage message = new MqttApplicationMessage();

        public MqttApplicationMessageBuilder WithTopic(string topic) { message.Topic = topic; return this; }
        public MqttApplicationMessageBuilder WithPayload(string payload) { message.Payload = Encoding.UTF8.GetBytes(payload ?? ""); return this; }
        public MqttApplicationMessage Build() => message;
    }
}

namespace MQTTnet.Client
{
    public interface IMqttClient
    {
        Task ConnectAsync(MqttClientOptions options);
        Task PublishAsync(MqttApplicationMessage applicationMessage);
        Task DisconnectAsync();
    }

    public class MqttClientTlsOptions
    {
        public bool UseTls { get; set; }
        public bool AllowUntrustedCertificates { get; set; }
        public bool IgnoreCertificateChainErrors { get; set; }
        // Revocation is not checked (SslStream's default), so there is no revocation error to ignore.
        public bool IgnoreCertificateRevocationErrors { get; set; }
    }

    public class MqttClientOptions
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ClientId { get; set; }
        public bool CleanSession { get; set; }
        public MqttClientTlsOptions TlsOptions { get; set; } = new MqttClientTlsOptions();
    }

    public class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithTcpServer(string server, int port) { options.Server = server; options.Port = port; return this; }
        public MqttClientOptionsBuilder WithCredentials(string userName, string password) { options.UserName = userName; options.Password = password; return this; }
        public MqttClientOptionsBuilder WithClientId(string clientId) { options.ClientId = clientId; return this; }
        public MqttClientOptionsBuilder WithCleanSession(bool cleanSession) { options.CleanSession = cleanSession; return this; }
        public MqttClientOptionsBuilder WithTlsOptions(MqttClientTlsOptions tlsOptions) { options.TlsOptions = tlsOptions; return this; }
        public MqttClientOptions Build() => options;
    }

    public class MqttClient : IMqttClient
    {
        private TcpClient tcp;
        private Stream stream;

        /// <summary>
        /// No PINGREQ is ever sent, while MQTTnet's client pings at its keep-alive period; under
        /// MQTT 3.1.1 a broker closes a connection that sends nothing for one and a half keep-alive
        /// periods, 90 seconds with the 60 the formatter writes.
        /// </summary>
        public async Task ConnectAsync(MqttClientOptions options)
        {
            tcp = new TcpClient();
            await tcp.ConnectAsync(options.Server, options.Port);
            stream = tcp.GetStream();
            var tls = options.TlsOptions;
            if (tls.UseTls)
            {
                var ssl = new SslStream(stream, false, (sender, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None
                    || errors == SslPolicyErrors.RemoteCertificateChainErrors && (tls.AllowUntrustedCertificates || tls.IgnoreCertificateChainErrors));
                await ssl.AuthenticateAsClientAsync(options.Server);
                stream = ssl;
            }
            await Send(MqttPacketFormatter.Connect(options.ClientId, options.CleanSession, options.UserName, options.Password));

            var connAck = new byte[4];
            for (int read = 0; read < connAck.Length;)
            {
                int n = await stream.ReadAsync(connAck, read, connAck.Length - read);
                if (n == 0) throw new IOException("The broker closed the connection before CONNACK.");
                read += n;
            }
            if (connAck[0] != 0x20 || connAck[3] != 0)
            {
                tcp.Close();
                throw new InvalidOperationException("The broker refused the connection (CONNACK return code " + connAck[3] + ").");
            }
        }

        public Task PublishAsync(MqttApplicationMessage applicationMessage) =>
            Send(MqttPacketFormatter.Publish(applicationMessage.Topic, applicationMessage.Payload ?? new byte[0]));

        public async Task DisconnectAsync()
        {
            await Send(MqttPacketFormatter.Disconnect());
            tcp.Close();
        }

        /// <summary>
        /// Writes are not serialized here, unlike MQTTnet's client, which sends one packet at a
        /// time; two overlapping calls on one SslStream can fail, since it does not take a second
        /// write while one is pending.
        /// </summary>
        private async Task Send(byte[] packet)
        {
            await stream.WriteAsync(packet, 0, packet.Length);
            await stream.FlushAsync();
        }
    }
}
