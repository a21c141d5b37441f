/*
 * Reads broker settings from the application config and takes the topic name from the first *.trt
 * file found beside the executable. It then starts a managed MQTT client that reconnects on its
 * own and subscribes to that topic. Each message received is decoded as UTF-8 and handed to a new
 * PrinterService to print. Connection events are only logged, and exceptions during setup or per
 * message are logged and swallowed, so StartAsync never throws to its caller.
 */
using MQTTnet;
using MQTTnet.Client.Options;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace MQTTService
{
    public class MQTTClient
    {
        public static async Task StartAsync()
        {
            try
            {

                // A new random id on every start means the broker never sees this client resuming
                // an earlier session.
                var clientId = Guid.NewGuid().ToString();

                // A missing key fails here (null ToString) or in Parse below, and the outer catch
                // logs it before any client is created.
                var mqttURI = ConfigurationSettings.AppSettings["mqttURI"].ToString();
                var mqttUser = ConfigurationSettings.AppSettings["mqttUser"].ToString();
                var mqttPassword = ConfigurationSettings.AppSettings["mqttPassword"].ToString();
                int mqttPort = int.Parse(ConfigurationSettings.AppSettings["mqttPort"]);
                bool mqttSecure = Boolean.Parse(ConfigurationSettings.AppSettings["mqttSecure"]);
                string Topic = string.Empty;

                string appPath = Assembly.GetExecutingAssembly().Location;
                appPath = Path.GetDirectoryName(appPath);


                DirectoryInfo appFolder = new DirectoryInfo(appPath);
                FileInfo[] markerFiles = appFolder.GetFiles("*.trt");

                if (markerFiles.Length != 0)
                {
                    // The topic is the file name up to its first dot, so "shop1.trt" gives "shop1"
                    // and "a.b.trt" gives "a"; when several files match, only the first one
                    // returned is used.
                    Topic = markerFiles[0].Name.Split('.')[0];
                }
                else
                {
                    // With no marker file, the method logs and returns, so nothing connects or
                    // subscribes.
                    MQTT.Printerpos.Logger.LogInformation("Invalid license key");
                    return;
                }

                var optionsBuilder = new MqttClientOptionsBuilder()
                    .WithClientId(clientId)
                    .WithCredentials(mqttUser, mqttPassword)
                    .WithTcpServer(mqttURI, mqttPort)
                    .WithCleanSession();

               

                // Both branches share one builder, and TLS is added only when mqttSecure parses as
                // true.
                var options = mqttSecure
                           ? optionsBuilder.WithTls().Build()
                           : optionsBuilder.Build();

                // After a lost or failed connection, the managed client tries again every 5
                // seconds.
                var managedOptions = new ManagedMqttClientOptionsBuilder()
                   .WithAutoReconnectDelay(TimeSpan.FromSeconds(5))
                   .WithClientOptions(options)
                   .Build();

                var client = new MqttFactory().CreateManagedMqttClient();

                client.ConnectedHandler =
                    new MQTTnet.Client.Connecting.MqttClientConnectedHandlerDelegate(Client_Connected);

                client.ConnectingFailedHandler =
                    new ConnectingFailedHandlerDelegate(Client_ConnectionFailed);

                client.DisconnectedHandler =
                    new MQTTnet.Client.Disconnecting.MqttClientDisconnectedHandlerDelegate(OnDisconnected);

                // The managed client connects in the background, and it keeps subscriptions made
                // through it so they are sent once connected and again after reconnects.
                await client.StartAsync(managedOptions);

                await client.SubscribeAsync(new MqttTopicFilterBuilder()
                           .WithTopic(Topic)
                           .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                           .Build());


                client.UseApplicationMessageReceivedHandler(e =>
                {
                    try
                    {

                        string topic = e.ApplicationMessage.Topic;

                        // Messages with an empty or whitespace topic are dropped without logging.
                        if (string.IsNullOrWhiteSpace(topic) == false)
                        {
                            // A null payload makes GetString throw, and the catch below only logs
                            // that message.
                            string payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);

                            MQTT.Printerpos.Logger.LogInformation("Payload recieved");

                            // A fresh PrinterService is built for every message, so no printer
                            // state carries between payloads.
                            MQTT.Printerpos.PrinterService printerService = new MQTT.Printerpos.PrinterService();
                            printerService.print(payload);

                            
                        }
                    }
                    catch (Exception ex)
                    {
                        MQTT.Printerpos.Logger.LogInformation(ex.Message);
                    }
                });


            }
            catch (Exception ex)
            {
                // The caller cannot tell that setup failed, because only the exception message is
                // logged.
                MQTT.Printerpos.Logger.LogInformation(ex.Message);

            }
        }
        /// <summary>
        /// Only logs the failure, since the retry is driven by the auto-reconnect delay.
        /// </summary>
        private static void Client_ConnectionFailed(ManagedProcessFailedEventArgs e)
        {
            MQTT.Printerpos.Logger.LogInformation("Connection failed");
        }
        private static void OnDisconnected(MQTTnet.Client.Disconnecting.MqttClientDisconnectedEventArgs e)
        {
            MQTT.Printerpos.Logger.LogInformation("Disconnected");

        }
        private static void Client_Connected(MQTTnet.Client.Connecting.MqttClientConnectedEventArgs e)
        {
           
            MQTT.Printerpos.Logger.LogInformation("Client connected");
        }
    }
}
