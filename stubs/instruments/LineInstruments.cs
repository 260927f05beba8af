// Stands in for the line instruments of the jig: the fan tester's ADC shell, the ground-bond
// tester and the electrical safety multi-analyzer (SCPI), and the CG-6000 and HV-60KGV scales.
// Every answer is computed from the command and the instrument's own state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Instruments
{
    /// <summary>Fan tester: "adc read N" echoes the line, then the reading of channel N and the "\r>" prompt.</summary>
    public sealed class FanTester : LineInstrument
    {
        private int reads;

        public FanTester(string portName) : base(portName) { }

        /// <summary>Reading of channel 0; channel N reads 100 * N more. Each read wanders by 0..4.</summary>
        public int Level { get; set; } = 1000;

        protected override void Answer(string line)
        {
            var m = Regex.Match(line, @"^adc read (\d+)$");
            Send(line + "\r\n" + (m.Success ? (Level + 100 * int.Parse(m.Groups[1].Value) + reads++ % 5).ToString() : "unknown command") + "\r>");
        }
    }

    /// <summary>
    /// SCPI tester (ground bond and safety analyzer): remote state (SYST:COMM:RLST), limits of the
    /// measured resistance (CALC:LIM:LOW/UPP), a test started by INIT:TEST whose condition
    /// STAT:OPER:TEST:COND? gives (1 pass, 2 low fail, 4 high fail, 256 ready: not run in LOCal),
    /// and the result fields chosen by RES:FORM read by RES?. Only queries are answered.
    /// </summary>
    public sealed class Scpi : LineInstrument
    {
        private readonly string name;
        private string remote = "LOC";
        private decimal low = 0m, upper = 0.1m;
        private int condition = 256, step;
        private string[] form = { "STEP", "JUDG", "RES" };

        public Scpi(string portName, string name) : base(portName) { this.name = name; }

        /// <summary>Resistance the next test measures, in ohms.</summary>
        public decimal Resistance { get; set; } = 0.05m;

        protected override void Answer(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 2);
            string head = parts[0].ToUpperInvariant(), arg = parts.Length > 1 ? parts[1] : "";
            switch (head)
            {
                case "*IDN?": Reply(name + ",STANDIN,0,1.00"); break;
                case "SYST:COMM:RLST": remote = arg.ToUpperInvariant(); break;
                case "SYST:COMM:RLST?": Reply(remote); break;
                case "CALC:LIM:LOW": low = decimal.Parse(arg, CultureInfo.InvariantCulture); break;
                case "CALC:LIM:UPP": upper = decimal.Parse(arg, CultureInfo.InvariantCulture); break;
                case "TRIG:TEST:SOUR": break;
                case "INIT:TEST":
                    step++;
                    condition = remote != "REM" ? 256 : Resistance < low ? 2 : Resistance > upper ? 4 : 1;
                    break;
                case "STAT:OPER:TEST:COND?": Reply(condition.ToString()); break;
                case "RES:FORM": form = arg.Split(','); break;
                case "RES?": Reply(string.Join(",", form.Select(Field))); break;
                default: if (head.EndsWith("?")) Reply("-113,\"Undefined header\""); break;
            }
        }

        private string Field(string item)
        {
            switch (new string(item.TakeWhile(char.IsUpper).ToArray()))
            {
                case "STEP": return step.ToString();
                case "FUNC": return "GB";
                case "DATE": return "\"" + DateTimeOffset.Now.ToString("d MMM yyyy HH':'mm':'ss zzz", CultureInfo.InvariantCulture) + "\"";
                case "JUDG": return condition == 1 ? "PASS" : condition == 2 ? "LFAIL" : condition == 4 ? "UFAIL" : "NONE";
                case "VOLT": return "6.000E+00";
                case "CURR": return (6m / Resistance).ToString("0.000E+00", CultureInfo.InvariantCulture);
                case "RES": return Resistance.ToString("0.000E+00", CultureInfo.InvariantCulture);
                case "CRE": return "0.000E+00";
                case "CIM": return "0.000E+00";
                case "ETIM": return "1.0";
                default: return "";
            }
        }

        private void Reply(string text) => Send(text + "\r\n");
    }

    /// <summary>
    /// Scale: a reading request answers the load on the pan, unstable on the first read after the
    /// load changed, stable after. CG-6000: "O8" gives ACK "+0012.345 GS " CRLF (unit " G", status
    /// S/U). HV-60KGV: "Q" gives "ST,+0012.345 kg" CRLF (status ST/US).
    /// </summary>
    public sealed class Scale : LineInstrument
    {
        private readonly bool cg6000;
        private decimal load;
        private bool settled;

        public Scale(string portName, bool cg6000, decimal load) : base(portName) { this.cg6000 = cg6000; Load = load; }

        public decimal Load
        {
            get => load;
            set { load = value; settled = false; }
        }

        protected override void Answer(string line)
        {
            if (line != (cg6000 ? "O8" : "Q")) return;
            string value = (load < 0 ? "-" : "+") + Math.Abs(load).ToString("0000.000", CultureInfo.InvariantCulture);
            Send(cg6000 ? "\u0006" + value + " G" + (settled ? "S " : "U ") + "\r\n" : (settled ? "ST," : "US,") + value + " kg\r\n");
            settled = true;
        }
    }
}
