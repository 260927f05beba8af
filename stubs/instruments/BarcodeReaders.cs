// Stands in for the jig's barcode readers: the serial LV3000L reader (its trigger command "*#06#"
// reads the next label in front of it; a label pulled by hand goes out by itself) and the Keyence
// SR-700 on TCP ("LON" reads the next label, or answers ERROR when none is left; "LOFF" is not
// answered). Labels are sent ended by CR.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Instruments
{
    public sealed class SerialBarcodeReader : SerialInstrument
    {
        private readonly StringBuilder received = new StringBuilder();

        public SerialBarcodeReader(string portName, params string[] labels) : base(portName) { Labels = new Queue<string>(labels); }

        public Queue<string> Labels { get; }

        /// <summary>A label read with the reader's own trigger.</summary>
        public void Present(string label) => Send(label + "\r");

        protected override void Receive(byte b)
        {
            received.Append((char)b);
            if (!received.ToString().EndsWith("*#06#")) return;
            received.Clear();
            Send((Labels.Count > 0 ? Labels.Dequeue() : "ERROR") + "\r");
        }
    }

    public sealed class KeyenceReader : IDisposable
    {
        private readonly TcpListener listener;

        public KeyenceReader(int port, params string[] labels)
        {
            Labels = new Queue<string>(labels);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public Queue<string> Labels { get; }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var line = new StringBuilder();
                int b;
                try
                {
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (b != '\r') { line.Append((char)b); continue; }
                        if (line.ToString() == "LON")
                        {
                            string label;
                            lock (Labels) label = Labels.Count > 0 ? Labels.Dequeue() : "ERROR";
                            var reply = Encoding.ASCII.GetBytes(label + "\r");
                            stream.Write(reply, 0, reply.Length);
                        }
                        line.Clear();
                    }
                }
                catch (System.IO.IOException) { }
            }
        }

        public void Dispose() => listener.Stop();
    }
}
