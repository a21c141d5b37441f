/*
 * Test tools that build POS jobs from invoice.json, make unique temporary folders, find free
 * loopback ports, poll conditions and start child processes. Listener plays a network printer: one
 * thread accepts connections and a thread per connection appends what it receives to one shared
 * buffer under its lock, with counters moved through Interlocked. SerialLine plays a serial
 * printer through socat, which links a pseudo-terminal at Device and copies what arrives into
 * Output. Both hand printer output back as Latin-1 text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace MQTT.Tests
{
    public static class Helpers
    {
        /// <summary>
        /// Code page 28591 maps each byte to the character of the same value, so printer bytes read
        /// back as text keep every value, control codes included.
        /// </summary>
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        private static readonly Random random = new Random();

        // The example's POS job, sent to the given kind of printer.
        public static string Job(string printFor, string printerType, Action<JObject> change = null)
        {
            JObject job = JObject.Parse(File.ReadAllText(Dir + "invoice.json"));
            job["settings"]["printFor"] = printFor;
            job["settings"]["printerType"] = printerType;
            // printTaskSec is set as the string "50"; change runs after all three settings, so a
            // test can override any of them.
            job["settings"]["printTaskSec"] = "50";
            change?.Invoke(job);
            return job.ToString();
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens; the trailing slash lets callers
            // add file names by plain concatenation.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A free loopback port below 32768, since the library reads a printer's port as an Int16.
        public static int FreePort()
        {
            while (true)
            {
                // Next(20000, 32000) yields 20000 to 31999; a port already bound makes Start
                // throw, and the loop draws again.
                var listener = new TcpListener(IPAddress.Loopback, random.Next(20000, 32000));
                try { listener.Start(); } catch (SocketException) { continue; }
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 100 ms: true as soon as the condition holds, false once the deadline has
            // passed.
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Each probe connects and closes at once, so a Listener polled this way counts it in both
        /// Connections and Closed.
        /// </summary>
        public static bool Listening(int port) => WaitFor(() =>
        {
            try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; }
        });

        public static Process Start(string file, string arguments, string home = null)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            if (home != null) start.EnvironmentVariables["HOME"] = home;
            var process = Process.Start(start);
            // Output and error are read asynchronously with no handler attached, so their lines
            // are dropped and the child is not held up by a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Counts non-overlapping matches by the drop in length: "abcabc" with "bc" becomes "aa",
        /// (6 - 2) / 2 = 2. An empty part makes Replace throw.
        /// </summary>
        public static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        public static string Read(string file) => File.Exists(file) ? Latin1.GetString(File.ReadAllBytes(file)) : "";
    }

    // A network printer, or a port that nothing should reach: keeps the bytes of every connection and
    // counts the connections that the printer's side closed.
    public sealed class Listener : IDisposable
    {
        private readonly TcpListener listener;
        private readonly MemoryStream bytes = new MemoryStream();
        /// <summary>
        /// Public fields so Interlocked can take them by reference; Closed rises when a
        /// connection's reads reach end of stream.
        /// </summary>
        public int Connections, Closed;

        public Listener(int port = 0)
        {
            // Port 0 draws from FreePort rather than letting the system choose, which keeps the
            // port below 32768.
            listener = new TcpListener(IPAddress.Loopback, port == 0 ? Helpers.FreePort() : port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// A snapshot under the lock the reader threads write under; the bytes of all connections
        /// are joined in arrival order, chunk by chunk.
        /// </summary>
        public string Text { get { lock (bytes) return Helpers.Latin1.GetString(bytes.ToArray()); } }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Interlocked.Increment(ref Connections);
                    new Thread(() =>
                    {
                        var buffer = new byte[4096];
                        int count;
                        using (client)
                            while ((count = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                                lock (bytes) bytes.Write(buffer, 0, count);
                        Interlocked.Increment(ref Closed);
                    }) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
        }

        public void Dispose() => listener.Stop();
    }

    // The serial printer's line: one end of a socat pty pair, the other end read into a file.
    public sealed class SerialLine : IDisposable
    {
        public readonly string Device, Output;
        private readonly Process socat;

        public SerialLine()
        {
            string dir = Helpers.TempDir();
            Device = dir + "ttyPRN";
            Output = dir + "serial.bin";
            // -u copies one way, from the pseudo-terminal linked at Device into Output, created if
            // missing; raw and echo=0 pass bytes unchanged and unechoed.
            socat = Helpers.Start("socat", "-u PTY,link=" + Device + ",raw,echo=0 OPEN:" + Output + ",creat");
            // socat makes the link only after it starts, so this waits up to 20 seconds; the
            // result is not checked.
            Helpers.WaitFor(() => File.Exists(Device));
        }

        public string Text => Helpers.Read(Output);

        public void Dispose() => socat.Kill();
    }
}
