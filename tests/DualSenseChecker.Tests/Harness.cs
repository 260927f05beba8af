using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DualSense_Checker;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DualSenseChecker.Tests
{
    /// <summary>The controller stand-in's control functions (stubs/dualsense).</summary>
    internal static class Stub
    {
        private const string LIB = "libdualsense_stub.so";

        [DllImport(LIB)] public static extern void DsStub_SetPresent(int present);
        [DllImport(LIB)] private static extern int DsStub_SentReportCount();
        [DllImport(LIB)] private static extern int DsStub_GetSentReport(int index, byte[] buf, int size, out int kind);

        public static int Count => DsStub_SentReportCount();

        /// <summary>Output reports (kind 0) or set-feature reports (kind 1) received since <paramref name="from"/>.</summary>
        public static List<byte[]> Sent(int from, int kind)
        {
            List<byte[]> list = new List<byte[]>();
            for (int i = from; i < Count; i++)
            {
                byte[] buf = new byte[64];
                int len = DsStub_GetSentReport(i, buf, buf.Length, out int k);
                // A length of zero or less is skipped along with reports of the other kind.
                if (len > 0 && k == kind)
                {
                    // Trims the 64-byte buffer to the length actually copied.
                    Array.Resize(ref buf, len);
                    list.Add(buf);
                }
            }
            return list;
        }
    }

    /// <summary>An X display for Windows Forms: the one given, or a private Xvfb.</summary>
    public sealed class DisplayFixture : IDisposable
    {
        private readonly Process m_xvfb;

        /// <summary>
        /// When DISPLAY is already set, m_xvfb stays null and Dispose does nothing.
        /// </summary>
        public DisplayFixture()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                return;
            }
            // -displayfd: Xvfb picks a free display and prints its number
            m_xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1600x1200x24 -nolisten tcp")
                                   { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Stderr is drained into an empty handler so a full pipe cannot stall Xvfb.
            m_xvfb.ErrorDataReceived += (s, e) => { };
            m_xvfb.BeginErrorReadLine();
            Task<string> line = m_xvfb.StandardOutput.ReadLineAsync();
            // The first stdout line is the display number; it must be in DISPLAY before any form
            // is created in this collection.
            Assert.True(line.Wait(10000), "Xvfb did not start");
            Environment.SetEnvironmentVariable("DISPLAY", ":" + line.Result.Trim());
        }

        public void Dispose()
        {
            if (m_xvfb != null && !m_xvfb.HasExited)
            {
                m_xvfb.Kill();
            }
        }
    }

    [CollectionDefinition("Controller")]
    public class ControllerCollection : ICollectionFixture<DisplayFixture> { }

    /// <summary>The program's main window, shown and connected to the stand-in as a user starts it.</summary>
    internal sealed class App : IDisposable
    {
        public readonly MainForm Form;

        /// <summary>
        /// Presence is set before the form is built so its first device search finds the
        /// controller.
        /// </summary>
        public App()
        {
            Stub.DsStub_SetPresent(1);
            Form = new MainForm();
            Form.Show();
            Assert.True(PumpUntil(() => Dev.ConnectingFlag, 10000), "controller not connected");
        }

        /// <summary>
        /// Reflection on private names: a renamed field makes GetField return null and the call
        /// throw.
        /// </summary>
        public DeviceCtrl Dev => Field<DeviceCtrl>("m_devCtrl");

        public T Field<T>(string name) =>
            (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        /// <summary>Runs an event handler of the form, as the control would.</summary>
        public void Click(string handler) =>
            typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { Form, EventArgs.Empty });

        /// <summary>Types into a text box (raises its TextChanged handler).</summary>
        public void Type(string textBox, string text) => Field<TextBox>(textBox).Text = text;

        /// <summary>The output reports the last action sent.</summary>
        public List<byte[]> Outputs(int from) => Stub.Sent(from, 0);

        /// <summary>
        /// The form belongs to the test thread, so its handlers and timers only run while this loop
        /// calls DoEvents; the 5 ms sleep keeps it from spinning. Returns false once timeoutMs
        /// passes with the condition still false.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>
        /// The condition is never true, so this always pumps for the full time and its result means
        /// nothing.
        /// </summary>
        public static void Pump(int ms) => PumpUntil(() => false, ms);

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
