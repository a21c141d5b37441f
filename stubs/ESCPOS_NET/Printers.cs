// Stand-in for the ESCPOS_NET library's printers: each sends what is written to its device as it
// comes, over TCP, a serial line or into a file.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;

namespace ESCPOS_NET.Utilities
{
    public static class ByteSplicer
    {
        public static byte[] Combine(params byte[][] arrays) => arrays.SelectMany(a => a).ToArray();
    }
}

namespace ESCPOS_NET
{
    public abstract class BasePrinter : IDisposable
    {
        private readonly Stream stream;
        private readonly IDisposable device;

        protected BasePrinter(Stream stream, IDisposable device)
        {
            this.stream = stream;
            this.device = device;
        }

        /// <summary>
        /// Each write here is sent and flushed at once. ESCPOS_NET queues writes for a background
        /// task.
        /// </summary>
        public void Write(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        public void Dispose()
        {
            stream.Dispose();
            device?.Dispose();
        }
    }

    public class NetworkPrinter : BasePrinter
    {
        public NetworkPrinter(string ipAddress, int port) : this(new TcpClient(ipAddress, port)) { }

        private NetworkPrinter(TcpClient client) : base(client.GetStream(), client) { }
    }

    public class SerialPrinter : BasePrinter
    {
        public SerialPrinter(string portName, int baudRate) : this(new SerialPort(portName, baudRate)) { }

        private SerialPrinter(SerialPort port) : base(Open(port), port) { }

        private static Stream Open(SerialPort port)
        {
            port.Open();
            return port.BaseStream;
        }
    }

    public class FilePrinter : BasePrinter
    {
        public FilePrinter(string filename) : base(new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write), null) { }
    }
}
