// Stand-in for MQTTnet's managed client: connects in the background over TCP (TLS when asked),
// subscribes after every connect, hands PUBLISH packets to the handler, answers QoS 1 with PUBACK,
// pings to keep the connection alive and tries again after AutoReconnectDelay.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Formatter;

namespace MQTTnet.Extensions.ManagedClient
{
    public class ManagedMqttClient
    {
        private readonly object gate = new object();
        private readonly List<MqttTopicFilter> subscriptions = new List<MqttTopicFilter>();
        private ManagedMqttClientOptions options;
        private Action<MqttApplicationMessageReceivedEventArgs> messageReceived;
        private Stream stream;
        private int packetIdentifier;

        public MqttClientConnectedHandlerDelegate ConnectedHandler { get; set; }
        public ConnectingFailedHandlerDelegate ConnectingFailedHandler { get; set; }
        public MqttClientDisconnectedHandlerDelegate DisconnectedHandler { get; set; }

        public Task StartAsync(ManagedMqttClientOptions options)
        {
            this.options = options;
            // Each call starts one more connection thread, where MQTTnet's managed client throws
            // if it is already started.
            new Thread(Run) { IsBackground = true }.Start();
            return Task.CompletedTask;
        }

        public Task SubscribeAsync(params MqttTopicFilter[] topicFilters)
        {
            lock (gate)
            {
                subscriptions.AddRange(topicFilters);
                if (stream != null) Send(MqttPacketWriter.Subscribe(NextPacketIdentifier(), topicFilters));
            }
            return Task.CompletedTask;
        }

        public void UseApplicationMessageReceivedHandler(Action<MqttApplicationMessageReceivedEventArgs> handler) => messageReceived = handler;

        private void Run()
        {
            while (true)
            {
                TcpClient tcp = null;
                Stream connection;
                try
                {
                    connection = Connect(out tcp);
                }
                catch (Exception)
                {
                    tcp?.Close();
                    // The failure arguments carry no exception here, unlike MQTTnet's, whose
                    // Exception property holds the cause.
                    ConnectingFailedHandler?.Handle(new ManagedProcessFailedEventArgs());
                    Thread.Sleep(options.AutoReconnectDelay);
                    continue;
                }
                lock (gate)
                {
                    stream = connection;
                    if (subscriptions.Count > 0) Send(MqttPacketWriter.Subscribe(NextPacketIdentifier(), subscriptions));
                }
                ConnectedHandler?.Handle(new MqttClientConnectedEventArgs());
                TimeSpan keepAlive = options.ClientOptions.KeepAlivePeriod;
                using (new Timer(_ => { lock (gate) Send(MqttPacketWriter.PingReq()); }, null, keepAlive, keepAlive))
                {
                    Receive(connection);
                }
                lock (gate) stream = null;
                tcp.Close();
                DisconnectedHandler?.Handle(new MqttClientDisconnectedEventArgs());
                Thread.Sleep(options.AutoReconnectDelay);
            }
        }

        private Stream Connect(out TcpClient tcp)
        {
            var clientOptions = options.ClientOptions;
            tcp = new TcpClient(clientOptions.Server, clientOptions.Port);
            Stream connection = tcp.GetStream();
            if (clientOptions.UseTls)
            {
                var ssl = new SslStream(connection);
                ssl.AuthenticateAsClient(clientOptions.Server);
                connection = ssl;
            }
            byte[] connect = MqttPacketWriter.Connect(clientOptions);
            connection.Write(connect, 0, connect.Length);
            MqttPacket connAck = MqttPacketReader.Read(connection);
            if (connAck.Type != MqttControlPacketType.ConnAck || connAck.Body.Length < 2 || connAck.Body[1] != 0)
                throw new IOException("Connection refused by the broker, return code " + (connAck.Body.Length < 2 ? -1 : connAck.Body[1]));
            return connection;
        }

        private void Receive(Stream connection)
        {
            try
            {
                while (true)
                {
                    MqttPacket packet = MqttPacketReader.Read(connection);
                    if (packet.Type != MqttControlPacketType.Publish) continue;
                    MqttApplicationMessage message = MqttPacketReader.ReadPublish(packet, out int identifier);
                    messageReceived?.Invoke(new MqttApplicationMessageReceivedEventArgs { ApplicationMessage = message });
                    // A QoS 2 message is answered with PUBACK too, where MQTT and MQTTnet answer
                    // it with PUBREC.
                    if (identifier != 0) lock (gate) Send(MqttPacketWriter.PubAck(identifier));
                }
            }
            catch (Exception)
            {
                // The connection is gone: the caller reports the disconnection and reconnects.
            }
        }

        // Called under the gate. A failed write leaves the reader to find the broken connection.
        private void Send(byte[] packet)
        {
            try
            {
                stream?.Write(packet, 0, packet.Length);
            }
            catch (Exception)
            {
                stream?.Dispose();
            }
        }

        private int NextPacketIdentifier() => packetIdentifier = packetIdentifier % 65535 + 1;
    }
}
