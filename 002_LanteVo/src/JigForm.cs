/*
 * Drives the main window of an inspection jig. JigManager does the work, and the form polls its
 * status and redraws. Load runs jigManager.Setup and SetupGui, posts jigManager.Run, and starts
 * MainUpdate, an endless loop on the UI thread. Each pass calls UpdateData to detect changes and
 * UpdateUI to redraw. Change detection compares snapshots of the manager's state, job ids and the
 * shared traceability list with copies held in fields, and sets isChangedStatus for the next
 * UpdateUI. Public methods let other threads show dialogs through Invoke and edit the traceability
 * list that the loop then renders; closing is gated by isForceExit.
 */
using LanteVo.Common;
using LanteVo.Common.Log;
using LanteVo.Forms.Traceability;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanteVo
{
    #region JigForm

    public partial class JigForm : Form
    {  
        #region PrivateConst
        /// <summary>
        /// Passphrase compared with the masked keyboard input in ToggleDeveloperMode; a match
        /// unlocks the Tools menu and the Reload entry.
        /// </summary>
        private const string DeveloperPass = "DEVELOPER_PASS_PLACEHOLDER";

        /// <summary>
        /// Layout margins in pixels used by SetupGui; OffsetWidthStart is also used for vertical
        /// gaps, such as group box heights and positions.
        /// </summary>
        private const int OffsetWidthStart = 10;
        private const int OffsetWidthEnd = 20;
        private const int OffsetHeight = 20;
        /// <summary>
        /// Top offset for StatusDisplay and TabControl, and also the amount subtracted from the
        /// client width to get tempX.
        /// </summary>
        private const int StatusDisplayOffsetHeight = 30;
        /// <summary>
        /// UpdateUI refreshes the elapsed-time label and the log box once this much time has passed
        /// since the last refresh, even without a detected change.
        /// </summary>
        private const int RefreshUiIntervalTimeMs = 500;
        /// <summary>
        /// Interval for one step of the "Connecting" dot animation; with MaxSubNameFrame 5 the
        /// cycle runs 0 to 5 dots, six steps, about 3 seconds.
        /// </summary>
        private const int SubNameFrameIntervalTime = 500;
        private const int MaxSubNameFrame = 5;
        /// <summary>
        /// Point size for error text in labelMainJobDisplay, and for the font created in
        /// CreateJobTreeView.
        /// </summary>
        private const float ErrorInfoFontSize = 12.0f;
        #endregion

        #region PrivateField

        #region File instance
        /// <summary>
        /// Runs setup, the sequence, status and exit; created in the constructor and polled on
        /// every loop pass.
        /// </summary>
        private JigManager jigManager;
        #endregion

        #region Boolean
        /// <summary>
        /// Last state seen by DetectChangeStatus; a mismatch with the manager's state sets
        /// isChangedStatus and starts or stops the CONNECT animation timer.
        /// </summary>
        private JigController.Status.STATE nowStatus;
        /// <summary>
        /// One root node per main process, built by CreateJobTreeView; RefreshJobTreeView indexes
        /// it by process position, so it must be rebuilt whenever the process list changes.
        /// </summary>
        private TreeNode[] treeNodeRoot;
        /// <summary>
        /// Set by DetectChangeStatus and cleared by UpdateUI after the full redraw; it alone
        /// triggers the tree, traceability, counter and progress refreshes.
        /// </summary>
        private bool isChangedStatus = false;
        /// <summary>
        /// Once true, Load exits at once and FormClosing lets the close proceed without asking; it
        /// is set right before the Application.Exit calls in this class.
        /// </summary>
        private bool isForceExit = false;
        #endregion
        #region NumberWidthFormat
        /// <summary>
        /// Number of sub jobs per main process, by index, filled by CreateJobTreeView.
        /// </summary>
        private int[] totalSubJob;

        /// <summary>
        /// Sum of all sub jobs over all main processes; the denominator of the progress percentage.
        /// </summary>
        private int totalJob = 0;
        /// <summary>
        /// Splitter position of the log split container computed in SetupGui; restored when log
        /// monitoring is turned off.
        /// </summary>
        private int defaultSplitDistance;
        /// <summary>
        /// Number of dots after "Connecting", advanced by ControlFrameChange.
        /// </summary>
        private int frameCounter = 0;
        #endregion

        #region String
        /// <summary>
        /// Main job label size left by SetupGui; RefreshLabelMainJob resets the font to it every
        /// pass, since the error case switches to ErrorInfoFontSize.
        /// </summary>
        private float mainJobDefaultFontSize;

        #endregion

        #region Class instance
        /// <summary>
        /// Non-modal dialog opened by OpenAutoDialog; while it is non-null, further OpenAutoDialog
        /// calls show nothing until CloseAutoDialog clears it.
        /// </summary>
        private JigDialogMessage autoDialog;
        /// <summary>
        /// Kept in a field so KeyboardInput can read the typed text after the dialog has closed.
        /// </summary>
        private JigKeyboardInputForm keyboardInputForm;
        private JigPasswordLockForm passwordLockForm;
        /// <summary>
        /// Background color saved when developer mode is entered and restored when it is left.
        /// </summary>
        private Color defaultFormColor;
        private bool developerMode;
        #endregion
        #endregion

        /// <summary>
        /// Single shared form instance; CreateInstance must run before callers use it, and
        /// FormClosing itself shows a dialog through it.
        /// </summary>
        public static JigForm Instance { get; private set; }
        public static void CreateInstance() => Instance = new JigForm();

        /// <summary>
        /// Rebuilds the info lists and the job tree on the UI thread; Invoke blocks the caller
        /// until both steps are done.
        /// </summary>
        public void ResetUI()
        {
            Invoke((Action)(() =>
            {
                StartData();
                StartUI();
            }));
        }

        /// <summary>
        /// Shows Start and hides Stop; both buttons sit at the same spot in the window, so this
        /// swaps one for the other.
        /// </summary>
        public void EnableRestart()
        {
            Invoke((Action)(() =>
            {
                StartButton.Visible = true;
                StopButton.Visible = false;
            }));
        }  

        /// <summary>
        /// Shows Stop in place of Start, for use while a run can be stopped.
        /// </summary>
        public void EnableStop()
        {
            Invoke((Action)(() =>
            {
                StartButton.Visible = false;
                StopButton.Visible = true;
            }));
        }

        /// <summary>
        /// Hides both buttons, so the operator can neither start nor stop from the window.
        /// </summary>
        public void DisenableStartStopButton()
        {
            Invoke((Action)(() =>
            {
                StartButton.Visible = false;
                StopButton.Visible = false;
            }));
        }

        /// <summary>
        /// Shows a non-modal message dialog centred on the jig and returns at once. A sound given
        /// in se starts looping before the check, even when a dialog is already open and the new
        /// one is skipped.
        /// </summary>
        public void OpenAutoDialog(string text, string title = "", MessageBoxIcon icon = MessageBoxIcon.None, Color backColor = new Color(), int fontSize = 9, JigSound.SE? se = null)
        {

            if (se != null)
            {
                jigSound.PlayLoopSound((JigSound.SE)se);
            }

            Invoke((Action)(() =>
            {
                // The check runs on the UI thread, so calls from several threads are serialized
                // and cannot both create a dialog.
                if (autoDialog != null)
                {
                    return;
                }
                autoDialog = new JigDialogMessage();
                autoDialog.Show(text, title, icon, backColor, fontSize, JigDialogMessage.DialogLocation.JigCenter);
            }));
        }

        /// <summary>
        /// Replaces the text of the open auto dialog; with none open it does nothing.
        /// </summary>
        public void UpdateAutoDialogMessage(string message)
        {
            Invoke((Action)(() =>
            {
                if (autoDialog == null)
                {
                    return;
                }
                autoDialog.UpdateMessage(message);
            }));
        }

        /// <summary>
        /// Stops any looping sound before closing, so the sound stops even when no dialog is open.
        /// </summary>
        public void CloseAutoDialog()
        {
            jigSound.StopSound();
            Invoke((Action)(() =>
            {
                if (autoDialog == null)
                {
                    return;
                }
                // Clearing the field lets the next OpenAutoDialog show a new dialog.
                autoDialog.Close();
                autoDialog = null;
            }));
        }

        /// <summary>
        /// Shows a modal dialog on the UI thread and returns the button the user chose; an optional
        /// sound loops until the dialog closes.
        /// </summary>
        public async Task<DialogResult> ModalDialogAsync(string text, string title = "", MessageBoxButtons button = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, Color backColor = new Color(), int fontSize = 9, JigSound.SE? se = null)
        {
            if (se != null)
            {
                jigSound.PlayLoopSound((JigSound.SE)se);
            }

            DialogResult? result = null;
            // Invoke blocks the calling thread until ShowDialog returns, and the loop then waits
            // for result before the sound is stopped.
            Invoke((Action)(() =>
            {
                JigDialogMessage dialog = new JigDialogMessage();
                result = dialog.ShowDialog(text, title, button, icon, backColor, fontSize, JigDialogMessage.DialogLocation.JigCenter);
            }));
            while (result == null)
            {
                await Task.Delay(1);
            }

            jigSound.StopSound();
            return (DialogResult)result;
        }

        /// <summary>
        /// Blocking form of ModalDialogAsync for callers that are not async; it sleeps in 1 ms
        /// steps instead of awaiting.
        /// </summary>
        public DialogResult ModalDialog(string text, string title = "", MessageBoxButtons button = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, Color backColor = new Color(), int fontSize = 9, JigSound.SE? se = null)
        {
            if (se != null)
            {
                jigSound.PlayLoopSound((JigSound.SE)se);
            }

            DialogResult? result = null;
            Invoke((Action)(() =>
            {
                JigDialogMessage dialog = new JigDialogMessage();
                result = dialog.ShowDialog(text, title, button, icon, backColor, fontSize, JigDialogMessage.DialogLocation.JigCenter);
            }));
            while (result == null)
            {
                System.Threading.Thread.Sleep(1);
            }

            jigSound.StopSound();
            return (DialogResult)result;
        }

        /// <summary>
        /// Shows the on-screen keyboard dialog on the UI thread and returns the typed text read
        /// from the form after it closes; isPasswordChar masks input and initText pre-fills it.
        /// </summary>
        public string KeyboardInput(bool isPasswordChar = false, string title = "", Color backColor = new Color(), string initText="")
        {
            DialogResult? result = null;
            Invoke((Action)(() =>
            {

                keyboardInputForm = new JigKeyboardInputForm(isPasswordChar, title, backColor, initText);
                result = keyboardInputForm.ShowDialog();
            }));
            while (result == null)
            {
                System.Threading.Thread.Sleep(1);
            }

            return keyboardInputForm.KeyboardInput;
        }

        /// <summary>
        /// Shows the lock form with the error detail and the password that unlocks it, and returns
        /// its dialog result. A JigCustomException passes through unchanged; any other exception is
        /// wrapped in one.
        /// </summary>
        public DialogResult PasswordLock(string errorDetail,string unlockPassword = "UNLOCK_PASSWORD_PLACEHOLDER")
        {
            try
            {
                DialogResult? result = null;
                Invoke((Action)(() =>
                {
                    passwordLockForm = new JigPasswordLockForm(unlockPassword, errorDetail);
                    result = passwordLockForm.ShowDialog();
                }));
                while (result == null)
                {
                    System.Threading.Thread.Sleep(1);
                }

                return (DialogResult)result;
            }
            catch(JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
        /// <summary>
        /// Lets the user choose a save path, starting in the current directory with fileName
        /// pre-filled; returns the full chosen path, or an empty string when cancelled.
        /// </summary>
        public async Task<string> SaveFileDialogAsync(string fileName = "mapps_save.txt")
        {
            try
            {
                DialogResult? result;
                string saveFileName = string.Empty;
                // The dialog object is built on the calling thread and only shown on the UI thread
                // inside Invoke.
                var saveDiaglog = new SaveFileDialog();
                saveDiaglog.InitialDirectory = System.Environment.CurrentDirectory;
                saveDiaglog.FileName = fileName;
                saveDiaglog.Filter = "All files(*.*)|*.*";
                saveDiaglog.FilterIndex = 1;
                result = null;
                Invoke((Action)(() =>
                {
                    result = saveDiaglog.ShowDialog();
                    // Only an OK result copies the file name; a cancel leaves the empty string.
                    if (result == DialogResult.OK)
                    {
                        saveFileName = saveDiaglog.FileName;
                    }
                }));
                while (result == null)
                {
                    await Task.Delay(1);
                }
                return saveFileName;
            }
            catch(JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }


        }
     
        /// <summary>
        /// Same flow as SaveFileDialogAsync, for picking an existing file; a cancel gives an empty
        /// string.
        /// </summary>
        public async Task<string> OpenFileDialogAsync(string fileName = "mapps_save.txt")
        {
            try
            {
                DialogResult? result;
                string openFileName = string.Empty;
                OpenFileDialog openDiaglog = new OpenFileDialog();
                openDiaglog.InitialDirectory = System.Environment.CurrentDirectory;
                openDiaglog.FileName = fileName;
                openDiaglog.Filter = "All files(*.*)|*.*";
                openDiaglog.FilterIndex = 1;
                result = null;
                Invoke((Action)(() =>
                {
                    result = openDiaglog.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        openFileName = openDiaglog.FileName;
                    }
                }));
                while (result == null)
                {
                    await Task.Delay(1);
                }
                return openFileName;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }


        }
        /// <summary>
        /// Opens the setting form for the given barcode command and page modally on the UI thread
        /// and returns its result; other exceptions are wrapped like the file dialogs.
        /// </summary>
        public async Task<DialogResult> OpenTraceabilityDialogAsync(IBarcodeCommand barcode, JigSettingForm.Page page)
        {
            try
            {
                DialogResult? result;
                var dialog = new JigSettingForm(barcode, page);
                result = null;
                Invoke((Action)(() =>
                {
                    result =  dialog.ShowDialog();
                }));
                while (result == null)
                {
                    await Task.Delay(1);
                }
                return (DialogResult)result;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }


        }

        /// <summary>
        /// Sets a traceability entry to value with Normal status. The first entry with the same key
        /// is replaced in place, keeping its position; otherwise a new entry is appended.
        /// DetectChangeStatus picks up the change on its next pass.
        /// </summary>
        public void TraceabilityAdd(string key, string value)
        {
            var elem = new TraceabilityViewer() { Value = value, Status = TraceabilityViewer.State.Normal};
            // Data holds (key, viewer) tuples in display order; Item1 is the key and Item2 the
            // viewer.
            var elems = JigStoreCmdResponse.Common.TraceabilityForViewerList.Data.Where(item => item.Item1 == key);
            if (elems.Count() > 0)
            {
                var selectElem = JigStoreCmdResponse.Common.TraceabilityForViewerList.Data.IndexOf(elems.First());
                // A new tuple with a new viewer is stored rather than changing the old viewer.
                JigStoreCmdResponse.Common.TraceabilityForViewerList.Data[selectElem] = (key, elem);
            }
            else
            {
                JigStoreCmdResponse.Common.TraceabilityForViewerList.Data.Add((key, elem));
            }
        }

        /// <summary>
        /// Moves the selection past key: the key's entry becomes Normal and the next entry Select,
        /// both keeping their values. For A, B, C, TraceabilityNext("B") leaves B Normal and C
        /// Select, while TraceabilityNext("C") marks C itself Select. An unknown key changes
        /// nothing.
        /// </summary>
        public void TraceabilityNext(string key)
        {
            var elems = JigStoreCmdResponse.Common.TraceabilityForViewerList.Data.Where(item => item.Item1 == key);
            if (elems.Count() > 0)
            {
                var selectElem = JigStoreCmdResponse.Common.TraceabilityForViewerList.Data.IndexOf(elems.First());
                // True when key is not the last entry.
                if (JigStoreCmdResponse.Common.TraceabilityForViewerList.Data.Count > selectElem + 1)
                {
                    var normalElem = new TraceabilityViewer() { Value = elems.First().Item2.Value, Status = TraceabilityViewer.State.Normal };
                    JigStoreCmdResponse.Common.TraceabilityForViewerList.Data[selectElem] = (key, normalElem);

                    var nextElem = JigStoreCmdResponse.Common.TraceabilityForViewerList.Data[selectElem + 1];
                    var selectNextElem = new TraceabilityViewer() { Value = nextElem.Item2.Value, Status = TraceabilityViewer.State.Select };
                    JigStoreCmdResponse.Common.TraceabilityForViewerList.Data[selectElem + 1] = (nextElem.Item1, selectNextElem);
                }
                else
                {
                    var test = new TraceabilityViewer() { Value = elems.First().Item2.Value, Status = TraceabilityViewer.State.Select };
                    JigStoreCmdResponse.Common.TraceabilityForViewerList.Data[selectElem] = (key, test);
                }
            }
        }

        /// <summary>
        /// Marks key's entry as Error, keeping its value; RefreshTraceabilityDisplay then selects
        /// that row in red. An unknown key changes nothing.
        /// </summary>
        public void TraceabilityError(string key)
        {
            var elems = JigStoreCmdResponse.Common.TraceabilityForViewerList.Data.Where(item => item.Item1 == key);
            if (elems.Count() > 0)
            {
                var selectElem = JigStoreCmdResponse.Common.TraceabilityForViewerList.Data.IndexOf(elems.First());
                var errorElem = new TraceabilityViewer() { Value = elems.First().Item2.Value, Status = TraceabilityViewer.State.Error };
                JigStoreCmdResponse.Common.TraceabilityForViewerList.Data[selectElem] = (key, errorElem);
            }
        }
        /// <summary>
        /// Sets the label beside the traceability grid, on the UI thread through Invoke.
        /// </summary>
        public void DisplaySerialExp(string value)
        {
            Invoke((Action)(() =>
            {
                SerialExp.Text = value;
            }));
        }
        /// <summary>
        /// Handles F11 and F12 pressed without modifiers before the focused control sees them;
        /// other keys, and F11 when the log opens, go to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // KeyCode strips the modifier bits, so Ctrl+F11 still gives F11 here, while the
            // Modifiers test below rejects it.
            Keys keyCode = keyData & Keys.KeyCode;

            if ((keyData & Keys.Modifiers) == Keys.None)
            {
                if (keyCode == Keys.F11)
                {
                    // F11 opens the developer log; on failure an error dialog is shown, a warning
                    // logged and the key marked handled.
                    if (!DevLog.Instance.OpenFile(jigManager.GetNowStatus.IsFilnalized))
                    {
                        var message = "Dev Log File not exist";
                        ModalDialog(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        JigLogManager.Instance.SetWarnAsync(message);
                        return true;
                    }
                }
                else if (keyCode == Keys.F12)
                {
                    // F12 toggles developer mode only in a develop build; otherwise it falls
                    // through to the base handler.
                    if (JigConfigSetting.IsDevelop)
                    {
                        ToggleDeveloperMode();
                        return true;
                    }
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Switches developer mode. Leaving needs no input; entering needs the passphrase typed in
        /// a masked keyboard dialog. The mode enables the Tools menu, shows Firewall Setup and
        /// Reload, and paints the form dark red.
        /// </summary>
        private void ToggleDeveloperMode()
        {
            if (developerMode)
            {
                developerMode = false;
                toolsToolStripMenuItem.Enabled = false;
                FirewallSetupToolStripMenuItem.Visible = false;
                ReloadToolStripMenuItem.Visible = false;
                BackColor = defaultFormColor;
                // The serial box is borderless, so its background follows the form color.
                BoardIdTextBox.BackColor = BackColor;
                return;
            }
            JigKeyboardInputForm keyboardInputForm = new JigKeyboardInputForm(true,"Input Pass Phrase",Color.IndianRed,"");
            keyboardInputForm.ShowDialog();
            // A wrong or empty input leaves the mode off and nothing changed.
            if (keyboardInputForm.KeyboardInput == DeveloperPass)
            {
                developerMode = true;
                toolsToolStripMenuItem.Enabled = true;
                FirewallSetupToolStripMenuItem.Visible = true;
                ReloadToolStripMenuItem.Visible = true;
                // Saved before repainting, so leaving the mode restores the color in use before.
                defaultFormColor = BackColor;
                BackColor = Color.DarkRed;
                BoardIdTextBox.BackColor = BackColor;
            }
            return;
        }

        /// <summary>
        /// Builds the controls, creates the manager and fixes which container holds each control;
        /// the developer-only menu entries start disabled or hidden.
        /// </summary>
        public JigForm()
        {
            InitializeComponent();

            jigManager = new JigManager();

            #region ControlParent

            // Setting Parent moves each control into the named panel or group box, so the
            // Locations set in SetupGui are relative to that container.
            TabControl.Parent = JigFormSplitContainer.Panel1;
            LogDisplayTextBox.Parent = JigFormSplitContainer.Panel2;

            BoardIdGroupBox.Parent = InfoSplitContainer.Panel1;
            ElapsedTimeGroupBox.Parent = InfoSplitContainer.Panel1;
            PassCountGroupBox.Parent = InfoSplitContainer.Panel2;
            FailCountGroupBox.Parent = InfoSplitContainer.Panel2;

            BoardIdTextBox.Parent = BoardIdGroupBox;

          

            labelTotalTime.Parent = ElapsedTimeGroupBox;

            PassCountLabel.Parent = PassCountGroupBox;
            FailCountLabel.Parent = FailCountGroupBox;

            #endregion

            // Kept off until ToggleDeveloperMode unlocks them.
            toolsToolStripMenuItem.Enabled = false;
            FirewallSetupToolStripMenuItem.Visible = false;
            ReloadToolStripMenuItem.Visible = false;
        }

        #region MainFunction
        /// <summary>
        /// Sets up the manager and the layout, then starts the sequence and the UI loop. Any setup
        /// failure shows the error code and message and exits the application.
        /// </summary>
        private void JigForm_Load(object sender, EventArgs e)
        {
            // After a forced exit the application closes at once instead of running setup again.
            if (isForceExit)
            {
                Application.Exit();
                return;
            }

            try
            {
                try
                {
                    // Each inner catch adds the failing step to the exception text, so the outer
                    // handler reports whether the manager or the GUI setup failed; other
                    // exceptions are wrapped first.
                    jigManager.Setup();
                }
                catch (JigCustomException cs)//JigCustomExceptionが補足されたが、やることは同じなので後処理
                {
                    cs.AddMessage("Info : SetupJigManager failed during JigForm loaded. \n");
                    throw;
                }
                catch (Exception cs)
                {
                    //ここまで来ないとは思うが、念のために
                        JigCustomException cs2 = new JigCustomException(cs);
                    cs2.AddMessage("Info : SetupJigManager failed during JigForm loaded. \n");
                    throw cs2;
                }

                try
                {
                    SetupGui();
                }
                catch (JigCustomException cs)//JigCustomExceptionが補足されたが、やることは同じなので後処理
                {
                    cs.AddMessage("Info : SetUpGUI failed during JigForm loaded. \n");
                    throw;
                }
                catch(Exception cs)
                {
                    //ここまで来ないとは思うが、念のために
                        JigCustomException cs2 = new JigCustomException(cs);
                    cs2.AddMessage("Info : SetUpGUI failed during JigForm loaded. \n");
                    throw cs2;
                }
            }
            catch(JigCustomException cs)
            {
                // The departure info is mapped to an error code and message, which is logged and
                // shown before exiting.
                JigErrorDefinition.Data errorData = JigErrorDefinition.GetErrorData(cs.DepartureInfo);
                string message = string.Format("ErrorCode : {0} / Message : {1}", errorData.ErrorCodeToString(), errorData.Message + "\n" + cs.AppendMessage);
                JigLogManager.Instance.SetErrorAsync(message);
                ModalDialog(message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Setting the flag lets the FormClosing raised by Application.Exit close the
                // window without asking.
                isForceExit = true;
                Application.Exit();
                return;
            }
           

            // The manager runs and the UI loop starts only after both setup steps have succeeded.
            // Mono raises Load while the window handle is still being created, when Invoke from
            // another thread does not marshal yet, so Run is posted to start after it.
            BeginInvoke((Action)jigManager.Run);
            // The discard starts the loop without awaiting it, so Load returns while the loop
            // keeps running through its awaits.
            _ = MainUpdate();
        }

        private void JigForm_Shown(object sender, EventArgs e)
        {
        }

         /// アプリケーションの主幹関数
        async Task MainUpdate()
        {
            // Never ends. Each pass sleeps about 15 ms, then calls UpdateData and, when recent GUI
            // work allows, UpdateUI. sw measures the work of a pass. guiElapsed holds GUI work
            // time not yet paid back by sleeping. sleepAccuracy holds how far Task.Delay has
            // overshot, so later delays are shortened.
            Stopwatch sw = new Stopwatch();
            var guiElapsed = 0L;
            var sleepTiming = new Stopwatch();
            int sleepAccuracy = 0;

            // Builds the lists and tree once, and draws once, before the loop starts.
            StartData();
            StartUI();

            UpdateData();
            UpdateUI();

            while (true)
            {
                try
                {
                    sleepTiming.Restart();
                    // Example: a 15 ms delay that takes 22 ms leaves sleepAccuracy at 7, so the
                    // next delay asks for 8 ms; a negative value lengthens the next delay instead.
                    await Task.Delay(Math.Max(0, 15 - sleepAccuracy));
                    sleepAccuracy += (int)sleepTiming.ElapsedMilliseconds - 15;
                    sw.Restart();
                    // After heavy GUI work the loop sleeps off the debt before doing more.
                    // Example: UpdateUI took 40 ms, so guiElapsed is 40. The next pass slept about
                    // 15 ms, so guiElapsed drops to about 25; the loop sleeps 25 ms more,
                    // guiElapsed ends near 0, and that pass skips both updates.
                    if (guiElapsed >= 30)
                    {
                        guiElapsed -= sleepTiming.ElapsedMilliseconds;
                        sleepTiming.Restart();
                        await Task.Delay(Math.Max(0, (int)guiElapsed));
                        sleepAccuracy += (int)(sleepTiming.ElapsedMilliseconds - guiElapsed);
                        guiElapsed -= sleepTiming.ElapsedMilliseconds;
                        continue;
                    }

                    UpdateData();

                    // With 15 to 29 ms of debt the data is still checked but the redraw is
                    // skipped, and only the time slept this pass is subtracted.
                    if (guiElapsed >= 15)
                    {
                        guiElapsed -= sleepTiming.ElapsedMilliseconds;
                        continue;
                    }

                    // guiElapsed grows by the time of UpdateData plus UpdateUI, since sw was
                    // restarted after the sleep.
                    UpdateUI();
                    guiElapsed += sw.ElapsedMilliseconds;
                }
                catch (JigCustomException cs)
                {
                    // Errors are logged and the loop continues, so one failing refresh does not
                    // stop later updates.
                    JigErrorDefinition.Data errorData = JigErrorDefinition.GetErrorData(cs.DepartureInfo);
                    cs.AddMessage("Info: GUI update Error.");
                    JigLogManager.Instance.SetErrorAsync(String.Format("ErrorCode : {0} / Message : {1}", errorData.ErrorCodeToString(), errorData.Message + "\n" + cs.AppendMessage));
                    continue;
                }
                catch (Exception cs)
                {
                    JigLogManager.Instance.SetErrorAsync("GUI update Error." + cs);
                    continue;
                }
            }
        }

        /// <summary>
        /// Resets the info, tester info and traceability tabs for a new run. It is called at start,
        /// by ResetUI, after a reload, and by RefreshMainDisplay when the run time goes back.
        /// </summary>
        void StartData()
        {
            #region Info initialize
            // ListView.Clear removes columns as well as items, so both columns are added again.
            // The widths split the tree width one third to two thirds; a width of 473 gives 157
            // and 314.
            listViewDetailInfo.Clear();
            listViewDetailInfo.Columns.Add("Item", treeViewJob.Width / 3);
            listViewDetailInfo.Columns.Add("Value", treeViewJob.Width / 3 * 2);
            // Adds one row per entry in the dictionary's initializer order, which matches the
            // TabInfoItem numbers; RefreshListViewDetailInfo fills rows by those fixed indexes.
            foreach (var item in tabInfoDic)
            {
                listViewDetailInfo.Items.Add(item.Value);
            }

            // With tester info off, its tab is removed by key; with it on, its list is rebuilt
            // like the info list.
            if (!Properties.Settings.Default.TesterInfoDisplay)
            {
                var tabs = TabControl.TabPages;
                var key = "TesterInfoTab";
                if (tabs.ContainsKey(key))
                {
                    TabControl.TabPages.Remove(tabs[tabs.IndexOfKey(key)]);
                }
            }
            else
            {
                listViewTesterInfo.Clear();
                listViewTesterInfo.Columns.Add("Item", treeViewJob.Width / 3);
                listViewTesterInfo.Columns.Add("Value", treeViewJob.Width / 3 * 2);
                foreach (var item in tabTesterInfoDic)
                {
                    listViewTesterInfo.Items.Add(item.Value);
                }
            }

            // With traceability on, its tab is brought to the front and its rows cleared until
            // DetectChangeStatus reports data; otherwise the tab is removed.
            if (JigFactoryIni.FeatureSettings.Traceability)
            {
                TabControl.SelectTab(TraceabilityTab);
                TraceabilityGridView.Rows.Clear();
                TraceabilitySeqLabel.Text = JigFactoryIni.LineSettings.Inspection;
            }
            else
            {
                if (TabControl.TabPages.Contains(TraceabilityTab))
                {
                    TabControl.TabPages.Remove(TraceabilityTab);
                }
            }
            #endregion
            // Start on a Stopwatch that is already running has no effect, so repeated calls do not
            // reset the periodic refresh.
            refreshUiTimer.Start();
        }

        /// <summary>
        /// Change detection runs first, so the CONNECT animation step sees the state read in this
        /// pass.
        /// </summary>
        void UpdateData()
        {
            try
            {
                DetectChangeStatus();
                ControlFrameChange();
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Sets the window title from the versions and jig number, shows the raw state name and
        /// elapsed time, and rebuilds the job tree from the manager's process list.
        /// </summary>
        void StartUI()
        {
            Text = "MAPPS  " + JigCommon.ApplicationVersionStr + "/" + JigCommon.SeqPackageVersion + "    [JIG " + JigFactoryIni.LineSettings.JigNumber + "]";
            StatusDisplay.Text = jigManager.GetNowStatus.State.ToString();

            // The TimeSpan text is cut at its first dot to drop fractions, so "00:01:23.4567890"
            // becomes "00:01:23".
            labelTotalTime.Text = jigManager.GetNowStatus.Timer.Elapsed.ToString().Split('.')[0];
            try
            {
                CreateJobTreeView();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Redraws the status word and main job label every pass. The tree, traceability grid,
        /// counters and progress bar are redrawn only after a detected change. The elapsed time and
        /// log box are redrawn on change or when RefreshUiIntervalTimeMs has passed.
        /// </summary>
        void UpdateUI()
        {
            // Returns without drawing once the form is disposed, since the loop that calls it
            // never stops on its own.
            if (IsDisposed)
            {
                return;
            }
            try
            {
                RefreshStatusDisplay();
                RefreshLabelMainJob();

                if (isChangedStatus)
                {
                    RefreshMainDisplay();
                    RefreshJobTreeView();
                    RefreshTraceabilityDisplay();
                    RefreshStatusTripProgress();

                    // Cleared so the full redraw runs once for each detected change.
                    isChangedStatus = false;

                    UpdateLogDisplay();
                    refreshUiTimer.Restart();
                }

                // The change path above also restarts the timer, so the time label waits 500 ms
                // after the last change before it updates.
                if (refreshUiTimer.ElapsedMilliseconds >= RefreshUiIntervalTimeMs)
                {

                    labelTotalTime.Text = jigManager.GetNowStatus.Timer.Elapsed.ToString().Split('.')[0];
                    UpdateLogDisplay();
                    refreshUiTimer.Restart();
                }
            }
            catch
            {
                JigLogManager.Instance.SetErrorAsync("exceptoin UpdateUI()");
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Shows the license dialog modally.
        /// </summary>
        private void LicenseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var licenseForm = new JigFormLicense();
            licenseForm.ShowDialog();
        }

        /// <summary>
        /// 枠の更新を行う。
        /// </summary>
        void ControlFrameChange()
        {
            // Only during CONNECT, each time SubNameFrameIntervalTime has passed, frameCounter
            // steps through 0, 1, 2, 3, 4, 5 and back to 0; RefreshLabelMainJob draws that many
            // dots.
            if (nowStatus == JigController.Status.STATE.CONNECT)
            {
                if (subNameFameDrawingTimer.ElapsedMilliseconds >= SubNameFrameIntervalTime)
                {
                    frameCounter = frameCounter < MaxSubNameFrame ? frameCounter + 1 : 0;
                    subNameFameDrawingTimer.Restart();
                }
            }
        }

        /// <summary>
        /// Compares the manager's state, main ids, sub id map and, when enabled, the traceability
        /// list with the copies from the last pass. Any difference replaces the copy and sets
        /// isChangedStatus.
        /// </summary>
        void DetectChangeStatus()
        {
            JigController.Status.STATE status = jigManager.GetNowStatus.State;
            try
            {
                if (nowStatus != status)
                {
                    isChangedStatus = true;
                    nowStatus = status;

                    // Entering CONNECT starts the dot timer with no dots; any other state stops
                    // it, so ControlFrameChange stops advancing.
                    if (nowStatus == JigController.Status.STATE.CONNECT)
                    {
                        subNameFameDrawingTimer.Start();
                        frameCounter = 0;
                    }
                    else
                    {
                        subNameFameDrawingTimer.Stop();
                    }
                }


                List<int> tempMainJobIdList = new List<int>();
                // ToArray copies the collection before iterating, so the loop works on a fixed
                // snapshot.
                foreach (var mainId in jigManager.GetNowStatus.MainIdList.ToArray())
                {
                    tempMainJobIdList.Add(mainId);
                }

                // SequenceEqual also compares order, so the same ids in a new order count as a
                // change.
                if (!mainJobIdList.SequenceEqual(tempMainJobIdList))
                {
                    mainJobIdList = new List<int>(tempMainJobIdList);
                    isChangedStatus = true;
                }

                Dictionary<int, int> tempSubJobIdList = new Dictionary<int, int>();
                foreach (var subID in jigManager.GetNowStatus.SubIdDic.ToArray())
                {
                    tempSubJobIdList.Add(subID.Key, subID.Value);
                }

                // For dictionaries SequenceEqual compares key-value pairs in enumeration order.
                if (!subJobIdList.SequenceEqual(tempSubJobIdList))
                {
                    subJobIdList = new Dictionary<int, int>(tempSubJobIdList);
                    isChangedStatus = true;
                }

                if (JigFactoryIni.FeatureSettings.Traceability)
                {
                    // Each viewer is copied, so the held snapshot shares no viewer objects with
                    // the live list.
                    var tempTraceabilityDic = new Dictionary<string, TraceabilityViewer>(); ;               
                    // Add throws on a repeated key; TraceabilityAdd replaces an existing key
                    // instead of appending, so entries added through it keep keys unique.
                    foreach (var row in JigStoreCmdResponse.Common.TraceabilityForViewerList.Data.ToArray())
                    {
                        tempTraceabilityDic.Add(row.Item1, new TraceabilityViewer(row.Item2));
                    }
   
                    // Entries count as equal when key, status and value all match; SequenceEqual
                    // calls only Equals.
                    var comparer = new Comparer();
                    if (!traceabilityDic.SequenceEqual(tempTraceabilityDic, comparer))
                    {
                        traceabilityDic = new Dictionary<string, TraceabilityViewer>(tempTraceabilityDic);
                        isChangedStatus = true;
                    }
                }
            }
            catch
            {
                JigLogManager.Instance.SetErrorAsync("exception DetectChangeStatus()");
                throw;
            }
        }



        /// <summary>
        /// Fits the window to a share of the primary screen's working area, then sizes and
        /// positions every panel, group box and font from that size, and places the window by jig
        /// number. Later steps read sizes set by earlier ones, such as InfoSplitContainer's, so the
        /// order matters.
        /// </summary>
        void SetupGui()
        {
            #region NAVI Relational Code
            // Release builds disable the inspection and navigator menus and clear the shortcuts of
            // the sequence, inspection and most command entries.
            if (JigConfigSetting.IsRelease)
            {
                inspectionOpenToolStripMenuItem.Enabled = false;
                BootNaviToolStripMenuItem.Enabled = false;

                sequenceToolStripMenuItem.ShortcutKeys = Keys.None;
                inspectionToolStripMenuItem1.ShortcutKeys = Keys.None;


                arbitraryToolStripMenuItem.ShortcutKeys = Keys.None;

                barcodeToolStripMenuItem.ShortcutKeys = Keys.None;

                diagToolStripMenuItem.ShortcutKeys = Keys.None;

                diagAuthToolStripMenuItem.ShortcutKeys = Keys.None;

                driveToolStripMenuItem.ShortcutKeys = Keys.None;

                eapToolStripMenuItem1.ShortcutKeys = Keys.None;

                eapSocToolStripMenuItem.ShortcutKeys = Keys.None;

                emcToolStripMenuItem1.ShortcutKeys = Keys.None;

                hdmiTesterToolStripMenuItem.ShortcutKeys = Keys.None;

                electricalSafetyMultiAnalyzerToolStripMenuItem.ShortcutKeys = Keys.None;

                groundBondTesterToolStripMenuItem.ShortcutKeys = Keys.None;

                kernelDiagToolStripMenuItem.ShortcutKeys = Keys.None;

                networkLoaderToolStripMenuItem.ShortcutKeys = Keys.None;

                picToolStripMenuItem.ShortcutKeys = Keys.None;

                picsyToolStripMenuItem.ShortcutKeys = Keys.None;
            }
            #endregion
            // Start stays hidden until EnableRestart shows it.
            StartButton.Visible = false;

            // The number of windows sharing the screen width, capped at 4. A 1920-pixel working
            // area with a value of 4 gives windows 480 wide; with 2, 960.
            int appParaNum = Convert.ToInt32(Properties.Settings.Default.AppParaNum);
            appParaNum = appParaNum > 4 ? 4 : appParaNum;

            var screenWidth = Screen.PrimaryScreen.WorkingArea.Width / appParaNum;
            var screenHeight = Screen.PrimaryScreen.WorkingArea.Height;


            #region Set Form Size
            Width = screenWidth;
            Height = screenHeight;
            #endregion

            // tempX is the usable width and tempY the usable height for the layout below.
            var tempX = ClientSize.Width - StatusDisplayOffsetHeight;
            var tempY = ClientSize.Height - OffsetHeight;
            #region Set Status Display Alighnment
            // FontSize returns a candidate size; a font is replaced only when the candidate is
            // smaller, so fonts shrink on narrow windows but never grow.
            float fontSize = FontSize(Width / 6, StatusDisplay.Font.Size);
            if (fontSize < StatusDisplay.Font.Size)
            {
                StatusDisplay.Font = new Font(StatusDisplay.Font.FontFamily, fontSize);
            }

            // Location here is the form's own position, not a control's.
            StatusDisplay.Location = new Point(Location.X, StatusDisplayOffsetHeight);
            #endregion

            #region Set Main Job Display Alignment
            fontSize = FontSize(Width / 12, labelMainJobDisplay.Font.Size);
            if (fontSize < labelMainJobDisplay.Font.Size)
            {
                labelMainJobDisplay.Font = new Font(labelMainJobDisplay.Font.FontFamily, fontSize);
            }

            labelMainJobDisplay.Location = new Point(Location.X + OffsetWidthStart, StatusDisplay.Location.Y + StatusDisplay.Height + OffsetWidthStart);
            #endregion

            // height is the space left below the main job label; the info area takes about a
            // quarter of it and the log split container about three quarters, each less
            // OffsetHeight.
            var height = tempY - (labelMainJobDisplay.Location.Y * 2 + labelMainJobDisplay.Height + OffsetHeight);
            if (appParaNum <= 5)
            {
                InfoSplitContainer.Width = tempX;
                // Integer division: a width of 450 puts the splitter at 300, two thirds across.
                InfoSplitContainer.SplitterDistance = InfoSplitContainer.Width / 3 * 2;
                InfoSplitContainer.Height = (height / 4) - OffsetHeight;
            }
            else
            {
                InfoSplitContainer.Width = tempX + OffsetWidthStart;
                InfoSplitContainer.SplitterDistance = InfoSplitContainer.Width;
                InfoSplitContainer.Height = (height / 3) - OffsetHeight;
            }

            JigFormSplitContainer.Width = tempX;
            if (appParaNum <= 5)
            {
                JigFormSplitContainer.Height = (height / 4) * 3 - OffsetHeight;
            }
            else
            {
                JigFormSplitContainer.Height = (height / 3) * 2 - OffsetHeight;
            }
          
            // Three quarters of the container goes to the tab panel and the rest to the log; a
            // height of 600 gives 450.
            defaultSplitDistance = (JigFormSplitContainer.Height / 4) * 3;
            JigFormSplitContainer.SplitterDistance = defaultSplitDistance;



            TabControl.Width = tempX - OffsetWidthStart;
            TabControl.Height = JigFormSplitContainer.Panel1.Height - StatusDisplayOffsetHeight;
            LogDisplayTextBox.Width = tempX;
            LogDisplayTextBox.Height = JigFormSplitContainer.Panel2.Height - OffsetHeight;

            #region  Setup for Serial Group box
            // The left boxes fill the left panel up to the splitter, less a margin.
            BoardIdGroupBox.Width = InfoSplitContainer.SplitterDistance - OffsetWidthStart;

            if (appParaNum <= 5)
            {
                BoardIdGroupBox.Height = (InfoSplitContainer.Height / 2) - OffsetWidthStart;
            }
            else
            {
                BoardIdGroupBox.Height = ((InfoSplitContainer.Height / 4) - OffsetWidthStart);
            }

            // The title gets two extra character cells beyond its text; the serial text gets one
            // fourteenth of the box width per digit.
            fontSize = FontSize(BoardIdGroupBox.Width / (BoardIdGroupBox.Text.Length + 2), BoardIdGroupBox.Font.Size);
            if (fontSize < BoardIdGroupBox.Font.Size)
            {
                BoardIdGroupBox.Font = new Font(BoardIdGroupBox.Font.FontFamily, fontSize, FontStyle.Italic);
            }

            fontSize = FontSize(BoardIdGroupBox.Width / 14, BoardIdTextBox.Font.Size);
            if (fontSize < BoardIdTextBox.Font.Size)
            {
                BoardIdTextBox.Font = new Font(BoardIdTextBox.Font.FontFamily, fontSize, FontStyle.Italic);
            }
            #endregion

            #region Setup for ElapsedTime Group box
            ElapsedTimeGroupBox.Width = BoardIdGroupBox.Width;

            if (appParaNum <= 5)
            {
                ElapsedTimeGroupBox.Height = (InfoSplitContainer.Height / 2) - OffsetWidthStart;
            }
            else
            {
                ElapsedTimeGroupBox.Text = "Time";
                ElapsedTimeGroupBox.Height = (InfoSplitContainer.Height / 4) - OffsetWidthStart;
            }  

            // The title size is checked against the time label's font size, not the group box's
            // own.
            fontSize = FontSize(ElapsedTimeGroupBox.Width / (ElapsedTimeGroupBox.Text.Length + 2), labelTotalTime.Font.Size);
            if (fontSize < labelTotalTime.Font.Size)
            {
                ElapsedTimeGroupBox.Font = new Font(ElapsedTimeGroupBox.Font.FontFamily, fontSize, FontStyle.Italic);
            }

            fontSize = FontSize(ElapsedTimeGroupBox.Width / (labelTotalTime.Text.Length + 2), labelTotalTime.Font.Size);
            if (fontSize < labelTotalTime.Font.Size)
            {
                labelTotalTime.Font = new Font(labelTotalTime.Font.FontFamily, fontSize, FontStyle.Italic);
            }
            #endregion

            #region Setup For Pass Group box
            if (appParaNum <= 5)
            {
                PassCountGroupBox.Width = (InfoSplitContainer.Width - InfoSplitContainer.SplitterDistance) - OffsetWidthStart;
                PassCountGroupBox.Height = (InfoSplitContainer.Height / 2) - OffsetWidthStart;
            }
            else
            {
                PassCountGroupBox.Width = BoardIdGroupBox.Width;
                PassCountGroupBox.Height = ((InfoSplitContainer.Height / 4) - OffsetWidthStart);
            }
           
            // The pass box and its count label share one size; both change only when it is below
            // the label's current size.
            fontSize = FontSize(PassCountGroupBox.Width / (PassCountGroupBox.Text.Length + 2), PassCountGroupBox.Font.Size);
            if (fontSize < PassCountLabel.Font.Size)
            {
                PassCountGroupBox.Font = new Font(PassCountGroupBox.Font.FontFamily, fontSize, FontStyle.Italic);
                PassCountLabel.Font = new Font(PassCountLabel.Font.FontFamily, fontSize, FontStyle.Italic);
            }
            #endregion

            #region Setup For Fail Group box
            if (appParaNum <= 5)
            {
                FailCountGroupBox.Width = (InfoSplitContainer.Width - InfoSplitContainer.SplitterDistance) - OffsetWidthStart;
                FailCountGroupBox.Height = (InfoSplitContainer.Height / 2) - OffsetWidthStart;
            }
            else
            {
                FailCountGroupBox.Width = BoardIdGroupBox.Width;
                FailCountGroupBox.Height = (InfoSplitContainer.Height / 4) - OffsetWidthStart;
            }

            fontSize = FontSize(FailCountGroupBox.Width / (FailCountGroupBox.Text.Length + 2), FailCountGroupBox.Font.Size);
            if (fontSize < FailCountLabel.Font.Size)
            {
                FailCountGroupBox.Font = new Font(FailCountGroupBox.Font.FontFamily, fontSize, FontStyle.Italic);
                FailCountLabel.Font = new Font(FailCountLabel.Font.FontFamily, fontSize, FontStyle.Italic);
            }
            #endregion

            // The log split container is bottom-aligned: its top is tempY less its own height and
            // a margin.
            JigFormSplitContainer.Location = new Point(Location.X + OffsetWidthStart, tempY - JigFormSplitContainer.Height - OffsetWidthStart);

            InfoSplitContainer.Location = new Point(Location.X + OffsetWidthStart, (tempY - height) + OffsetWidthStart);
            LogOnOffCheckBox.Location = new Point(Location.X + OffsetWidthStart, 0);

            #region Position of BoardIdGroupBox
            BoardIdGroupBox.Location = new Point(5, OffsetWidthStart);
            #endregion

            #region Position of ElapsedTimeGroupBox
            ElapsedTimeGroupBox.Location = new Point(5, BoardIdGroupBox.Height + OffsetHeight);
            #endregion

            #region Position of PassCountGroupBox
            if (appParaNum <= 5)
            {
                PassCountGroupBox.Location = new Point(5, BoardIdGroupBox.Location.Y);
            }
            else
            {
                PassCountGroupBox.Parent = InfoSplitContainer.Panel1;
                PassCountGroupBox.Location = new Point(5, BoardIdGroupBox.Height*2 + StatusDisplayOffsetHeight);
            }
            #endregion

            #region Position of FailCountGroupBox
            if (appParaNum <= 5)
            {
                FailCountGroupBox.Location = new Point(5, ElapsedTimeGroupBox.Location.Y);
            }
            else
            {
                FailCountGroupBox.Parent = InfoSplitContainer.Panel1;
                FailCountGroupBox.Location = new Point(5, BoardIdGroupBox.Height*3 + OffsetHeight * 2);
            }
            #endregion

            #region Position of Pass Label
            // Each value control is placed 5 pixels above the bottom of its group box.
            PassCountLabel.Location = new Point(PassCountLabel.Location.X, PassCountGroupBox.Height - PassCountLabel.Height - 5);
            #endregion

            #region Position of Fail Label
            FailCountLabel.Location = new Point(FailCountLabel.Location.X, FailCountGroupBox.Height - FailCountLabel.Height - 5);
            #endregion

            #region Position of Time Label
            labelTotalTime.Location = new Point(labelTotalTime.Location.X, ElapsedTimeGroupBox.Height - labelTotalTime.Height - 5);
            #endregion

            #region Position of Serial Textbox
            BoardIdTextBox.Location = new Point(BoardIdTextBox.Location.X, BoardIdGroupBox.Height - BoardIdTextBox.Height - 5);
            #endregion

            #region Position of Console
            TabControl.Location = new Point(Location.X + OffsetWidthStart, StatusDisplayOffsetHeight);
            #endregion

            LogDisplayTextBox.Location = new Point(Location.X + OffsetWidthStart, LogOnOffCheckBox.Height);

            // Leaves OffsetHeight pixels of the strip free; JigForm_SizeChanged repeats this on
            // resize.
            toolStripProgressBar.Width = (statusStripProgress.ClientSize.Width - OffsetHeight);
            #region Log Message Display
            // Saved after any shrink above, so RefreshLabelMainJob can reset to it.
            mainJobDefaultFontSize = labelMainJobDisplay.Font.Size;
            #endregion

            #region Setup Display and SequenceLog order
            try
            {
                // Windows are tiled left to right by jig number. With 4 windows, JIG 6 gives (6 -
                // 1) % 4 = 1 and sits one window width from the left; JIG 0 or below takes slot 0.
                // A non-numeric jig number throws here, and Load reports it.
                int jigNumber = Convert.ToInt32(JigFactoryIni.LineSettings.JigNumber);
                int multipleNum = jigNumber > 0 ? (jigNumber - 1) % appParaNum : 0;

                Location = new Point(multipleNum * Width, 0);
                JigCommon.BasePosition = Location;
                JigCommon.BaseSize = Size;
                if (appParaNum >= 10)
                {
                    WindowState = FormWindowState.Minimized;
                }


            }
            catch
            {
                throw;
            }
            #endregion
        }

        #region RefreshUi
        /// <summary>
        /// Maps the manager's state to a word and color. WAIT, SETUP and CONNECT show yellow READY;
        /// RUN and PASSING show RUN; FAILING and FAILED show red FAIL; RETRYING and RETRIED show
        /// RETRY; PASSED shows aqua PASS. A state with no case keeps the previous text.
        /// </summary>
        void RefreshStatusDisplay()
        {
            try
            {
                switch (jigManager.GetNowStatus.State)
                {

                    case JigController.Status.STATE.WAIT:
                    case JigController.Status.STATE.SETUP:
                    case JigController.Status.STATE.CONNECT:

                        StatusDisplay.Text = "READY";
                        StatusDisplay.ForeColor = Color.Yellow;

                        break;

                    case JigController.Status.STATE.RUN:
                    case JigController.Status.STATE.PASSING:

                        StatusDisplay.Text = "RUN";
                        StatusDisplay.ForeColor = Color.White;

                        break;

                    case JigController.Status.STATE.ENDING:
                        StatusDisplay.Text = "END";
                        StatusDisplay.ForeColor = Color.White;
                        break;
                    case JigController.Status.STATE.RELOAD:
                        StatusDisplay.Text = "RELOAD";
                        StatusDisplay.ForeColor = Color.White;
                        break;
                    case JigController.Status.STATE.IDLE:

                        StatusDisplay.Text = "IDLE";
                        StatusDisplay.ForeColor = Color.DimGray;


                        break;

                    case JigController.Status.STATE.FAILING:
                    case JigController.Status.STATE.FAILED:

                        StatusDisplay.Text = "FAIL";
                        StatusDisplay.ForeColor = Color.Red;

                        break;

                    case JigController.Status.STATE.RETRYING:
                    case JigController.Status.STATE.RETRIED:

                        StatusDisplay.Text = "RETRY";
                        StatusDisplay.ForeColor = Color.White;

                        break;

                    case JigController.Status.STATE.PASSED:

                        StatusDisplay.Text = "PASS";
                        StatusDisplay.ForeColor = Color.Aqua;

                        break;
                }
            }
            catch
            {
                JigLogManager.Instance.SetErrorAsync("exceptoin RefreshStatusDisplay()");
                throw;
            }
        }


        /// <summary>
        /// Chooses the text under the status word: blank when waiting, passing, passed or idle;
        /// error codes and messages when failing or retrying; the running setup step during SETUP;
        /// dots while connecting; otherwise the names of the running main processes.
        /// </summary>
        void RefreshLabelMainJob()
        {

            labelMainJobDisplay.ForeColor = Color.White;
            try
            {
                // The font is reset every pass because the error case switches to the smaller
                // error font.
                labelMainJobDisplay.Font = new Font("Meiryo UI", mainJobDefaultFontSize);
                switch (jigManager.GetNowStatus.State)
                {
                    case JigController.Status.STATE.WAIT:
                        curMainName = " ";
                        break;

                    case JigController.Status.STATE.PASSED:
                    case JigController.Status.STATE.PASSING:
                    case JigController.Status.STATE.IDLE:

                        curMainName = " ";
                        break;

                    case JigController.Status.STATE.FAILED:
                    case JigController.Status.STATE.FAILING:
                    case JigController.Status.STATE.RETRIED:
                    case JigController.Status.STATE.RETRYING:

                        curMainName = string.Empty;
                        // Each stored error adds its code, its defined message and each extra
                        // message, one per line.
                        foreach (var errorInfo in JigStoreCmdResponse.Common.JigErrorInfo.Data)
                        {
                            JigErrorDefinition.Data errorData = errorInfo.Value;
                            curMainName = curMainName + "Error Code : " + errorData.ErrorCodeToString() + "\n";
                            curMainName = curMainName + errorData.Message + "\n";

                            foreach (var message in errorInfo.Key.Message)
                            {
                                curMainName = curMainName + message + "\n";
                            }
                        }

                        labelMainJobDisplay.Font = new Font("Meiryo UI", ErrorInfoFontSize);
                        break;

                    case JigController.Status.STATE.SETUP:
                        // Stays null, showing nothing, when setup is complete or no step is
                        // running; the first running step found is shown in yellow.
                        string setupName = null;
                        if (jigManager.GetSetupProcessInfo.State != JigController.BaseProcessInformation.STATE.COMPLETE)
                        {
                            foreach (var info in jigManager.GetSetupProcessInfo.Sub)
                            {
                                if (info.State == JigController.BaseProcessInformation.STATE.RUNNING)
                                {
                                    setupName = info.Name;
                                    labelMainJobDisplay.ForeColor = Color.Yellow;
                                    break;
                                }
                            }
                        }
                        curMainName = setupName;
                        break;
                         
                        

                    case JigController.Status.STATE.CONNECT:
                        curMainName = "Connecting" + new string('.', frameCounter);
                        labelMainJobDisplay.ForeColor = Color.Yellow;
                        break;

                    default:

                        // Each running main process adds its name and a newline, so parallel
                        // processes show one per line; with none running the label is empty.
                        string MainName = null;
                        int i = 0;
                        foreach (var temp in jigManager.GetProcessInfo)
                        {
                            if (temp.State == JigController.BaseProcessInformation.STATE.RUNNING)
                            {
                                MainName += temp.Name + Environment.NewLine;
                            }

                            i++;
                        }

                        curMainName = MainName;
                        labelMainJobDisplay.ForeColor = Color.White;
                        break;

                }

                labelMainJobDisplay.Text = curMainName;
            }
            catch
            {
                JigLogManager.Instance.SetErrorAsync("exceptoin RefreshLabelMainJob()");
                throw;
            }


        }
        #endregion

        #region Refresh Display

        /// <summary>
        /// Updates the pass and fail counts, detects the start of a new run and picks the serial to
        /// show.
        /// </summary>
        void RefreshMainDisplay()
        {
            PassCountLabel.Text = jigManager.GetWholeInformation.PassCount.ToString();
            FailCountLabel.Text = jigManager.GetWholeInformation.FailCount.ToString();

            var status = jigManager.GetNowStatus;
            // The run time falling below the last value seen means a new run began, so the log
            // box, tree expansion and info tabs are reset.
            if (nowTotaTime > status.Time)
            {
                LogDisplayTextBox.Clear();
                treeViewJob.CollapseAll();
                StartData();
            }

            // The drive serial is preferred only for drive inspection; otherwise the board ID is
            // shown, or nothing if neither is set.
            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.DriveSerial.Data) && JigConfigSetting.IsDriveInspection)
            {
                BoardIdTextBox.Text = JigStoreCmdResponse.Common.DriveSerial.Data;
            }
            else if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
            {
                BoardIdTextBox.Text = JigStoreCmdResponse.Common.KibanId.Data;
            }
            else
            {
                BoardIdTextBox.Text = null;
            }

            nowTotaTime = status.Time;
        }

        /// <summary>
        /// Rebuilds the grid from traceabilityDic on each detected change, one row per key in
        /// order.
        /// </summary>
        void RefreshTraceabilityDisplay()
        {
            if (JigFactoryIni.FeatureSettings.Traceability)
            {
                var viewers = traceabilityDic;
                TraceabilityGridView.Rows.Clear();
                int row = 0;
                foreach (var elem in viewers)
                {
                    TraceabilityGridView.Rows.Add(new object[] { elem.Key, elem.Value.Value });

                    switch (elem.Value.Status)
                    {
                        case TraceabilityViewer.State.Normal:
                            {
                                TraceabilityGridView.Rows[row].Cells[0].Style.SelectionBackColor = SystemColors.Highlight;
                                TraceabilityGridView.Rows[row].Cells[1].Style.SelectionBackColor = SystemColors.Highlight;
                                break;
                            }
                        case TraceabilityViewer.State.Error:
                            {
                                // Setting CurrentCell selects that whole row, since the grid uses
                                // single full-row selection; when several rows are Error or
                                // Select, the last one wins.
                                TraceabilityGridView.CurrentCell = TraceabilityGridView[0, row];
                                // Error rows show red only while selected; Normal rows keep the
                                // system highlight.
                                TraceabilityGridView.Rows[row].Cells[0].Style.SelectionBackColor = Color.Red;
                                TraceabilityGridView.Rows[row].Cells[1].Style.SelectionBackColor = Color.Red;
                                break;
                            }
                        case TraceabilityViewer.State.Select:
                            {
                                TraceabilityGridView.CurrentCell = TraceabilityGridView[0, row];
                                break;
                            }
                        default:
                            break;
                    }
                    row++;
                }
            }
        }

        /// <summary>
        /// Redraws the tree's node states; any error from RefreshJobTreeView propagates.
        /// </summary>
        private void PictureBoxSubTree_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                RefreshJobTreeView();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// ツリービューの初期化を行う。
        /// </summary>
        void CreateJobTreeView()
        {
            // Builds one root node per main process with a child per sub process, and counts sub
            // jobs per main process and in total for the progress bar.
            try
            {
                Font font = new Font("Arial", ErrorInfoFontSize); // TreeViewのFont

                var setupInfo = jigManager.GetProcessInfo;
                int mainCount = setupInfo.Length;
                treeNodeRoot = new TreeNode[mainCount];

                int mainNodeIndex = 0;
                treeViewJob.Nodes.Clear();

                //Tree読み込み
                totalSubJob = new int[mainCount];
                totalJob = 0;

                foreach (var temp in setupInfo)
                {
                    var subCount = new TreeNode[temp.Sub.Length];
                    int subNodeIndex = 0;

                    totalSubJob[mainNodeIndex] = temp.Sub.Length;
                    totalJob += temp.Sub.Length;

                    foreach (var tempSub in temp.Sub)
                    {
                        subCount[subNodeIndex] = new TreeNode(tempSub.Name);
                        subNodeIndex++;
                    }

                    treeNodeRoot[mainNodeIndex] = new TreeNode(temp.Name, subCount);
                    mainNodeIndex++;
                    subCount = null;
                }

                // With no main processes treeNodeRoot[0] throws IndexOutOfRangeException, which
                // the catch logs and rethrows.
                treeNodeRoot[0].Expand();
                treeViewJob.Nodes.AddRange(treeNodeRoot);
                treeViewJob.CollapseAll();
                treeViewJob.ShowNodeToolTips = true;
            }
            catch
            {
                JigLogManager.Instance.SetErrorAsync("job tree display array out of range");
                throw;
            }
        }

        /// <summary>
        /// Colors and labels every node from the current process states, matching nodes to
        /// processes by index, so the tree must have been built from the same process list.
        /// Completed subs get their run time, skipped ones "(Skip)", and the running one a pink
        /// background and is scrolled into view.
        /// </summary>
        private void RefreshJobTreeView()
        {
            try
            {
                string title = null; //ノードテキストを決める
                int mainCount = jigManager.GetProcessInfo.Length;
                for (int mainJobNum = 0; mainJobNum < mainCount; mainJobNum++)
                {
                    //Mainのステータスで分別
                    JigController.ProcessInformation mainInfo = jigManager.GetProcessInfo[mainJobNum];
                    TreeNode node = treeNodeRoot[mainJobNum];

                    // A completed main turns gray, and each sub shows either "(Skip)" or its time.
                    if (mainInfo.State == JigController.BaseProcessInformation.STATE.COMPLETE)
                    {
                        node.ForeColor = Color.FromArgb(85, 84, 93);
                        for (int subJobNum = 0; subJobNum < mainInfo.Sub.Length; subJobNum++)
                        {
                            if (mainInfo.Sub[subJobNum].State == JigController.BaseProcessInformation.STATE.SKIP)
                            {
                                title = mainInfo.Sub[subJobNum].Name;
                                node.Nodes[subJobNum].Text = title + " (Skip)";
                                node.Nodes[subJobNum].ForeColor = Color.FromArgb(85, 84, 50);
                                node.Nodes[subJobNum].BackColor = Color.Empty;
                            }
                            else
                            {
                                // The time is also put in the tooltip, which ShowNodeToolTips
                                // enables.
                                string threadTime = CreateTimeDisplay(mainJobNum, subJobNum);
                                title = mainInfo.Sub[subJobNum].Name;
                                title += " : " + threadTime;

                                node.ForeColor = Color.FromArgb(85, 84, 93);
                                node.Nodes[subJobNum].ForeColor = Color.FromArgb(85, 84, 93);
                                node.Nodes[subJobNum].BackColor = Color.Empty;
                                node.Nodes[subJobNum].Text = title;
                                node.Nodes[subJobNum].ToolTipText = threadTime;
                            }
                        }
                    }
                    else if (mainInfo.State == JigController.BaseProcessInformation.STATE.RUNNING)
                    {
                        node.ForeColor = Color.White;
                        node.Expand();
                        for (int subJobNum = 0; subJobNum < mainInfo.Sub.Length; subJobNum++)
                        {
                            title = mainInfo.Sub[subJobNum].Name;

                            // Within a running main, the parent's color is set by the last
                            // completed or standby sub visited, gray or white.
                            if (mainInfo.Sub[subJobNum].State == JigController.BaseProcessInformation.STATE.COMPLETE)
                            {
                                string threadTime = CreateTimeDisplay(mainJobNum, subJobNum);
                                title += " : " + threadTime;
                                node.ForeColor = Color.FromArgb(85, 84, 93);
                                node.Nodes[subJobNum].ForeColor = Color.FromArgb(85, 84, 93);
                                node.Nodes[subJobNum].BackColor = Color.Empty;
                                node.Nodes[subJobNum].ToolTipText = threadTime;
                            }
                            else if (mainInfo.Sub[subJobNum].State == JigController.BaseProcessInformation.STATE.SKIP)
                            {
                                node.Nodes[subJobNum].Text = title;
                                node.Nodes[subJobNum].ForeColor = Color.LightYellow;
                                node.Nodes[subJobNum].BackColor = Color.Empty;
                            }
                            else if (mainInfo.Sub[subJobNum].State == JigController.BaseProcessInformation.STATE.RUNNING)
                            {
                                node.Nodes[subJobNum].Text = title;
                                node.Nodes[subJobNum].ForeColor = Color.Black;
                                node.Nodes[subJobNum].BackColor = Color.Pink;
                                node.Nodes[subJobNum].EnsureVisible();
                            }
                            else if (mainInfo.Sub[subJobNum].State == JigController.BaseProcessInformation.STATE.STANDBY)
                            {
                                node.ForeColor = Color.White;
                                node.Nodes[subJobNum].ForeColor = Color.White;
                                node.Nodes[subJobNum].BackColor = Color.Empty;
                            }

                            // Every sub gets its title here, so a completed sub keeps the time
                            // just appended, and the name set in the branches above is written
                            // again.
                            node.Nodes[subJobNum].Text = title;
                        }

                    }
                    else if (mainInfo.State == JigController.BaseProcessInformation.STATE.STANDBY)
                    {
                        // A standby main resets every sub to its plain name in white.
                        node.ForeColor = Color.White;
                        for (int subJobNum = 0; subJobNum < mainInfo.Sub.Length; subJobNum++)
                        {
                            title = mainInfo.Sub[subJobNum].Name;
                            node.Nodes[subJobNum].ForeColor = Color.White;
                            node.Nodes[subJobNum].BackColor = Color.Empty;
                            node.Nodes[subJobNum].Text = title;
                        }
                    }
                }
            }
            catch
            {
                JigLogManager.Instance.SetErrorAsync("job tree display array out of range");
                throw;
            }

            // Forces the tree to repaint now instead of waiting for the message loop.
            treeViewJob.Update();
        }

        /// <summary>
        /// Formats a sub job's time as padded seconds, a dot and three-digit milliseconds, adding
        /// "(R)" when the job was tried more than once. Example: 1 min 5 s 42 ms with TryNum 2
        /// gives " 65.042(R)"; hours are not counted.
        /// </summary>
        private string CreateTimeDisplay(int mainId, int subId)
        {
            string result = null;
            try
            {
                JigController.ProcessInformation info = jigManager.GetProcessInfo[mainId];

                TimeSpan time = new TimeSpan(0);

                time = info.Sub[subId].Time;

                string seconds = CreateSecondsString(time.Minutes, time.Seconds);
                string milliseconds = CreateMillisecondsString(time.Milliseconds);
                result = seconds + "." + milliseconds;
                result += info.Sub[subId].TryNum > 1 ? "(R)" : string.Empty;
            }
            catch
            {
                JigLogManager.Instance.SetErrorAsync("exception CreateTimeDisplay()");
                throw;
            }

            return result;
        }

        /// <summary>
        /// Skips WAIT, SETUP and CONNECT. PASSED shows 100; other states show the share of
        /// completed sub jobs, capped at 97.
        /// </summary>
        void RefreshStatusTripProgress()
        {
            if (!(nowStatus == JigController.Status.STATE.WAIT || nowStatus == JigController.Status.STATE.SETUP || nowStatus == JigController.Status.STATE.CONNECT))
            {
                if (nowStatus == JigController.Status.STATE.PASSED)
                {
                    toolStripProgressBar.Value = 100;
                }
                else
                {
                    int doneJob = 0;

                    foreach (var temp in jigManager.GetProcessInfo)
                    {
                        if (temp.State == JigController.BaseProcessInformation.STATE.COMPLETE)
                        {
                            // A completed main counts all its subs, skipped ones included; a
                            // running main counts only subs in COMPLETE state.
                            doneJob += temp.Sub.Length;
                        }
                        else if (temp.State == JigController.BaseProcessInformation.STATE.RUNNING)
                        {
                            foreach (var tempsub in temp.Sub)
                            {
                                if (tempsub.State == JigController.BaseProcessInformation.STATE.COMPLETE)
                                {
                                    doneJob++;
                                }
                            }
                        }

                    }

                    // Example: 10 of 20 sub jobs done gives 50; all 20 done before PASSED gives
                    // 100, which is shown as 97.
                    int progressValue = 100 * doneJob / totalJob;
                    toolStripProgressBar.Value = progressValue < 98 ? progressValue : 97;
                }

                statusStripProgress.Refresh();
            }
        }

        /// <summary>
        /// Fills the value column of the info lists from stored command responses; it runs only
        /// when the tab selection changes. A row gets a value only while it holds just its label,
        /// so the first value stays until StartData rebuilds the list. Indexes follow TabInfoItem
        /// and TabTesterInfoItem, and row 0 gets no value here.
        /// </summary>
        void RefreshListViewDetailInfo()
        {
            if(!string.IsNullOrEmpty(BoardIdTextBox.Text))
            if (listViewDetailInfo.Items[2].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[2].SubItems.Add(BoardIdTextBox.Text);
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.ImagePackageId.Data))
                if (listViewDetailInfo.Items[1].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[1].SubItems.Add(JigStoreCmdResponse.Common.ImagePackageId.Data);
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.ModelName.Data))
                if (listViewDetailInfo.Items[3].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[3].SubItems.Add(JigStoreCmdResponse.Common.ModelName.Data);
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ProductCode.Data))
                if (listViewDetailInfo.Items[4].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[4].SubItems.Add(JigStoreCmdResponse.Barcode.ProductCode.Data);
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ProductSerial.Data))
                if (listViewDetailInfo.Items[5].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[5].SubItems.Add(JigStoreCmdResponse.Barcode.ProductSerial.Data);
            }

            // The model type row is filled even when empty, from the value's ToString.
            if (listViewDetailInfo.Items[6].SubItems.Count == 1)
            {

                listViewDetailInfo.Items[6].SubItems.Add(JigStoreCmdResponse.Diag.ModelType.Data.ToString());
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Diag.DiagVersion.Data))
                if (listViewDetailInfo.Items[7].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[7].SubItems.Add(JigStoreCmdResponse.Diag.DiagVersion.Data);
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Diag.SdkVersion.Data))
                if (listViewDetailInfo.Items[8].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[8].SubItems.Add(JigStoreCmdResponse.Diag.SdkVersion.Data);
            }

            // The common drive serial takes precedence over the one from the diag response.
            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.DriveSerial.Data))
            {
                if (listViewDetailInfo.Items[9].SubItems.Count == 1)
                {
                    listViewDetailInfo.Items[9].SubItems.Add(JigStoreCmdResponse.Common.DriveSerial.Data);
                }
            }
            else if (!string.IsNullOrEmpty(JigStoreCmdResponse.Diag.DriveSerial.Data))
            {
                if (listViewDetailInfo.Items[9].SubItems.Count == 1)
                {
                    listViewDetailInfo.Items[9].SubItems.Add(JigStoreCmdResponse.Diag.DriveSerial.Data);
                }
            }


            // Falls back to the diag drive serial without its first five characters when it is
            // longer than five; "ABCDE12345" gives "12345".
            var opSerial = JigStoreCmdResponse.Drive.OpSerial.Data ?? (JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Length > 5 ? JigStoreCmdResponse.Diag.DriveOpSerial.Data.Substring(5) : null);
            if(!string.IsNullOrEmpty(opSerial))
                if (listViewDetailInfo.Items[11].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[11].SubItems.Add(opSerial);
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Drive.BuModelCode.Data))
                if (listViewDetailInfo.Items[10].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[10].SubItems.Add(JigStoreCmdResponse.Drive.BuModelCode.Data);
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Drive.OpId.Data))
                if (listViewDetailInfo.Items[12].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[12].SubItems.Add(JigStoreCmdResponse.Drive.OpId.Data);
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.DiagAllRunArgs.Data))
                if (listViewDetailInfo.Items[13].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[13].SubItems.Add(JigStoreCmdResponse.Barcode.DiagAllRunArgs.Data);
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Soc.NandInfo.Data))
                if (listViewDetailInfo.Items[14].SubItems.Count == 1)
            {

                listViewDetailInfo.Items[14].SubItems.Add(JigStoreCmdResponse.Soc.NandInfo.Data);
            }


            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Diag.SsdPercentageUsed.Data))
                if (listViewDetailInfo.Items[15].SubItems.Count == 1)
            {
                // Wear values get a " %" suffix.
                listViewDetailInfo.Items[15].SubItems.Add(JigStoreCmdResponse.Diag.SsdPercentageUsed.Data + " %");
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Diag.SsdAvailableSpare.Data))
                if (listViewDetailInfo.Items[16].SubItems.Count == 1)
            {
                listViewDetailInfo.Items[16].SubItems.Add(JigStoreCmdResponse.Diag.SsdAvailableSpare.Data + " %");
            }

            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.SymptomCodeForInfoItem.Data))
                if (listViewDetailInfo.Items[17].SubItems.Count == 1)
                {
                    listViewDetailInfo.Items[17].SubItems.Add(JigStoreCmdResponse.Common.SymptomCodeForInfoItem.Data);
                }

            if (Properties.Settings.Default.TesterInfoDisplay)
            {
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.HdmiTester.VaName.Data))
                    if (listViewTesterInfo.Items[0].SubItems.Count == 1)
                    {
                        listViewTesterInfo.Items[0].SubItems.Add(JigStoreCmdResponse.HdmiTester.VaName.Data);
                    }
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.HdmiTester.SerialNo.Data))
                    if (listViewTesterInfo.Items[1].SubItems.Count == 1)
                    {
                        listViewTesterInfo.Items[1].SubItems.Add(JigStoreCmdResponse.HdmiTester.SerialNo.Data);
                    }
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.HdmiTester.MainFwVersion.Data))
                    if (listViewTesterInfo.Items[2].SubItems.Count == 1)
                    {
                        listViewTesterInfo.Items[2].SubItems.Add(JigStoreCmdResponse.HdmiTester.MainFwVersion.Data);
                    }
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.HdmiTester.HdmiFwVersion.Data))
                    if (listViewTesterInfo.Items[3].SubItems.Count == 1)
                    {
                        listViewTesterInfo.Items[3].SubItems.Add(JigStoreCmdResponse.HdmiTester.HdmiFwVersion.Data);
                    }
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.HdmiTester.FpgaVersion.Data))
                    if (listViewTesterInfo.Items[4].SubItems.Count == 1)
                    {
                        listViewTesterInfo.Items[4].SubItems.Add(JigStoreCmdResponse.HdmiTester.FpgaVersion.Data);
                    }
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.HdmiTester.Calibration.Data))
                    if (listViewTesterInfo.Items[5].SubItems.Count == 1)
                    {
                        listViewTesterInfo.Items[5].SubItems.Add(JigStoreCmdResponse.HdmiTester.Calibration.Data);
                    }
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.HdmiTester.ConfigVersion.Data))
                    if (listViewTesterInfo.Items[6].SubItems.Count == 1)
                    {
                        // The config version is shown with a "Ver: " prefix.
                        listViewTesterInfo.Items[6].SubItems.Add($"Ver: {JigStoreCmdResponse.HdmiTester.ConfigVersion.Data}");
                    }
            }
        }

        /// <summary>
        /// 秒を　"   10" といった感じで10区切りの文字列を返す。
        /// </summary>
        private string CreateSecondsString(int minutes, int seconds)
        {
            // Turns minutes and seconds into total seconds and left-pads with spaces, so 5 gives "
            // 5" and 42 gives " 42", both three characters wide.
            string result = null;

            result = (minutes * 60 + seconds).ToString();
            if (result.Length == 1)
            {
                result = result = result.Insert(0, "  ");
            }
            else if (result.Length == 2)
            {
                result = result = result.Insert(0, " ");
            }
            else if (result.Length == 3)
            {
                result = result = result.Insert(0, "  ");
            }
            return result;
        }

        /// <summary>
        /// ミリ秒を "000" といった感じで10区切りの文字列に変換する。
        /// </summary>
        private string CreateMillisecondsString(int milliseconds)
        {
            // Left-pads with zeros to three digits, so 7 gives "007" and 42 gives "042".
            string result = "000";

            result = milliseconds.ToString();
            if (result.Length == 2)
            {
                result = result.Insert(0, "0");
            }
            else if (result.Length == 1)
            {
                result = result.Insert(0, "00");
            }
            else if (result.Length == 0)
            {
                result = result.Insert(0, "000");
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Drains each pending GUI log line into the log box, appending in queue order until the
        /// buffer is empty.
        /// </summary>
        void UpdateLogDisplay()
        {
            try
            {
                while (JigGuiLog.Instance.GuiBufferCount() > 0)
                {
                    string log = JigGuiLog.Instance.GuiBufferDequeue();
                    LogDisplayTextBox.AppendText(log);
                }
            }
            catch
            {
                JigLogManager.Instance.SetErrorAsync("exception UpdateLogDisplay()");
                throw;
            }

        }

        private void ExitXToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }


        /// <summary>
        /// Decides whether a close may go ahead. Each branch that awaits sets e.Cancel first,
        /// because an async void handler returns to WinForms at its first await and a later Cancel
        /// is ignored. The real exit then happens through Application.Exit after isForceExit is
        /// set.
        /// </summary>
        private async void JigForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // On a system shutdown the manager still runs its exit steps, without asking.
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                e.Cancel = true;

                JigLogManager.Instance.SetInfoAsync("Application Exit!!! Reason : " + e.CloseReason.ToString());
                await jigManager.GetWholeInformation.CanExit();
                exitXToolStripMenuItem.Enabled = false;
                await jigManager.BeforeExit();
                isForceExit = true;
                Application.Exit();
                return;
            }

            if (isForceExit)
            {
                return;
            }

            try
            {
                // While a sequence is running, neither aborted nor standing by, the user must
                // confirm a forced stop. CanExit returning false is reported as a timeout; the
                // controls are restored and a warning shown.
                if (!jigManager.GetWholeInformation.IsAbort && !jigManager.GetWholeInformation.IsStandBy)
                {
                    e.Cancel = true;
                    if (await ModalDialogAsync("Force Sequence Stop and Exit the application.", "Comfirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        JigLogManager.Instance.SetInfoAsync("Application Exit!!! Reason : " + e.CloseReason.ToString());
                        // Toggling ControlBox hides the title-bar buttons during the wait; the
                        // second toggle below brings them back.
                        ControlBox = !ControlBox;
                        Cursor = Cursors.WaitCursor;
                        if (await jigManager.GetWholeInformation.CanExit())
                        {
                            exitXToolStripMenuItem.Enabled = false;
                            await jigManager.BeforeExit();
                            isForceExit = true;
                            Application.Exit();
                            return;
                        }

                        ControlBox = !ControlBox;
                        Cursor = Cursors.Default;
                        await ModalDialogAsync("Can not close application, because timeout. If you want to exit the application, Please push \"Close Button\" again.", "Comfirm", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else if (jigManager.GetWholeInformation.IsStandBy)
                {
                    e.Cancel = true;
                    if (await ModalDialogAsync("Exit the application.", "Comfirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        JigLogManager.Instance.SetInfoAsync("Application Exit!!! Reason : " + e.CloseReason.ToString());
                        // Standby is checked again because a sequence can start while the confirm
                        // dialog is open.
                        if (jigManager.GetWholeInformation.IsStandBy)
                        {
                            Cursor = Cursors.WaitCursor;
                            ControlBox = !ControlBox;
                            await jigManager.GetWholeInformation.CanExit();
                            exitXToolStripMenuItem.Enabled = false;
                            await jigManager.BeforeExit();
                            isForceExit = true;
                            Application.Exit();
                            return;
                        }

                        await Instance.ModalDialogAsync("Already sequence runing. If you want to exit the application, Please push \"Close Button\" again.", "Comfirm", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    // Aborted but not standing by: the close is refused without a message.
                    e.Cancel = true;
                }
            }
            catch
            {
                JigLogManager.Instance.SetErrorAsync("exception JigForm_FormClosing()");
            }
        }

        /// <summary>
        /// Runs the manager's final cleanup once the form has closed.
        /// </summary>
        private async void JigForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            await jigManager.AfterExit();
        }

        private void LanteVoVersionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var versionForm = new JigDiaglogVersion();
            versionForm.ShowDialog();
        }


        /// <summary>
        /// Checked moves the splitter to 0, giving the whole container to the log panel; unchecked
        /// restores the saved split.
        /// </summary>
        private void LogOnOffCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (LogOnOffCheckBox.CheckState.Equals(CheckState.Checked))
            {
                JigFormSplitContainer.SplitterDistance = 0;
            }
            else
            {
                JigFormSplitContainer.SplitterDistance = defaultSplitDistance;
            }
        }

        private void JigToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // A missing jig log is only logged, while the other log menu entries also show an
                // error dialog.
                if (!JigLog.Instance.OpenFile(jigManager.GetNowStatus.IsFilnalized))
                {
                    JigLogManager.Instance.SetErrorAsync("Jig-Log File not found.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void EmcToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (!EmcLog.Instance.OpenFile(jigManager.GetNowStatus.IsFilnalized))
                {
                    var message = "Emc Log File not exist";
                    ModalDialog(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    JigLogManager.Instance.SetWarnAsync(message);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void SocToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (!SocLog.Instance.OpenFile(jigManager.GetNowStatus.IsFilnalized))
                {
                    var message = "Soc Log File not exist";
                    ModalDialog(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    JigLogManager.Instance.SetWarnAsync(message);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void EapToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (!EapLog.Instance.OpenFile(jigManager.GetNowStatus.IsFilnalized))
                {
                    var message = "Eap Log File not exist";
                    ModalDialog(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    JigLogManager.Instance.SetWarnAsync(message);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lets the user pick any file under the log base folder and opens it. The filter starts on
        /// all files (index 2); a failure to open is logged as a warning, and the dialog is
        /// disposed afterwards.
        /// </summary>
        private void OtherToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog
            {
                FileName = string.Empty,
                InitialDirectory = JigCommon.LogPathBase,
                Filter = "LOG file(*.log)|*.log;|ALL file(*.*)|*.*",
                FilterIndex = 2,
                Title = "Please select the file to open.",
                RestoreDirectory = true,
                CheckFileExists = true,
                CheckPathExists = true
            };

            try
            {
                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    JigCommon.OpenFile(fileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetWarnAsync("File not opened." + ex.Message);
            }

            fileDialog.Dispose();
        }

        private void TotalCountToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (!InspectionTotalCountLog.Instance.OpenFile())
                {
                    var message = "TotalCount Log File not exist";
                    ModalDialog(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    JigLogManager.Instance.SetWarnAsync(message);
                }
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("TotalCount File not found." + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the progress bar width in step with the status strip.
        /// </summary>
        private void JigForm_SizeChanged(object sender, EventArgs e)
        {
            toolStripProgressBar.Width = statusStripProgress.ClientSize.Width - OffsetHeight;
        }

        /// <summary>
        /// Shrinks a Meiryo UI font in 0.5-point steps until "0" measures no wider than fontWidth
        /// pixels, then scales by 1.33. The initial width of 100 makes the loop run when fontWidth
        /// is below 100; at 100 or more it never runs, and startFontSize times 1.33 exceeds the
        /// start, so callers keep their font. If 11.5 is the first size that fits, 11 × 1.33 =
        /// 14.63 is returned.
        /// </summary>
        float FontSize(int fontWidth, float startFontSize)
        {
            // 測定後のサイズ(ドット指定)
            SizeF stringSize = new SizeF(100f, 100f);
            // 測定する文字列
            var measureString = "0";
            // フォントサイズの初期値
            float result = startFontSize;

            // Graphics作成
            Bitmap bmp = new Bitmap(300, 300);
            Graphics g = Graphics.FromImage(bmp);

            // 測定後の幅の挙動について
            while (fontWidth < stringSize.Width)
            {
                // 測定
                stringSize = g.MeasureString(measureString, new Font("Meiryo UI", result));
                // 0.5 ずつ小さくしていく
                result -= 0.5f;
            }

            bmp.Dispose();
            g.Dispose();

            return result * 1.33f; // pt指定
        }

        /// <summary>
        /// Opens a file under data/sequence relative to the current directory; an empty name or a
        /// missing file does nothing. Callers pass the inspection folder plus a file name, or a
        /// Command subpath.
        /// </summary>
        private void InspectionFileOpen(string fileName)
        {
            try
            {
                if (!string.IsNullOrEmpty(fileName))
                {
                    String filePath = "data/sequence/" + fileName;
                    if (File.Exists(filePath))
                    {
                        JigCommon.OpenFile(filePath);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Opens the selected inspection's sequence file; exceptions are logged as errors.
        /// </summary>
        private void SequenceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen(Path.Combine(JigFactoryIni.LineSettings.Inspection, "Sequence.json"));
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("sequence.json File not found." + ex.Message);
            }
        }

        private void InspectionjsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen(Path.Combine(JigFactoryIni.LineSettings.Inspection, "Inspection.json"));
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("inspection.json File not found." + ex.Message);
            }
        }

        /// <summary>
        /// The command files share one folder, whichever inspection is selected.
        /// </summary>
        private void ArbitraryJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {

                InspectionFileOpen("Command/Arbitrary.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("Arbitrary.json File not found." + ex.Message);
            }
        }

        private void BarcodeJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {

                InspectionFileOpen("Command/Barcode.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("Barcode.json File not found." + ex.Message);
            }
        }

        private void DiagJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/Diag.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("Diag.json File not found." + ex.Message);
            }
        }

        private void DiagAuthJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/DiagAuth.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("DiagAuth.json File not found." + ex.Message);
            }
        }

        private void DriveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/Drive.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("Drive.json File not found." + ex.Message);
            }
        }

        private void EapJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/Eap.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("Eap.json File not found." + ex.Message);
            }
        }

        private void EapSocJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/EapSoc.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("EapSoc.json File not found." + ex.Message);
            }
        }

        private void ElectricalSafetyMultiAnalyzerJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/ElectricalSafetyMultiAnalyzer.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("ElectricalSafetyMultiAnalyzer.json File not found." + ex.Message);
            }
        }

        private void EmcJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/Emc.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("Emc.json File not found." + ex.Message);
            }
        }

        private void GroundBondTesterJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/GroundBondTester.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("GroundBondTester.json File not found." + ex.Message);
            }
        }

        private void HdmiTesterJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/HdmiTester.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("HdmiTester.json File not found." + ex.Message);
            }
        }

        private void KernelDiagJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/KernelDiag.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("KernelDiag.json File not found." + ex.Message);
            }
        }

        private void NetworkLoaderJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/NetworkLoader.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("NetworkLoader.json File not found." + ex.Message);
            }
        }

        private void PicJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/Pic.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("Pic.json File not found." + ex.Message);
            }
        }

        private void PicsyJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/Picsy.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("Picsy.json File not found." + ex.Message);
            }
        }

        private void RfidJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/Rfid.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("Rfid.json File not found." + ex.Message);
            }
        }

        private void RaspberryPiJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/RaspberryPi.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("RaspberryPi.json File not found." + ex.Message);
            }
        }

        private void SmallDiagJsonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                InspectionFileOpen("Command/SmallDiag.json");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync("SmallDiag.json File not found." + ex.Message);
            }
        }

        /// <summary>
        /// The info lists are filled only here, each time the user switches tabs.
        /// </summary>
        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshListViewDetailInfo();
        }

        /// <summary>
        /// Accepted only once the previous run is finalized: it sets IsStart, hides Start, waits
        /// until the abort flag clears, then shows Stop. Otherwise the click is only logged.
        /// </summary>
        private async void StartButton_Click(object sender, EventArgs e)
        {
            JigLogManager.Instance.SetInfoAsync("START button was pushed.");

            if (jigManager.GetNowStatus.IsFilnalized)
            {
                jigManager.GetWholeInformation.IsStart = true;
                StartButton.Visible = false;

                while (jigManager.GetWholeInformation.IsAbort)
                {
                    await Task.Delay(1);
                }

                StopButton.Visible = true;
            }

        }

        /// <summary>
        /// Hides Stop at once so it cannot be pressed twice, awaits CanEnd, then shows Start.
        /// </summary>
        private async void StopButton_Click(object sender, EventArgs e)
        {
            JigLogManager.Instance.SetInfoAsync("STOP button was pushed.");
            StopButton.Visible = false;

            await jigManager.GetWholeInformation.CanEnd();
            StartButton.Visible = true;
        }

        /// <summary>
        /// Starts the navigator from the configured folder, passing the selected inspection's
        /// sequence folder after -sp; a failure shows and logs the path.
        /// </summary>
        private void BootNaviToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string NavigatorPath = Path.Combine(Properties.Settings.Default.NaviPath, "SequenceNavigator.exe");

            try
            { 
                Process.Start(NavigatorPath, "-sp " + Path.Combine(JigCommon.SequencePathBase, JigFactoryIni.LineSettings.Inspection));
            }
            catch (Exception ex)
            {
                var message = "Can not open NAVI.\nPath : " + NavigatorPath;
                ModalDialog(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                JigLogManager.Instance.SetErrorAsync(message
                    + Environment.NewLine
                    + ex.Message
                    );
            }
        }

        /// <summary>
        /// Runs the firewall batch file with the "RunAs" verb, passing this executable's path as
        /// its argument, and waits for it. Exit code 0 counts as success; any other code is shown
        /// and logged, and a start failure reports the batch path.
        /// </summary>
        private void FirewallSetupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var fireWallPath = @"C:\Mapps\Tools\firewall\MappsFirewallSetup.bat";
            var jigPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            try
            {

                var process = new Process()
                {
                    StartInfo = {FileName = fireWallPath, Arguments = jigPath, Verb = "RunAs"}
                };
                process.Start();
                process.WaitForExit();
                var exitCode = process.ExitCode;
                process.Close();
                if (exitCode == 0)
                {
                    var success = "Successfully firewall setup.";
                    ModalDialog(success, "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    JigLogManager.Instance.SetDebugAsync(success);
                }
                else
                {
                    var message = $"Error firewall setup.\nExitCode:{exitCode}";
                    ModalDialog(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    JigLogManager.Instance.SetErrorAsync(message);
                }
            }
            catch (Exception ex)
            {
                var message = "Can not open firewall setup.\nPath : " + fireWallPath;
                ModalDialog(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                JigLogManager.Instance.SetErrorAsync(message
                    + Environment.NewLine
                    + ex.Message
                );
            }
        }

        /// <summary>
        /// Allowed only while Start is visible. It reloads the manager, rebuilds the lists and
        /// tree, and shows Stop, with the menu entry disabled during the await. A
        /// JigCustomException shows the error and exits like a failed Load.
        /// </summary>
        private async void ReloadToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (StartButton.Visible)
                {
                    ReloadToolStripMenuItem.Enabled = false;

                    await jigManager.Reload();
                    StartData();
                    StartUI();
                    EnableStop();

                    ReloadToolStripMenuItem.Enabled = true;
                }
                else
                {
                    var message = $"Can not reload.";
                    ModalDialog(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
            catch (JigCustomException cs)
            {
                JigErrorDefinition.Data errorData = JigErrorDefinition.GetErrorData(cs.DepartureInfo);
                string message = string.Format("ErrorCode : {0} / Message : {1}", errorData.ErrorCodeToString(), errorData.Message + "\n" + cs.AppendMessage);
                JigLogManager.Instance.SetErrorAsync(message);
                ModalDialog(message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                isForceExit = true;
                Application.Exit();
                return;
            }
        }

        /// <summary>
        /// One traceability value and its display status; the copy constructor is used for the
        /// snapshots in DetectChangeStatus.
        /// </summary>
        public class TraceabilityViewer
        {
            public TraceabilityViewer()
            {
                Value = string.Empty;
                Status = State.Normal;
            }

            public TraceabilityViewer(TraceabilityViewer viewer)
            {
                Value = viewer.Value;
                Status = viewer.Status;
            }

            public string Value { get; set; }

            public State Status { get; set; }

            /// <summary>
            /// Normal rows show plainly, Select moves the grid's current row there, and Error
            /// selects the row in red.
            /// </summary>
            public enum State
            {
                Normal = 0,
                Select = 1,
                Error = 2,
            }
        }

        /// <summary>
        /// Equality for traceability snapshot entries, by key, status and value text.
        /// </summary>
        private class Comparer : IEqualityComparer<KeyValuePair<string, TraceabilityViewer>>
        {
            public bool Equals(KeyValuePair<string, TraceabilityViewer> lhs, KeyValuePair<string, TraceabilityViewer> rhs)
            {
                if (lhs.Key == rhs.Key && lhs.Value.Status == rhs.Value.Status && lhs.Value.Value == rhs.Value.Value)
                {
                    return true;
                }
                return false;
            }

            public int GetHashCode(KeyValuePair<string, TraceabilityViewer> obj)
            {
                return obj.Value.GetHashCode() ^ obj.Key.GetHashCode();
            }
        }

        /// <summary>
        /// Row indexes of the info list; the numbers must match the order of tabInfoDic, from which
        /// StartData adds the rows.
        /// </summary>
        private enum TabInfoItem
        {
            AssyId = 0,
            ImageId = 1,
            BoardId = 2,
            ProductName = 3,
            ProductCode = 4,
            ProductSerial = 5,
            ModelType = 6,
            DiagVersion = 7,
            SdkVersion = 8,
            DriveSerial = 9,
            BuModelCode = 10,
            OpSerial = 11,
            OpId = 12,
            DiagAllRunArgs = 13,
            NandInfo = 14,
            SsdPercentageUsed = 15,
            SsdAvailableSpare = 16,
            SymptomCode = 17,
        }

        /// <summary>
        /// Row indexes of the tester info list, in the order of tabTesterInfoDic.
        /// </summary>
        private enum TabTesterInfoItem
        {
            VaName = 0,
            SerialNo = 1,
            MainFwVersion = 2,
            HdmiFwVersion = 3,
            FpgaVersion = 4,
            Calibration = 5,
            ConfigVersion = 6,
        }
    }
    #endregion
}
