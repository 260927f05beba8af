// Stands in for an instrument on a serial line: it holds the far end of a pseudo-terminal pair
// (socat) whose near end the jig opens, hands each received byte to the device and sends its
// answers back.
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Instruments
{
    public abstract class SerialInstrument : IDisposable
    {
        private readonly SerialPort port;
        private volatile bool closing;

        protected SerialInstrument(string portName)
        {
            port = new SerialPort(portName, 9600) { ReadTimeout = 100 };
            port.Open();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        private void Loop()
        {
            var buf = new byte[256];
            while (!closing)
            {
                int n;
                try { n = port.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                catch { return; }
                lock (this)
                {
                    for (int i = 0; i < n; i++) Receive(buf[i]);
                }
            }
        }

        protected abstract void Receive(byte b);

        protected void Send(params byte[] data) => port.Write(data, 0, data.Length);

        protected void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

        public void Dispose()
        {
            closing = true;
            Thread.Sleep(200);
            port.Close();
        }
    }

    /// <summary>Text instruments: a command is one line, ended by CR or LF.</summary>
    public abstract class LineInstrument : SerialInstrument
    {
        private readonly StringBuilder line = new StringBuilder();

        protected LineInstrument(string portName) : base(portName) { }

        protected override void Receive(byte b)
        {
            if (b != '\r' && b != '\n') { line.Append((char)b); return; }
            if (line.Length == 0) return;
            var text = line.ToString();
            line.Clear();
            Answer(text);
        }

        protected abstract void Answer(string line);
    }
}
