// Stand-in for the MQTTnet library (version 3 and its managed client are not served here for
// net48): the options, builders and handler types that MQTTClient.cs uses, written from its calls.
using System;
using MQTTnet.Client.Options;
using MQTTnet.Protocol;

namespace MQTTnet.Protocol
{
    /// <summary>
    /// Only AtLeastOnce is defined here; MQTTnet's enum also has AtMostOnce (0) and ExactlyOnce
    /// (2).
    /// </summary>
    public enum MqttQualityOfServiceLevel { AtLeastOnce = 1 }
}

namespace MQTTnet
{
    public class MqttTopicFilter
    {
        public string Topic { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class MqttTopicFilterBuilder
    {
        private readonly MqttTopicFilter filter = new MqttTopicFilter();

        public MqttTopicFilterBuilder WithTopic(string topic) { filter.Topic = topic; return this; }
        public MqttTopicFilterBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel level) { filter.QualityOfServiceLevel = level; return this; }
        /// <summary>
        /// Build returns the filter even when no topic was set, where MQTTnet's builder throws.
        /// </summary>
        public MqttTopicFilter Build() => filter;
    }

    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
    }

    public class MqttApplicationMessageReceivedEventArgs
    {
        public MqttApplicationMessage ApplicationMessage { get; set; }
    }

    public class MqttFactory
    {
        public Extensions.ManagedClient.ManagedMqttClient CreateManagedMqttClient() => new Extensions.ManagedClient.ManagedMqttClient();
    }

    public class HandlerDelegate<TEventArgs>
    {
        private readonly Action<TEventArgs> handler;

        public HandlerDelegate(Action<TEventArgs> handler) { this.handler = handler; }

        /// <summary>
        /// The action runs synchronously; MQTTnet's handler delegates also accept handlers that
        /// return a Task.
        /// </summary>
        public void Handle(TEventArgs eventArgs) => handler(eventArgs);
    }
}

namespace MQTTnet.Client.Connecting
{
    public class MqttClientConnectedEventArgs { }

    public class MqttClientConnectedHandlerDelegate : HandlerDelegate<MqttClientConnectedEventArgs>
    {
        public MqttClientConnectedHandlerDelegate(Action<MqttClientConnectedEventArgs> handler) : base(handler) { }
    }
}

namespace MQTTnet.Client.Disconnecting
{
    public class MqttClientDisconnectedEventArgs { }

    public class MqttClientDisconnectedHandlerDelegate : HandlerDelegate<MqttClientDisconnectedEventArgs>
    {
        public MqttClientDisconnectedHandlerDelegate(Action<MqttClientDisconnectedEventArgs> handler) : base(handler) { }
    }
}

namespace MQTTnet.Client.Options
{
    public class MqttClientOptions
    {
        /// <summary>
        /// ClientId stays null unless set and is then sent as an empty string, where MQTTnet's
        /// options start with a new GUID.
        /// </summary>
        public string ClientId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public int Port { get; set; } = 1883;
        public bool CleanSession { get; set; }
        public bool UseTls { get; set; }
        public TimeSpan KeepAlivePeriod { get; set; } = TimeSpan.FromSeconds(15);
    }

    public class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithClientId(string clientId) { options.ClientId = clientId; return this; }
        public MqttClientOptionsBuilder WithCredentials(string userName, string password) { options.UserName = userName; options.Password = password; return this; }
        public MqttClientOptionsBuilder WithTcpServer(string server, int port) { options.Server = server; options.Port = port; return this; }
        public MqttClientOptionsBuilder WithCleanSession() { options.CleanSession = true; return this; }
        public MqttClientOptionsBuilder WithTls() { options.UseTls = true; return this; }
        public MqttClientOptions Build() => options;
    }
}

namespace MQTTnet.Extensions.ManagedClient
{
    public class ManagedProcessFailedEventArgs { }

    public class ConnectingFailedHandlerDelegate : HandlerDelegate<ManagedProcessFailedEventArgs>
    {
        public ConnectingFailedHandlerDelegate(Action<ManagedProcessFailedEventArgs> handler) : base(handler) { }
    }

    public class ManagedMqttClientOptions
    {
        public TimeSpan AutoReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);
        public MqttClientOptions ClientOptions { get; set; }
    }

    public class ManagedMqttClientOptionsBuilder
    {
        private readonly ManagedMqttClientOptions options = new ManagedMqttClientOptions();

        public ManagedMqttClientOptionsBuilder WithAutoReconnectDelay(TimeSpan delay) { options.AutoReconnectDelay = delay; return this; }
        public ManagedMqttClientOptionsBuilder WithClientOptions(MqttClientOptions clientOptions) { options.ClientOptions = clientOptions; return this; }
        public ManagedMqttClientOptions Build() => options;
    }
}
