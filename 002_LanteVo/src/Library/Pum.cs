using System;
using System.IO.Ports;
using LanteVo.Common;

namespace LanteVo.Library
{
    /// <summary>
    /// GPIO of the PUM board, read and written over the Pic serial port. Each call opens the port,
    /// sends one request and reads the 16-bit GPIO word (little-endian) the board answers:
    /// read 'G'; write 'S', mask, value (each little-endian), after which the board answers the
    /// new word, in which the masked pins must carry the value.
    /// </summary>
    public class Pum
    {
        private const int TimeoutMs = 5000;

        public ushort ReadGpioStatus(string portName)
        {
            return Exchange(portName, new byte[] { (byte)'G' });
        }

        public void WriteGpio(string portName, ushort mask, ushort value)
        {
            var status = Exchange(portName, new byte[] { (byte)'S', (byte)mask, (byte)(mask >> 8), (byte)value, (byte)(value >> 8) });
            if ((status & mask) != (value & mask))
            {
                throw new InvalidOperationException($"GPIO write not taken. Mask : {mask:X4} / Value : {value:X4} / Status : {status:X4}");
            }
        }

        private ushort Exchange(string portName, byte[] request)
        {
            using (var port = new SerialPort(portName, int.Parse(JigFactoryIni.SerialSettings.Pic.BaudRate)) { ReadTimeout = TimeoutMs, WriteTimeout = TimeoutMs })
            {
                port.Open();
                port.Write(request, 0, request.Length);
                var res = new byte[2];
                for (int n = 0; n < res.Length; n += port.Read(res, n, res.Length - n)) { }
                return (ushort)(res[0] | res[1] << 8);
            }
        }
    }
}
