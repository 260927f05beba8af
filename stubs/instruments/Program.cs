// Starts one stand-in of the jig's instruments until it is ended: Instruments.exe <Device> <port>
// [state], Device one of FanTester, GroundBondTester, ElectricalSafetyMultiAnalyzer,
// WeightCg6000 <grams>, WeightHv60Kgv <kg>, Rfid, HdmiTester, Pic, Barcode <labels...> (port: the
// far end of a pseudo-terminal pair), or Keyence <TCP port> <labels...>.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Instruments
{
    public static class Program
    {
        public static IDisposable Start(string device, string port, params string[] state)
        {
            decimal load = state.Length == 0 || device.StartsWith("B") || device.StartsWith("K") ? 12.345m : decimal.Parse(state[0], CultureInfo.InvariantCulture);
            switch (device)
            {
                case "FanTester": return new FanTester(port);
                case "GroundBondTester":
                case "ElectricalSafetyMultiAnalyzer": return new Scpi(port, device);
                case "WeightCg6000": return new Scale(port, true, load);
                case "WeightHv60Kgv": return new Scale(port, false, load);
                case "Rfid": return new Rfid(port);
                case "HdmiTester": return new HdmiTester(port);
                case "Pic": return new Pic(port);
                case "Barcode": return new SerialBarcodeReader(port, state);
                case "Keyence": return new KeyenceReader(int.Parse(port), state);
                default: throw new ArgumentException("Unknown device: " + device);
            }
        }

        public static void Main(string[] args)
        {
            using (Start(args[0], args[1], args.Skip(2).ToArray()))
            {
                Console.WriteLine(args[0] + " on " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
