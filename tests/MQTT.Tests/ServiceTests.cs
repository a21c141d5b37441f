/*
 * Runs the built service end to end as separate processes. Each test copies the build output into
 * a temporary directory with an edited config file, starts it under mono-service, and watches that
 * directory's daily log for the lines that mark each step. Broker wraps a password-protected
 * mosquitto process on a free port and publishes jobs through mosquitto_pub, while Listener
 * captures printer output or counts connection attempts. The service works asynchronously, so
 * tests poll Logged and add fixed sleeps before publishing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MQTT.Tests
{
    // The service as README runs it: mono-service on a copy of its build output, with its own
    // settings file, against a mosquitto broker that checks the configured user and password.
    public class ServiceTests
    {
        /// <summary>
        /// The constructor only writes the password and config files. The process starts in Start,
        /// so a test can launch the service before any broker is listening.
        /// </summary>
        private sealed class Broker : IDisposable
        {
            public readonly int Port = Helpers.FreePort();
            private readonly string config;
            private Process mosquitto;

            public Broker(string dir, string settings = "")
            {
                // Creates a fresh password file for user shop with password shop, the same
                // credentials Publish sends.
                Helpers.Start("mosquitto_passwd", "-b -c " + dir + "passwords shop shop").WaitForExit();
                config = dir + "mosquitto.conf";
                File.WriteAllText(config, "listener " + Port + " 127.0.0.1\nallow_anonymous false\npassword_file " + dir + "passwords\n" + settings);
            }

            public void Start()
            {
                mosquitto = Helpers.Start("mosquitto", "-c " + config);
                // Start returns only once the port accepts connections, so a publish right after
                // it cannot hit a closed port.
                Assert.True(Helpers.Listening(Port));
            }

            public void Stop()
            {
                mosquitto.Kill();
                // Waiting for exit frees the port so that Start can reuse the same number after a
                // drop.
                mosquitto.WaitForExit();
            }

            public void Publish(string json)
            {
                // Publishes to topic shop42 at QoS 1, with -s taking the message from standard
                // input.
                Process publish = Helpers.Start("mosquitto_pub", "-h 127.0.0.1 -p " + Port + " -u shop -P shop -q 1 -t shop42 -s");
                publish.StandardInput.Write(json);
                // Closing stdin ends the message. The test fails unless the publisher exits with
                // code 0 within ten seconds.
                publish.StandardInput.Close();
                Assert.True(publish.WaitForExit(10000) && publish.ExitCode == 0);
            }

            public void Dispose()
            {
                // Stops only a broker that is still running, so a broker that was never started or
                // already stopped is left alone.
                if (mosquitto != null && !mosquitto.HasExited) Stop();
            }
        }

        private sealed class Service : IDisposable
        {
            private readonly string dir = Helpers.TempDir();
            private readonly Process process;

            public Service(int brokerPort, bool marker, bool secure = false, string home = null)
            {
                // Copies every dll plus the exe so the service runs with its own directory, log
                // and marker file.
                foreach (string file in Directory.GetFiles(Helpers.Dir, "*.dll").Concat(new[] { Helpers.Dir + "MQTTService.exe" }))
                    File.Copy(file, dir + Path.GetFileName(file));
                // A plain text replace: every quoted "1883" becomes the broker port and every
                // quoted "false" becomes the secure flag.
                File.WriteAllText(dir + "MQTTService.exe.config",
                    File.ReadAllText(Helpers.Dir + "MQTTService.exe.config").Replace("\"1883\"", "\"" + brokerPort + "\"").Replace("\"false\"", "\"" + secure.ToString().ToLower() + "\""));
                // An empty shop42.trt file. The tests show that with it the service connects, and
                // without it the service logs an invalid key.
                if (marker) File.Create(dir + "shop42.trt").Dispose();
                // --no-daemon keeps the service as this child process so Dispose can kill it. home
                // is passed for the TLS test so the service uses the certificate store built under
                // that directory.
                process = Helpers.Start("mono-service", "--no-daemon -l:" + dir + "service.lock -d:" + dir + " MQTTService.exe", home);
            }

            public string Log => Helpers.Read(dir + "log/" + DateTime.Today.ToString("yyyyMMdd") + ".txt");

            /// <summary>
            /// Counts whole log lines, including the newline, and waits until the line appears at
            /// least times times.
            /// </summary>
            public bool Logged(string line, int times = 1) => Helpers.WaitFor(() => Helpers.Count(Log, line + "\n") >= times);

            public void Dispose() => process.Kill();
        }

        private static string Job(string printFor, Listener printer) =>
            Helpers.Job(printFor, "NETWORK", job => job["settings"]["printerPortNo"] = printer.Port.ToString());

        [Fact]
        public void With_the_marker_the_service_subscribes_to_the_key_and_prints_each_message()
        {
            using (var broker = new Broker(Helpers.TempDir()))
            using (var printer = new Listener())
            {
                broker.Start();
                using (var service = new Service(broker.Port, true))
                {
                    Assert.True(service.Logged("Client connected"));
                    // The pause after "Client connected" gives the service time to subscribe
                    // before the first message is published.
                    Thread.Sleep(1000);
                    broker.Publish(Job("invoice_print", printer));
                    broker.Publish(Job("label_print", printer));
                    // The spelling matches the log line exactly.
                    Assert.True(service.Logged("Payload recieved", 2));
                    Assert.True(Helpers.WaitFor(() => printer.Text.Contains("TAX INVOICE\n") && printer.Text.Contains("Sugar\n")));
                    // One printer connection for each published job.
                    Assert.Equal(2, printer.Connections);
                }
            }
        }

        [Fact]
        public void Without_the_marker_the_service_logs_an_invalid_key_and_never_connects()
        {
            // A Listener on the broker port counts any connection attempt from the service.
            using (var broker = new Listener())
            using (var service = new Service(broker.Port, false))
            {
                Assert.True(service.Logged("Invalid license key"));
                Thread.Sleep(2000);
                Assert.Equal(0, broker.Connections);
            }
        }

        [Fact]
        public void The_service_retries_until_the_broker_is_up_and_reconnects_after_a_drop()
        {
            using (var broker = new Broker(Helpers.TempDir()))
            using (var printer = new Listener())
            using (var service = new Service(broker.Port, true))
            {
                // The service starts before the broker does, so its first attempt must fail and
                // log.
                Assert.True(service.Logged("Connection failed"));
                broker.Start();
                Assert.True(service.Logged("Client connected"));
                broker.Stop();
                Assert.True(service.Logged("Disconnected"));
                broker.Start();
                // The second "Client connected" proves the service reconnected after the broker
                // was stopped.
                Assert.True(service.Logged("Client connected", 2));
                Thread.Sleep(1000);
                broker.Publish(Job("invoice_print", printer));
                Assert.True(Helpers.WaitFor(() => printer.Text.Contains("TAX INVOICE\n")));
            }
        }
    
        [Fact]
        public void With_mqttSecure_the_service_connects_over_tls()
        {
            // A CA of the test's own, trusted in the service's certificate store, signs the broker's certificate.
            string dir = Helpers.TempDir();
            // Creates a CA and a broker certificate signed by it for localhost. chmod lets
            // mosquitto read the keys, and cert-sync adds the CA to the user store under HOME set
            // to this directory.
            Process certificates = Helpers.Start("sh", "-c \"cd " + dir + " && openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=ca -keyout ca.key -out ca.crt"
                + " && openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -addext subjectAltName=DNS:localhost -CA ca.crt -CAkey ca.key -keyout broker.key -out broker.crt"
                + " && chmod 644 * && HOME=" + dir + " cert-sync --user ca.crt\"");
            Assert.True(certificates.WaitForExit(60000) && certificates.ExitCode == 0);
            // The certfile and keyfile lines make the listener accept TLS connections only.
            using (var broker = new Broker(dir, "certfile " + dir + "broker.crt\nkeyfile " + dir + "broker.key\n"))
            {
                broker.Start();
                // secure=true turns the config's "false" into "true", and home=dir points the
                // service at the store holding the CA.
                using (var service = new Service(broker.Port, true, true, dir))
                {
                    Assert.True(service.Logged("Client connected"));
                }
            }
        }
    }
}
