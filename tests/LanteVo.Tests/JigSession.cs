using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the program's static state and the files in the output folder, so they run one
// at a time in one collection.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanteVo.Tests
{
    [CollectionDefinition("LanteVo")]
    public sealed class LanteVoCollection
    {
    }

    /// <summary>
    /// Runs the main window as JigMain does (JigForm.CreateInstance, then Application.Run on an STA
    /// thread) in the output folder, where LanteVo.exe and its data/ folder are, and reaches its
    /// controls and dialogs from the test thread. Every wait has a time limit.
    /// </summary>
    internal sealed class JigSession : IDisposable
    {
        public const int TimeoutMs = 30000;

        private readonly Thread uiThread;

        public JigSession()
        {
            Environment.CurrentDirectory = Folder;
            uiThread = new Thread(() =>
            {
                JigForm.CreateInstance();
                Form = JigForm.Instance;
                Application.Run(Form);
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();
            Until(() => Form != null && Form.IsHandleCreated, "main window");
        }

        public static string Folder => AppDomain.CurrentDomain.BaseDirectory;

        public JigForm Form { get; private set; }

        public bool IsRunning => uiThread.IsAlive;

        /// <summary>
        /// The counts the controller keeps. The labels show them on the next change of state, and a
        /// cycle of the shipped sequence can start and end between two refreshes of the window.
        /// </summary>
        public JigController.WholeInformation Whole => ((JigManager)typeof(JigForm).GetField("jigManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form)).GetWholeInformation;

        public static void Until(Func<bool> condition, string what, int timeoutMs = TimeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                {
                    throw new TimeoutException("Timed out waiting for " + what + ".");
                }
                Thread.Sleep(20);
            }
        }

        public T Ui<T>(Func<T> func) => (T)Form.Invoke(func);

        public void Ui(Action action) => Form.Invoke(action);

        /// <summary>
        /// Queues the action on the UI thread without waiting, for clicks that open modal forms.
        /// </summary>
        public void Post(Action action) => Form.BeginInvoke(action);

        public T Control<T>(string name) where T : Control => Ui(() => (T)Form.Controls.Find(name, true).Single());

        public string Text(string controlName) => Ui(() => Form.Controls.Find(controlName, true).Single().Text);

        public ToolStripMenuItem MenuItem(string name)
        {
            return Ui(() =>
            {
                var menu = (MenuStrip)Form.Controls.Find("menuStripMain", true).Single();
                return menu.Items.OfType<ToolStripMenuItem>().SelectMany(Flatten).Single(i => i.Name == name);
            });
        }

        private static System.Collections.Generic.IEnumerable<ToolStripMenuItem> Flatten(ToolStripMenuItem item)
        {
            return new[] { item }.Concat(item.DropDownItems.OfType<ToolStripMenuItem>().SelectMany(Flatten));
        }

        public void Click(ToolStripMenuItem item) => Post(() => item.PerformClick());

        public void Click(string buttonName) => Post(() => ((Button)Form.Controls.Find(buttonName, true).Single()).PerformClick());

        /// <summary>
        /// Waits for an open form of type T that matches.
        /// </summary>
        public T WaitForm<T>(Func<T, bool> match = null, int timeoutMs = TimeoutMs) where T : Form
        {
            T found = null;
            Until(() =>
            {
                found = Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f))));
                return found != null;
            }, typeof(T).Name, timeoutMs);
            return found;
        }

        public bool IsOpen<T>() where T : Form => Ui(() => Application.OpenForms.OfType<T>().Any(f => f.Visible));

        public static string MessageOf(JigDialogMessage dialog) => dialog.Controls.Find("MessageLabel", true).Single().Text;

        public JigDialogMessage WaitDialog(string part, int timeoutMs = TimeoutMs) => WaitForm<JigDialogMessage>(d => MessageOf(d).Contains(part), timeoutMs);

        /// <summary>
        /// Presses the dialog's button that carries the text.
        /// </summary>
        public void Answer(Form dialog, string button)
        {
            Post(() => MainWindowTests.Descendants(dialog).OfType<Button>().Single(b => b.Visible && b.Text == button).PerformClick());
            Until(() => IsClosed(dialog), "dialog to close");
        }

        /// <summary>
        /// Sends a key to the control the way a key press reaches it.
        /// </summary>
        public void Key(Control control, Keys key)
        {
            var onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
            Post(() => onKeyDown.Invoke(control, new object[] { new KeyEventArgs(key) }));
        }

        /// <summary>
        /// Types into the open keyboard input form and presses Return.
        /// </summary>
        public void Type(JigKeyboardInputForm form, string text)
        {
            var box = Ui(() => form.Controls.OfType<TextBox>().Single());
            Ui(() => box.Text = text);
            Key(box, Keys.Return);
            Until(() => IsClosed(form), "keyboard input to close");
        }

        /// <summary>
        /// A form is closed once it is hidden, or once the main window itself is gone.
        /// </summary>
        private bool IsClosed(Form form)
        {
            try
            {
                return !Ui(() => form.Visible);
            }
            catch (Exception e) when (e is InvalidOperationException || e is ObjectDisposedException)
            {
                return true;
            }
        }

        /// <summary>
        /// File > Exit, answered Yes: the window closes and its thread ends.
        /// </summary>
        public void Exit()
        {
            Click(MenuItem("exitXToolStripMenuItem"));
            Answer(WaitDialog("Exit the application."), "Yes");
            Assert.True(uiThread.Join(TimeoutMs), "The main window did not close.");
        }

        public void Dispose()
        {
            if (!uiThread.IsAlive)
            {
                return;
            }
            try
            {
                // A cycle still running when the domain unloads can take Mono's timer thread down
                // with the test host, so the program is first left to come to rest at a dialog.
                try
                {
                    Until(() => Ui(() => Application.OpenForms.OfType<Form>().Any(f => f != Form && f.Visible)), "a dialog", 10000);
                }
                catch (TimeoutException)
                {
                }

                // Answers whatever dialog is left, then exits as a user would.
                foreach (var dialog in Ui(() => Application.OpenForms.OfType<JigDialogMessage>().Where(d => d.Visible).ToArray()))
                {
                    var no = Ui(() => dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Visible && (b.Text == "No" || b.Text == "OK")));
                    if (no != null)
                    {
                        Answer(dialog, no.Text);
                    }
                }
                Exit();
            }
            catch
            {
                // What is left ends with the domain the test runs in.
            }
        }
    }
}
