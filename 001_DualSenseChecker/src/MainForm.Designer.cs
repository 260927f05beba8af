using System.Windows.Forms;

namespace DualSense_Checker
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.Label label8;
            System.Windows.Forms.Label label9;
            System.Windows.Forms.Label BatteryLevelLabel;
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.Label label1;
            this.EnumerateTimer = new System.Windows.Forms.Timer(this.components);
            this.StickLPictureBox = new System.Windows.Forms.PictureBox();
            this.StickRPictureBox = new System.Windows.Forms.PictureBox();
            this.StickRNormLabel = new System.Windows.Forms.Label();
            this.StickLNormLabel = new System.Windows.Forms.Label();
            this.DeviceGroupBox = new System.Windows.Forms.GroupBox();
            this.ManufacturingInfoTextBox = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.SwInfoTextBox = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.HwInfoTextBox = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.KeyGroupBox = new System.Windows.Forms.GroupBox();
            this.LX255PictureBox = new System.Windows.Forms.PictureBox();
            this.LX0PictureBox = new System.Windows.Forms.PictureBox();
            this.LY255PictureBox = new System.Windows.Forms.PictureBox();
            this.LY0PictureBox = new System.Windows.Forms.PictureBox();
            this.RX255PictureBox = new System.Windows.Forms.PictureBox();
            this.RX0PictureBox = new System.Windows.Forms.PictureBox();
            this.RY255PictureBox = new System.Windows.Forms.PictureBox();
            this.RY0PictureBox = new System.Windows.Forms.PictureBox();
            this.label14 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.R3PictureBox = new System.Windows.Forms.PictureBox();
            this.L3PictureBox = new System.Windows.Forms.PictureBox();
            this.HoldModeCheckBox = new System.Windows.Forms.CheckBox();
            this.StickPlotModeGroupBox = new System.Windows.Forms.GroupBox();
            this.StickPlotModeCheckBox = new System.Windows.Forms.CheckBox();
            this.StickLineRadioButton = new System.Windows.Forms.RadioButton();
            this.StickDotRadioButton = new System.Windows.Forms.RadioButton();
            this.StickPointRadioButton = new System.Windows.Forms.RadioButton();
            this.label2 = new System.Windows.Forms.Label();
            this.PsLabel = new System.Windows.Forms.Label();
            this.R1Label = new System.Windows.Forms.Label();
            this.R2Label = new System.Windows.Forms.Label();
            this.L1Label = new System.Windows.Forms.Label();
            this.L2Label = new System.Windows.Forms.Label();
            this.MotionSensorGroupBox = new System.Windows.Forms.GroupBox();
            this.GyroZoomLabel = new System.Windows.Forms.Label();
            this.GyroZoomMapPictureBox = new System.Windows.Forms.PictureBox();
            this.AccelZoomLabel = new System.Windows.Forms.Label();
            this.AccelZoomMapPictureBox = new System.Windows.Forms.PictureBox();
            this.AccLabel = new System.Windows.Forms.Label();
            this.GyroLabel = new System.Windows.Forms.Label();
            this.AccPictureBox = new System.Windows.Forms.PictureBox();
            this.AccZCheckBox = new System.Windows.Forms.CheckBox();
            this.AccYCheckBox = new System.Windows.Forms.CheckBox();
            this.AccXCheckBox = new System.Windows.Forms.CheckBox();
            this.AccZLabel = new System.Windows.Forms.Label();
            this.AccZTextBox = new System.Windows.Forms.TextBox();
            this.GyroPictureBox = new System.Windows.Forms.PictureBox();
            this.GyroXTextBox = new System.Windows.Forms.TextBox();
            this.AccYLabel = new System.Windows.Forms.Label();
            this.GyroXLabel = new System.Windows.Forms.Label();
            this.AccYTextBox = new System.Windows.Forms.TextBox();
            this.GyroYTextBox = new System.Windows.Forms.TextBox();
            this.AccXLable = new System.Windows.Forms.Label();
            this.GyroYLabel = new System.Windows.Forms.Label();
            this.AccXTextBox = new System.Windows.Forms.TextBox();
            this.GyroZTextBox = new System.Windows.Forms.TextBox();
            this.GyroZCheckBox = new System.Windows.Forms.CheckBox();
            this.GyroZLabel = new System.Windows.Forms.Label();
            this.GyroYCheckBox = new System.Windows.Forms.CheckBox();
            this.GyroXCheckBox = new System.Windows.Forms.CheckBox();
            this.GyroZoomTrackBar = new System.Windows.Forms.TrackBar();
            this.AccelZoomTrackBar = new System.Windows.Forms.TrackBar();
            this.TouchDataGroupBox = new System.Windows.Forms.GroupBox();
            this.TouchPadDataLabel = new System.Windows.Forms.Label();
            this.R2PictureBox = new System.Windows.Forms.PictureBox();
            this.R1PictureBox = new System.Windows.Forms.PictureBox();
            this.CirclePictureBox = new System.Windows.Forms.PictureBox();
            this.CrossPictureBox = new System.Windows.Forms.PictureBox();
            this.MicPictureBox = new System.Windows.Forms.PictureBox();
            this.TouchPadPictureBox = new System.Windows.Forms.PictureBox();
            this.OptionPictureBox = new System.Windows.Forms.PictureBox();
            this.R2ValLabel = new System.Windows.Forms.Label();
            this.PSPictureBox = new System.Windows.Forms.PictureBox();
            this.SquarePictureBox = new System.Windows.Forms.PictureBox();
            this.TrianglePictureBox = new System.Windows.Forms.PictureBox();
            this.L1PictureBox = new System.Windows.Forms.PictureBox();
            this.L2PictureBox = new System.Windows.Forms.PictureBox();
            this.AnalogLPictureBox = new System.Windows.Forms.PictureBox();
            this.L2ValLabel = new System.Windows.Forms.Label();
            this.AnalogRPictureBox = new System.Windows.Forms.PictureBox();
            this.CreatePictureBox = new System.Windows.Forms.PictureBox();
            this.UpPictureBox = new System.Windows.Forms.PictureBox();
            this.DownPictureBox = new System.Windows.Forms.PictureBox();
            this.LeftPictureBox = new System.Windows.Forms.PictureBox();
            this.RightPictureBox = new System.Windows.Forms.PictureBox();
            this.L3SpecNgPictureBox = new System.Windows.Forms.PictureBox();
            this.R3SpecNgPictureBox = new System.Windows.Forms.PictureBox();
            this.OptionsLabel = new System.Windows.Forms.Label();
            this.CreateLabel = new System.Windows.Forms.Label();
            this.NewLedGroupBox = new System.Windows.Forms.GroupBox();
            this.MuteButtonLedGroupBox = new System.Windows.Forms.GroupBox();
            this.AllMutedButton = new System.Windows.Forms.Button();
            this.MicMutedButton = new System.Windows.Forms.Button();
            this.MicThruButton = new System.Windows.Forms.Button();
            this.LightBarGroupBox = new System.Windows.Forms.GroupBox();
            this.LightBarBlackPictureBox = new System.Windows.Forms.PictureBox();
            this.LightBarOffButton = new System.Windows.Forms.Button();
            this.LightBarAquaPictureBox = new System.Windows.Forms.PictureBox();
            this.LightBarCurrentColorPictureBox = new System.Windows.Forms.PictureBox();
            this.LightBarBluePictureBox = new System.Windows.Forms.PictureBox();
            this.LightBarRTextBox = new System.Windows.Forms.TextBox();
            this.LightBarWhitePictureBox = new System.Windows.Forms.PictureBox();
            this.LightBarBTextBox = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.LightBarRedPictureBox = new System.Windows.Forms.PictureBox();
            this.label11 = new System.Windows.Forms.Label();
            this.LightBarGTextBox = new System.Windows.Forms.TextBox();
            this.LightBarLimePictureBox = new System.Windows.Forms.PictureBox();
            this.label12 = new System.Windows.Forms.Label();
            this.LightBarOnButton = new System.Windows.Forms.Button();
            this.LightBarMagentaPictureBox = new System.Windows.Forms.PictureBox();
            this.LightBarBTrackBar = new System.Windows.Forms.TrackBar();
            this.LightBarGTrackBar = new System.Windows.Forms.TrackBar();
            this.LightBarYellowPictureBox = new System.Windows.Forms.PictureBox();
            this.LightBarRTrackBar = new System.Windows.Forms.TrackBar();
            this.PlayerIndicatorGroupBox = new System.Windows.Forms.GroupBox();
            this.UserOffButton = new System.Windows.Forms.Button();
            this.Player4Button = new System.Windows.Forms.Button();
            this.Player3Button = new System.Windows.Forms.Button();
            this.Player2Button = new System.Windows.Forms.Button();
            this.Player1Button = new System.Windows.Forms.Button();
            this.BCVibrationGroupBox = new System.Windows.Forms.GroupBox();
            this.ContinuousSendaingCheckBox = new System.Windows.Forms.CheckBox();
            this.label4 = new System.Windows.Forms.Label();
            this.IntervalTextBox = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label38 = new System.Windows.Forms.Label();
            this.label37 = new System.Windows.Forms.Label();
            this.BCVibrationOffButton = new System.Windows.Forms.Button();
            this.BCVibrationOnButton = new System.Windows.Forms.Button();
            this.BCVibrationSmallTextBox = new System.Windows.Forms.TextBox();
            this.BCVibrationSmallTrackBar = new System.Windows.Forms.TrackBar();
            this.BCVibrationLargeTextBox = new System.Windows.Forms.TextBox();
            this.BCVibrationLargeTrackBar = new System.Windows.Forms.TrackBar();
            this.BCVibrationOnTimer = new System.Windows.Forms.Timer(this.components);
            this.AdaptiveTriggerGroupBox = new System.Windows.Forms.GroupBox();
            this.VolCtrl2Top255dButton = new System.Windows.Forms.Button();
            this.OffButton2 = new System.Windows.Forms.Button();
            this.VibS7Button = new System.Windows.Forms.Button();
            this.WeapoS7Button = new System.Windows.Forms.Button();
            this.FeedBackS7Button = new System.Windows.Forms.Button();
            this.AudioGroupBox = new System.Windows.Forms.GroupBox();
            this.SpkSinOnOffButton = new System.Windows.Forms.Button();
            this.HpSinOnOffButton = new System.Windows.Forms.Button();
            this.HpDetectPictureBox = new System.Windows.Forms.PictureBox();
            this.MicDetectPictureBox = new System.Windows.Forms.PictureBox();
            this.BatteryGroupBox = new System.Windows.Forms.GroupBox();
            this.BatteryLevelTextBox = new System.Windows.Forms.TextBox();
            this.ChargeStatusTextBox = new System.Windows.Forms.TextBox();
            this.MainFormPanel = new System.Windows.Forms.Panel();
            this.MicLoopOffButton = new System.Windows.Forms.Button();
            this.MicGroupBox = new System.Windows.Forms.GroupBox();
            this.HeadsetMicTestButton = new System.Windows.Forms.Button();
            this.BuiltInMicTestButton = new System.Windows.Forms.Button();
            this.MenuStrip = new System.Windows.Forms.MenuStrip();
            this.helpHToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.AboutAToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.BtConnectCheckTimer = new System.Windows.Forms.Timer(this.components);
            label1 = new System.Windows.Forms.Label();
            label8 = new System.Windows.Forms.Label();
            BatteryLevelLabel = new System.Windows.Forms.Label();
            label9 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.StickLPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.StickRPictureBox)).BeginInit();
            this.DeviceGroupBox.SuspendLayout();
            this.KeyGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LX255PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LX0PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LY255PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LY0PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.RX255PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.RX0PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.RY255PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.RY0PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.R3PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.L3PictureBox)).BeginInit();
            this.StickPlotModeGroupBox.SuspendLayout();
            this.MotionSensorGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.GyroZoomMapPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.AccelZoomMapPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.AccPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.GyroPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.GyroZoomTrackBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.AccelZoomTrackBar)).BeginInit();
            this.TouchDataGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.R2PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.R1PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CirclePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CrossPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.MicPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TouchPadPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.OptionPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.PSPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SquarePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TrianglePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.L1PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.L2PictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.AnalogLPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.AnalogRPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CreatePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.UpPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.DownPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LeftPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.RightPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.L3SpecNgPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.R3SpecNgPictureBox)).BeginInit();
            this.NewLedGroupBox.SuspendLayout();
            this.MuteButtonLedGroupBox.SuspendLayout();
            this.LightBarGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarBlackPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarAquaPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarCurrentColorPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarBluePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarWhitePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarRedPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarLimePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarMagentaPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarBTrackBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarGTrackBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarYellowPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarRTrackBar)).BeginInit();
            this.PlayerIndicatorGroupBox.SuspendLayout();
            this.BCVibrationGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.BCVibrationSmallTrackBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.BCVibrationLargeTrackBar)).BeginInit();
            this.AdaptiveTriggerGroupBox.SuspendLayout();
            this.AudioGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.HpDetectPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.MicDetectPictureBox)).BeginInit();
            this.BatteryGroupBox.SuspendLayout();
            this.MainFormPanel.SuspendLayout();
            this.MicGroupBox.SuspendLayout();
            this.MenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(38, 21);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(72, 13);
            label1.TabIndex = 1;
            label1.Text = "MIC Detect";
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new System.Drawing.Point(38, 44);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(111, 13);
            label8.TabIndex = 3;
            label8.Text = "Headphone Detect";
            // 
            // BatteryLevelLabel
            // 
            BatteryLevelLabel.AutoSize = true;
            BatteryLevelLabel.Location = new System.Drawing.Point(6, 18);
            BatteryLevelLabel.Name = "BatteryLevelLabel";
            BatteryLevelLabel.Size = new System.Drawing.Size(90, 13);
            BatteryLevelLabel.TabIndex = 0;
            BatteryLevelLabel.Text = "Battery Level :";
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new System.Drawing.Point(6, 61);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(95, 13);
            label9.TabIndex = 1;
            label9.Text = "Charge Status :";
            // 
            // EnumerateTimer
            // 
            this.EnumerateTimer.Tick += new System.EventHandler(this.EnumerateTimer_Tick);
            // 
            // StickLPictureBox
            // 
            this.StickLPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.StickLPictureBox.Location = new System.Drawing.Point(26, 344);
            this.StickLPictureBox.Name = "StickLPictureBox";
            this.StickLPictureBox.Size = new System.Drawing.Size(85, 85);
            this.StickLPictureBox.TabIndex = 65;
            this.StickLPictureBox.TabStop = false;
            // 
            // StickRPictureBox
            // 
            this.StickRPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.StickRPictureBox.Location = new System.Drawing.Point(410, 344);
            this.StickRPictureBox.Name = "StickRPictureBox";
            this.StickRPictureBox.Size = new System.Drawing.Size(85, 85);
            this.StickRPictureBox.TabIndex = 66;
            this.StickRPictureBox.TabStop = false;
            // 
            // StickRNormLabel
            // 
            this.StickRNormLabel.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.StickRNormLabel.Location = new System.Drawing.Point(402, 454);
            this.StickRNormLabel.Name = "StickRNormLabel";
            this.StickRNormLabel.Size = new System.Drawing.Size(110, 35);
            this.StickRNormLabel.TabIndex = 68;
            this.StickRNormLabel.Text = "(X, Y)\r\n(X, Y)";
            this.StickRNormLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // StickLNormLabel
            // 
            this.StickLNormLabel.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.StickLNormLabel.Location = new System.Drawing.Point(11, 454);
            this.StickLNormLabel.Name = "StickLNormLabel";
            this.StickLNormLabel.Size = new System.Drawing.Size(110, 35);
            this.StickLNormLabel.TabIndex = 67;
            this.StickLNormLabel.Text = "(X, Y)\r\n(X, Y)";
            this.StickLNormLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // DeviceGroupBox
            // 
            this.DeviceGroupBox.Controls.Add(this.ManufacturingInfoTextBox);
            this.DeviceGroupBox.Controls.Add(this.label7);
            this.DeviceGroupBox.Controls.Add(this.SwInfoTextBox);
            this.DeviceGroupBox.Controls.Add(this.label6);
            this.DeviceGroupBox.Controls.Add(this.HwInfoTextBox);
            this.DeviceGroupBox.Controls.Add(this.label3);
            this.DeviceGroupBox.Location = new System.Drawing.Point(12, 4);
            this.DeviceGroupBox.Name = "DeviceGroupBox";
            this.DeviceGroupBox.Size = new System.Drawing.Size(457, 365);
            this.DeviceGroupBox.TabIndex = 69;
            this.DeviceGroupBox.TabStop = false;
            this.DeviceGroupBox.Text = "Device Information";
            // 
            // ManufacturingInfoTextBox
            // 
            this.ManufacturingInfoTextBox.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.ManufacturingInfoTextBox.Location = new System.Drawing.Point(14, 214);
            this.ManufacturingInfoTextBox.Multiline = true;
            this.ManufacturingInfoTextBox.Name = "ManufacturingInfoTextBox";
            this.ManufacturingInfoTextBox.ReadOnly = true;
            this.ManufacturingInfoTextBox.Size = new System.Drawing.Size(428, 137);
            this.ManufacturingInfoTextBox.TabIndex = 7;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(11, 198);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(155, 13);
            this.label7.TabIndex = 8;
            this.label7.Text = "Manufacturing Information";
            // 
            // SwInfoTextBox
            // 
            this.SwInfoTextBox.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.SwInfoTextBox.Location = new System.Drawing.Point(14, 84);
            this.SwInfoTextBox.Multiline = true;
            this.SwInfoTextBox.Name = "SwInfoTextBox";
            this.SwInfoTextBox.ReadOnly = true;
            this.SwInfoTextBox.Size = new System.Drawing.Size(428, 110);
            this.SwInfoTextBox.TabIndex = 5;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(13, 70);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(93, 13);
            this.label6.TabIndex = 6;
            this.label6.Text = "SW Information";
            // 
            // HwInfoTextBox
            // 
            this.HwInfoTextBox.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.HwInfoTextBox.Location = new System.Drawing.Point(14, 32);
            this.HwInfoTextBox.Multiline = true;
            this.HwInfoTextBox.Name = "HwInfoTextBox";
            this.HwInfoTextBox.ReadOnly = true;
            this.HwInfoTextBox.Size = new System.Drawing.Size(428, 34);
            this.HwInfoTextBox.TabIndex = 1;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(13, 16);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(93, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "HW Information";
            // 
            // KeyGroupBox
            // 
            this.KeyGroupBox.Controls.Add(this.LX255PictureBox);
            this.KeyGroupBox.Controls.Add(this.LX0PictureBox);
            this.KeyGroupBox.Controls.Add(this.LY255PictureBox);
            this.KeyGroupBox.Controls.Add(this.LY0PictureBox);
            this.KeyGroupBox.Controls.Add(this.RX255PictureBox);
            this.KeyGroupBox.Controls.Add(this.RX0PictureBox);
            this.KeyGroupBox.Controls.Add(this.RY255PictureBox);
            this.KeyGroupBox.Controls.Add(this.RY0PictureBox);
            this.KeyGroupBox.Controls.Add(this.label14);
            this.KeyGroupBox.Controls.Add(this.label13);
            this.KeyGroupBox.Controls.Add(this.R3PictureBox);
            this.KeyGroupBox.Controls.Add(this.L3PictureBox);
            this.KeyGroupBox.Controls.Add(this.HoldModeCheckBox);
            this.KeyGroupBox.Controls.Add(this.StickPlotModeGroupBox);
            this.KeyGroupBox.Controls.Add(this.StickRPictureBox);
            this.KeyGroupBox.Controls.Add(this.label2);
            this.KeyGroupBox.Controls.Add(this.PsLabel);
            this.KeyGroupBox.Controls.Add(this.R1Label);
            this.KeyGroupBox.Controls.Add(this.R2Label);
            this.KeyGroupBox.Controls.Add(this.L1Label);
            this.KeyGroupBox.Controls.Add(this.L2Label);
            this.KeyGroupBox.Controls.Add(this.MotionSensorGroupBox);
            this.KeyGroupBox.Controls.Add(this.TouchDataGroupBox);
            this.KeyGroupBox.Controls.Add(this.R2PictureBox);
            this.KeyGroupBox.Controls.Add(this.R1PictureBox);
            this.KeyGroupBox.Controls.Add(this.CirclePictureBox);
            this.KeyGroupBox.Controls.Add(this.CrossPictureBox);
            this.KeyGroupBox.Controls.Add(this.MicPictureBox);
            this.KeyGroupBox.Controls.Add(this.TouchPadPictureBox);
            this.KeyGroupBox.Controls.Add(this.OptionPictureBox);
            this.KeyGroupBox.Controls.Add(this.R2ValLabel);
            this.KeyGroupBox.Controls.Add(this.PSPictureBox);
            this.KeyGroupBox.Controls.Add(this.SquarePictureBox);
            this.KeyGroupBox.Controls.Add(this.TrianglePictureBox);
            this.KeyGroupBox.Controls.Add(this.L1PictureBox);
            this.KeyGroupBox.Controls.Add(this.L2PictureBox);
            this.KeyGroupBox.Controls.Add(this.AnalogLPictureBox);
            this.KeyGroupBox.Controls.Add(this.L2ValLabel);
            this.KeyGroupBox.Controls.Add(this.AnalogRPictureBox);
            this.KeyGroupBox.Controls.Add(this.CreatePictureBox);
            this.KeyGroupBox.Controls.Add(this.UpPictureBox);
            this.KeyGroupBox.Controls.Add(this.DownPictureBox);
            this.KeyGroupBox.Controls.Add(this.LeftPictureBox);
            this.KeyGroupBox.Controls.Add(this.RightPictureBox);
            this.KeyGroupBox.Controls.Add(this.StickLPictureBox);
            this.KeyGroupBox.Controls.Add(this.L3SpecNgPictureBox);
            this.KeyGroupBox.Controls.Add(this.R3SpecNgPictureBox);
            this.KeyGroupBox.Controls.Add(this.StickLNormLabel);
            this.KeyGroupBox.Controls.Add(this.StickRNormLabel);
            this.KeyGroupBox.Controls.Add(this.OptionsLabel);
            this.KeyGroupBox.Controls.Add(this.CreateLabel);
            this.KeyGroupBox.Location = new System.Drawing.Point(12, 373);
            this.KeyGroupBox.Name = "KeyGroupBox";
            this.KeyGroupBox.Size = new System.Drawing.Size(831, 520);
            this.KeyGroupBox.TabIndex = 70;
            this.KeyGroupBox.TabStop = false;
            this.KeyGroupBox.Text = "Button / Stick / Touch Pad";
            // 
            // LX255PictureBox
            // 
            this.LX255PictureBox.Location = new System.Drawing.Point(121, 345);
            this.LX255PictureBox.Name = "LX255PictureBox";
            this.LX255PictureBox.Size = new System.Drawing.Size(12, 85);
            this.LX255PictureBox.TabIndex = 205;
            this.LX255PictureBox.TabStop = false;
            // 
            // LX0PictureBox
            // 
            this.LX0PictureBox.Location = new System.Drawing.Point(4, 344);
            this.LX0PictureBox.Name = "LX0PictureBox";
            this.LX0PictureBox.Size = new System.Drawing.Size(12, 85);
            this.LX0PictureBox.TabIndex = 204;
            this.LX0PictureBox.TabStop = false;
            // 
            // LY255PictureBox
            // 
            this.LY255PictureBox.Location = new System.Drawing.Point(26, 439);
            this.LY255PictureBox.Name = "LY255PictureBox";
            this.LY255PictureBox.Size = new System.Drawing.Size(85, 12);
            this.LY255PictureBox.TabIndex = 203;
            this.LY255PictureBox.TabStop = false;
            // 
            // LY0PictureBox
            // 
            this.LY0PictureBox.Location = new System.Drawing.Point(26, 322);
            this.LY0PictureBox.Name = "LY0PictureBox";
            this.LY0PictureBox.Size = new System.Drawing.Size(85, 12);
            this.LY0PictureBox.TabIndex = 202;
            this.LY0PictureBox.TabStop = false;
            // 
            // RX255PictureBox
            // 
            this.RX255PictureBox.Location = new System.Drawing.Point(505, 344);
            this.RX255PictureBox.Name = "RX255PictureBox";
            this.RX255PictureBox.Size = new System.Drawing.Size(12, 85);
            this.RX255PictureBox.TabIndex = 201;
            this.RX255PictureBox.TabStop = false;
            // 
            // RX0PictureBox
            // 
            this.RX0PictureBox.Location = new System.Drawing.Point(388, 344);
            this.RX0PictureBox.Name = "RX0PictureBox";
            this.RX0PictureBox.Size = new System.Drawing.Size(12, 85);
            this.RX0PictureBox.TabIndex = 200;
            this.RX0PictureBox.TabStop = false;
            // 
            // RY255PictureBox
            // 
            this.RY255PictureBox.Location = new System.Drawing.Point(410, 439);
            this.RY255PictureBox.Name = "RY255PictureBox";
            this.RY255PictureBox.Size = new System.Drawing.Size(85, 12);
            this.RY255PictureBox.TabIndex = 199;
            this.RY255PictureBox.TabStop = false;
            // 
            // RY0PictureBox
            // 
            this.RY0PictureBox.Location = new System.Drawing.Point(413, 322);
            this.RY0PictureBox.Name = "RY0PictureBox";
            this.RY0PictureBox.Size = new System.Drawing.Size(85, 12);
            this.RY0PictureBox.TabIndex = 198;
            this.RY0PictureBox.TabStop = false;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label14.Location = new System.Drawing.Point(347, 419);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(24, 13);
            this.label14.TabIndex = 195;
            this.label14.Text = "R3";
            this.label14.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label13.Location = new System.Drawing.Point(151, 419);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(23, 13);
            this.label13.TabIndex = 194;
            this.label13.Text = "L3";
            this.label13.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // R3PictureBox
            // 
            this.R3PictureBox.Location = new System.Drawing.Point(332, 362);
            this.R3PictureBox.Name = "R3PictureBox";
            this.R3PictureBox.Size = new System.Drawing.Size(50, 50);
            this.R3PictureBox.TabIndex = 193;
            this.R3PictureBox.TabStop = false;
            // 
            // L3PictureBox
            // 
            this.L3PictureBox.Location = new System.Drawing.Point(138, 362);
            this.L3PictureBox.Name = "L3PictureBox";
            this.L3PictureBox.Size = new System.Drawing.Size(50, 50);
            this.L3PictureBox.TabIndex = 192;
            this.L3PictureBox.TabStop = false;
            // 
            // HoldModeCheckBox
            // 
            this.HoldModeCheckBox.AutoSize = true;
            this.HoldModeCheckBox.Font = new System.Drawing.Font("MS UI Gothic", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.HoldModeCheckBox.Location = new System.Drawing.Point(14, 493);
            this.HoldModeCheckBox.Name = "HoldModeCheckBox";
            this.HoldModeCheckBox.Size = new System.Drawing.Size(102, 19);
            this.HoldModeCheckBox.TabIndex = 191;
            this.HoldModeCheckBox.Text = "Hold Mode";
            this.HoldModeCheckBox.UseVisualStyleBackColor = true;
            this.HoldModeCheckBox.CheckedChanged += new System.EventHandler(this.HoldModeCheckBox_CheckedChanged);
            // 
            // StickPlotModeGroupBox
            // 
            this.StickPlotModeGroupBox.Controls.Add(this.StickPlotModeCheckBox);
            this.StickPlotModeGroupBox.Controls.Add(this.StickLineRadioButton);
            this.StickPlotModeGroupBox.Controls.Add(this.StickDotRadioButton);
            this.StickPlotModeGroupBox.Controls.Add(this.StickPointRadioButton);
            this.StickPlotModeGroupBox.Location = new System.Drawing.Point(132, 476);
            this.StickPlotModeGroupBox.Name = "StickPlotModeGroupBox";
            this.StickPlotModeGroupBox.Size = new System.Drawing.Size(260, 40);
            this.StickPlotModeGroupBox.TabIndex = 190;
            this.StickPlotModeGroupBox.TabStop = false;
            this.StickPlotModeGroupBox.Text = "Plot Mode (Stick)";
            // 
            // StickPlotModeCheckBox
            // 
            this.StickPlotModeCheckBox.AutoSize = true;
            this.StickPlotModeCheckBox.Location = new System.Drawing.Point(6, 19);
            this.StickPlotModeCheckBox.Name = "StickPlotModeCheckBox";
            this.StickPlotModeCheckBox.Size = new System.Drawing.Size(83, 17);
            this.StickPlotModeCheckBox.TabIndex = 65;
            this.StickPlotModeCheckBox.Text = "Plot Mode";
            this.StickPlotModeCheckBox.UseVisualStyleBackColor = true;
            this.StickPlotModeCheckBox.CheckedChanged += new System.EventHandler(this.StickPlotModeCheckBox_CheckedChanged);
            // 
            // StickLineRadioButton
            // 
            this.StickLineRadioButton.AutoSize = true;
            this.StickLineRadioButton.Checked = true;
            this.StickLineRadioButton.Location = new System.Drawing.Point(95, 19);
            this.StickLineRadioButton.Name = "StickLineRadioButton";
            this.StickLineRadioButton.Size = new System.Drawing.Size(49, 17);
            this.StickLineRadioButton.TabIndex = 1;
            this.StickLineRadioButton.TabStop = true;
            this.StickLineRadioButton.Text = "Line";
            this.StickLineRadioButton.UseVisualStyleBackColor = true;
            this.StickLineRadioButton.CheckedChanged += new System.EventHandler(this.StickLineRadioButton_CheckedChanged);
            // 
            // StickDotRadioButton
            // 
            this.StickDotRadioButton.AutoSize = true;
            this.StickDotRadioButton.Location = new System.Drawing.Point(150, 19);
            this.StickDotRadioButton.Name = "StickDotRadioButton";
            this.StickDotRadioButton.Size = new System.Drawing.Size(45, 17);
            this.StickDotRadioButton.TabIndex = 2;
            this.StickDotRadioButton.Text = "Dot";
            this.StickDotRadioButton.UseVisualStyleBackColor = true;
            this.StickDotRadioButton.CheckedChanged += new System.EventHandler(this.StickDotRadioButton_CheckedChanged);
            // 
            // StickPointRadioButton
            // 
            this.StickPointRadioButton.AutoSize = true;
            this.StickPointRadioButton.Location = new System.Drawing.Point(201, 19);
            this.StickPointRadioButton.Name = "StickPointRadioButton";
            this.StickPointRadioButton.Size = new System.Drawing.Size(55, 17);
            this.StickPointRadioButton.TabIndex = 3;
            this.StickPointRadioButton.Text = "Point";
            this.StickPointRadioButton.UseVisualStyleBackColor = true;
            this.StickPointRadioButton.CheckedChanged += new System.EventHandler(this.StickPointRadioButton_CheckedChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label2.Location = new System.Drawing.Point(244, 447);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(40, 13);
            this.label2.TabIndex = 189;
            this.label2.Text = "Mute";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // PsLabel
            // 
            this.PsLabel.AutoSize = true;
            this.PsLabel.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.PsLabel.Location = new System.Drawing.Point(250, 408);
            this.PsLabel.Name = "PsLabel";
            this.PsLabel.Size = new System.Drawing.Size(25, 13);
            this.PsLabel.TabIndex = 188;
            this.PsLabel.Text = "PS";
            this.PsLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // R1Label
            // 
            this.R1Label.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.R1Label.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.R1Label.Location = new System.Drawing.Point(472, 188);
            this.R1Label.Name = "R1Label";
            this.R1Label.Size = new System.Drawing.Size(35, 18);
            this.R1Label.TabIndex = 185;
            this.R1Label.Text = "R1";
            this.R1Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // R2Label
            // 
            this.R2Label.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.R2Label.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.R2Label.Location = new System.Drawing.Point(472, 165);
            this.R2Label.Name = "R2Label";
            this.R2Label.Size = new System.Drawing.Size(35, 18);
            this.R2Label.TabIndex = 184;
            this.R2Label.Text = "R2";
            this.R2Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // L1Label
            // 
            this.L1Label.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.L1Label.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.L1Label.Location = new System.Drawing.Point(10, 188);
            this.L1Label.Name = "L1Label";
            this.L1Label.Size = new System.Drawing.Size(35, 18);
            this.L1Label.TabIndex = 183;
            this.L1Label.Text = "L1";
            this.L1Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // L2Label
            // 
            this.L2Label.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.L2Label.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.L2Label.Location = new System.Drawing.Point(10, 165);
            this.L2Label.Name = "L2Label";
            this.L2Label.Size = new System.Drawing.Size(35, 18);
            this.L2Label.TabIndex = 182;
            this.L2Label.Text = "L2";
            this.L2Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MotionSensorGroupBox
            // 
            this.MotionSensorGroupBox.Controls.Add(this.GyroZoomLabel);
            this.MotionSensorGroupBox.Controls.Add(this.GyroZoomMapPictureBox);
            this.MotionSensorGroupBox.Controls.Add(this.AccelZoomLabel);
            this.MotionSensorGroupBox.Controls.Add(this.AccelZoomMapPictureBox);
            this.MotionSensorGroupBox.Controls.Add(this.AccLabel);
            this.MotionSensorGroupBox.Controls.Add(this.GyroLabel);
            this.MotionSensorGroupBox.Controls.Add(this.AccPictureBox);
            this.MotionSensorGroupBox.Controls.Add(this.AccZCheckBox);
            this.MotionSensorGroupBox.Controls.Add(this.AccYCheckBox);
            this.MotionSensorGroupBox.Controls.Add(this.AccXCheckBox);
            this.MotionSensorGroupBox.Controls.Add(this.AccZLabel);
            this.MotionSensorGroupBox.Controls.Add(this.AccZTextBox);
            this.MotionSensorGroupBox.Controls.Add(this.GyroPictureBox);
            this.MotionSensorGroupBox.Controls.Add(this.GyroXTextBox);
            this.MotionSensorGroupBox.Controls.Add(this.AccYLabel);
            this.MotionSensorGroupBox.Controls.Add(this.GyroXLabel);
            this.MotionSensorGroupBox.Controls.Add(this.AccYTextBox);
            this.MotionSensorGroupBox.Controls.Add(this.GyroYTextBox);
            this.MotionSensorGroupBox.Controls.Add(this.AccXLable);
            this.MotionSensorGroupBox.Controls.Add(this.GyroYLabel);
            this.MotionSensorGroupBox.Controls.Add(this.AccXTextBox);
            this.MotionSensorGroupBox.Controls.Add(this.GyroZTextBox);
            this.MotionSensorGroupBox.Controls.Add(this.GyroZCheckBox);
            this.MotionSensorGroupBox.Controls.Add(this.GyroZLabel);
            this.MotionSensorGroupBox.Controls.Add(this.GyroYCheckBox);
            this.MotionSensorGroupBox.Controls.Add(this.GyroXCheckBox);
            this.MotionSensorGroupBox.Controls.Add(this.GyroZoomTrackBar);
            this.MotionSensorGroupBox.Controls.Add(this.AccelZoomTrackBar);
            this.MotionSensorGroupBox.Location = new System.Drawing.Point(524, 9);
            this.MotionSensorGroupBox.Name = "MotionSensorGroupBox";
            this.MotionSensorGroupBox.Size = new System.Drawing.Size(300, 448);
            this.MotionSensorGroupBox.TabIndex = 181;
            this.MotionSensorGroupBox.TabStop = false;
            this.MotionSensorGroupBox.Text = "Motion Sensor";
            // 
            // GyroZoomLabel
            // 
            this.GyroZoomLabel.Location = new System.Drawing.Point(252, 416);
            this.GyroZoomLabel.Name = "GyroZoomLabel";
            this.GyroZoomLabel.Size = new System.Drawing.Size(35, 23);
            this.GyroZoomLabel.TabIndex = 156;
            this.GyroZoomLabel.Text = "x1";
            this.GyroZoomLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // GyroZoomMapPictureBox
            // 
            this.GyroZoomMapPictureBox.BackColor = System.Drawing.Color.Black;
            this.GyroZoomMapPictureBox.Location = new System.Drawing.Point(225, 233);
            this.GyroZoomMapPictureBox.Name = "GyroZoomMapPictureBox";
            this.GyroZoomMapPictureBox.Size = new System.Drawing.Size(27, 175);
            this.GyroZoomMapPictureBox.TabIndex = 152;
            this.GyroZoomMapPictureBox.TabStop = false;
            // 
            // AccelZoomLabel
            // 
            this.AccelZoomLabel.Location = new System.Drawing.Point(252, 200);
            this.AccelZoomLabel.Name = "AccelZoomLabel";
            this.AccelZoomLabel.Size = new System.Drawing.Size(35, 23);
            this.AccelZoomLabel.TabIndex = 154;
            this.AccelZoomLabel.Text = "x1";
            this.AccelZoomLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // AccelZoomMapPictureBox
            // 
            this.AccelZoomMapPictureBox.BackColor = System.Drawing.Color.Black;
            this.AccelZoomMapPictureBox.Location = new System.Drawing.Point(225, 19);
            this.AccelZoomMapPictureBox.Name = "AccelZoomMapPictureBox";
            this.AccelZoomMapPictureBox.Size = new System.Drawing.Size(27, 175);
            this.AccelZoomMapPictureBox.TabIndex = 151;
            this.AccelZoomMapPictureBox.TabStop = false;
            // 
            // AccLabel
            // 
            this.AccLabel.AutoSize = true;
            this.AccLabel.BackColor = System.Drawing.Color.Black;
            this.AccLabel.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.AccLabel.ForeColor = System.Drawing.Color.White;
            this.AccLabel.Location = new System.Drawing.Point(14, 22);
            this.AccLabel.Name = "AccLabel";
            this.AccLabel.Size = new System.Drawing.Size(39, 12);
            this.AccLabel.TabIndex = 149;
            this.AccLabel.Text = "Accel";
            // 
            // GyroLabel
            // 
            this.GyroLabel.AutoSize = true;
            this.GyroLabel.BackColor = System.Drawing.Color.Black;
            this.GyroLabel.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.GyroLabel.ForeColor = System.Drawing.Color.White;
            this.GyroLabel.Location = new System.Drawing.Point(14, 236);
            this.GyroLabel.Name = "GyroLabel";
            this.GyroLabel.Size = new System.Drawing.Size(33, 12);
            this.GyroLabel.TabIndex = 150;
            this.GyroLabel.Text = "Gyro";
            // 
            // AccPictureBox
            // 
            this.AccPictureBox.BackColor = System.Drawing.Color.Black;
            this.AccPictureBox.Location = new System.Drawing.Point(8, 19);
            this.AccPictureBox.Name = "AccPictureBox";
            this.AccPictureBox.Size = new System.Drawing.Size(213, 175);
            this.AccPictureBox.TabIndex = 80;
            this.AccPictureBox.TabStop = false;
            // 
            // AccZCheckBox
            // 
            this.AccZCheckBox.AutoSize = true;
            this.AccZCheckBox.Location = new System.Drawing.Point(171, 205);
            this.AccZCheckBox.Name = "AccZCheckBox";
            this.AccZCheckBox.Size = new System.Drawing.Size(15, 14);
            this.AccZCheckBox.TabIndex = 96;
            this.AccZCheckBox.UseVisualStyleBackColor = true;
            this.AccZCheckBox.CheckedChanged += new System.EventHandler(this.AccZCheckBox_CheckedChanged);
            // 
            // AccYCheckBox
            // 
            this.AccYCheckBox.AutoSize = true;
            this.AccYCheckBox.Location = new System.Drawing.Point(88, 205);
            this.AccYCheckBox.Name = "AccYCheckBox";
            this.AccYCheckBox.Size = new System.Drawing.Size(15, 14);
            this.AccYCheckBox.TabIndex = 95;
            this.AccYCheckBox.UseVisualStyleBackColor = true;
            this.AccYCheckBox.CheckedChanged += new System.EventHandler(this.AccYCheckBox_CheckedChanged);
            // 
            // AccXCheckBox
            // 
            this.AccXCheckBox.AutoSize = true;
            this.AccXCheckBox.Location = new System.Drawing.Point(6, 205);
            this.AccXCheckBox.Name = "AccXCheckBox";
            this.AccXCheckBox.Size = new System.Drawing.Size(15, 14);
            this.AccXCheckBox.TabIndex = 94;
            this.AccXCheckBox.UseVisualStyleBackColor = true;
            this.AccXCheckBox.CheckedChanged += new System.EventHandler(this.AccXCheckBox_CheckedChanged);
            // 
            // AccZLabel
            // 
            this.AccZLabel.AutoSize = true;
            this.AccZLabel.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.AccZLabel.ForeColor = System.Drawing.Color.DarkOrange;
            this.AccZLabel.Location = new System.Drawing.Point(188, 206);
            this.AccZLabel.Name = "AccZLabel";
            this.AccZLabel.Size = new System.Drawing.Size(13, 12);
            this.AccZLabel.TabIndex = 87;
            this.AccZLabel.Text = "Z";
            // 
            // AccZTextBox
            // 
            this.AccZTextBox.Location = new System.Drawing.Point(205, 202);
            this.AccZTextBox.Name = "AccZTextBox";
            this.AccZTextBox.ReadOnly = true;
            this.AccZTextBox.Size = new System.Drawing.Size(45, 20);
            this.AccZTextBox.TabIndex = 86;
            this.AccZTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // GyroPictureBox
            // 
            this.GyroPictureBox.BackColor = System.Drawing.Color.Black;
            this.GyroPictureBox.Location = new System.Drawing.Point(8, 233);
            this.GyroPictureBox.Name = "GyroPictureBox";
            this.GyroPictureBox.Size = new System.Drawing.Size(213, 175);
            this.GyroPictureBox.TabIndex = 81;
            this.GyroPictureBox.TabStop = false;
            // 
            // GyroXTextBox
            // 
            this.GyroXTextBox.Location = new System.Drawing.Point(39, 418);
            this.GyroXTextBox.Name = "GyroXTextBox";
            this.GyroXTextBox.ReadOnly = true;
            this.GyroXTextBox.Size = new System.Drawing.Size(45, 20);
            this.GyroXTextBox.TabIndex = 88;
            this.GyroXTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // AccYLabel
            // 
            this.AccYLabel.AutoSize = true;
            this.AccYLabel.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.AccYLabel.ForeColor = System.Drawing.Color.DeepSkyBlue;
            this.AccYLabel.Location = new System.Drawing.Point(105, 206);
            this.AccYLabel.Name = "AccYLabel";
            this.AccYLabel.Size = new System.Drawing.Size(13, 12);
            this.AccYLabel.TabIndex = 85;
            this.AccYLabel.Text = "Y";
            // 
            // GyroXLabel
            // 
            this.GyroXLabel.AutoSize = true;
            this.GyroXLabel.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.GyroXLabel.ForeColor = System.Drawing.Color.DeepPink;
            this.GyroXLabel.Location = new System.Drawing.Point(23, 422);
            this.GyroXLabel.Name = "GyroXLabel";
            this.GyroXLabel.Size = new System.Drawing.Size(13, 12);
            this.GyroXLabel.TabIndex = 89;
            this.GyroXLabel.Text = "X";
            // 
            // AccYTextBox
            // 
            this.AccYTextBox.Location = new System.Drawing.Point(123, 202);
            this.AccYTextBox.Name = "AccYTextBox";
            this.AccYTextBox.ReadOnly = true;
            this.AccYTextBox.Size = new System.Drawing.Size(45, 20);
            this.AccYTextBox.TabIndex = 84;
            this.AccYTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // GyroYTextBox
            // 
            this.GyroYTextBox.Location = new System.Drawing.Point(123, 418);
            this.GyroYTextBox.Name = "GyroYTextBox";
            this.GyroYTextBox.ReadOnly = true;
            this.GyroYTextBox.Size = new System.Drawing.Size(45, 20);
            this.GyroYTextBox.TabIndex = 90;
            this.GyroYTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // AccXLable
            // 
            this.AccXLable.AutoSize = true;
            this.AccXLable.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.AccXLable.ForeColor = System.Drawing.Color.DeepPink;
            this.AccXLable.Location = new System.Drawing.Point(23, 206);
            this.AccXLable.Name = "AccXLable";
            this.AccXLable.Size = new System.Drawing.Size(13, 12);
            this.AccXLable.TabIndex = 83;
            this.AccXLable.Text = "X";
            // 
            // GyroYLabel
            // 
            this.GyroYLabel.AutoSize = true;
            this.GyroYLabel.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.GyroYLabel.ForeColor = System.Drawing.Color.DeepSkyBlue;
            this.GyroYLabel.Location = new System.Drawing.Point(105, 422);
            this.GyroYLabel.Name = "GyroYLabel";
            this.GyroYLabel.Size = new System.Drawing.Size(13, 12);
            this.GyroYLabel.TabIndex = 91;
            this.GyroYLabel.Text = "Y";
            // 
            // AccXTextBox
            // 
            this.AccXTextBox.Location = new System.Drawing.Point(39, 202);
            this.AccXTextBox.Name = "AccXTextBox";
            this.AccXTextBox.ReadOnly = true;
            this.AccXTextBox.Size = new System.Drawing.Size(45, 20);
            this.AccXTextBox.TabIndex = 82;
            this.AccXTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // GyroZTextBox
            // 
            this.GyroZTextBox.Location = new System.Drawing.Point(205, 418);
            this.GyroZTextBox.Name = "GyroZTextBox";
            this.GyroZTextBox.ReadOnly = true;
            this.GyroZTextBox.Size = new System.Drawing.Size(45, 20);
            this.GyroZTextBox.TabIndex = 92;
            this.GyroZTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // GyroZCheckBox
            // 
            this.GyroZCheckBox.AutoSize = true;
            this.GyroZCheckBox.Location = new System.Drawing.Point(171, 421);
            this.GyroZCheckBox.Name = "GyroZCheckBox";
            this.GyroZCheckBox.Size = new System.Drawing.Size(15, 14);
            this.GyroZCheckBox.TabIndex = 99;
            this.GyroZCheckBox.UseVisualStyleBackColor = true;
            this.GyroZCheckBox.CheckedChanged += new System.EventHandler(this.GyroZCheckBox_CheckedChanged);
            // 
            // GyroZLabel
            // 
            this.GyroZLabel.AutoSize = true;
            this.GyroZLabel.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.GyroZLabel.ForeColor = System.Drawing.Color.DarkOrange;
            this.GyroZLabel.Location = new System.Drawing.Point(188, 422);
            this.GyroZLabel.Name = "GyroZLabel";
            this.GyroZLabel.Size = new System.Drawing.Size(13, 12);
            this.GyroZLabel.TabIndex = 93;
            this.GyroZLabel.Text = "Z";
            // 
            // GyroYCheckBox
            // 
            this.GyroYCheckBox.AutoSize = true;
            this.GyroYCheckBox.Location = new System.Drawing.Point(88, 421);
            this.GyroYCheckBox.Name = "GyroYCheckBox";
            this.GyroYCheckBox.Size = new System.Drawing.Size(15, 14);
            this.GyroYCheckBox.TabIndex = 98;
            this.GyroYCheckBox.UseVisualStyleBackColor = true;
            this.GyroYCheckBox.CheckedChanged += new System.EventHandler(this.GyroYCheckBox_CheckedChanged);
            // 
            // GyroXCheckBox
            // 
            this.GyroXCheckBox.AutoSize = true;
            this.GyroXCheckBox.Location = new System.Drawing.Point(6, 420);
            this.GyroXCheckBox.Name = "GyroXCheckBox";
            this.GyroXCheckBox.Size = new System.Drawing.Size(15, 14);
            this.GyroXCheckBox.TabIndex = 97;
            this.GyroXCheckBox.UseVisualStyleBackColor = true;
            this.GyroXCheckBox.CheckedChanged += new System.EventHandler(this.GyroXCheckBox_CheckedChanged);
            // 
            // GyroZoomTrackBar
            // 
            this.GyroZoomTrackBar.Location = new System.Drawing.Point(254, 233);
            this.GyroZoomTrackBar.Maximum = 100;
            this.GyroZoomTrackBar.Minimum = 1;
            this.GyroZoomTrackBar.Name = "GyroZoomTrackBar";
            this.GyroZoomTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.GyroZoomTrackBar.Size = new System.Drawing.Size(45, 175);
            this.GyroZoomTrackBar.TabIndex = 155;
            this.GyroZoomTrackBar.TickFrequency = 10;
            this.GyroZoomTrackBar.Value = 1;
            this.GyroZoomTrackBar.Scroll += new System.EventHandler(this.GyroZoomTrackBar_Scroll);
            // 
            // AccelZoomTrackBar
            // 
            this.AccelZoomTrackBar.Location = new System.Drawing.Point(254, 19);
            this.AccelZoomTrackBar.Maximum = 100;
            this.AccelZoomTrackBar.Minimum = 1;
            this.AccelZoomTrackBar.Name = "AccelZoomTrackBar";
            this.AccelZoomTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.AccelZoomTrackBar.Size = new System.Drawing.Size(45, 175);
            this.AccelZoomTrackBar.TabIndex = 153;
            this.AccelZoomTrackBar.TickFrequency = 10;
            this.AccelZoomTrackBar.Value = 1;
            this.AccelZoomTrackBar.Scroll += new System.EventHandler(this.AccelZoomTrackBar_Scroll);
            // 
            // TouchDataGroupBox
            // 
            this.TouchDataGroupBox.Controls.Add(this.TouchPadDataLabel);
            this.TouchDataGroupBox.Location = new System.Drawing.Point(107, 25);
            this.TouchDataGroupBox.Name = "TouchDataGroupBox";
            this.TouchDataGroupBox.Size = new System.Drawing.Size(306, 150);
            this.TouchDataGroupBox.TabIndex = 180;
            this.TouchDataGroupBox.TabStop = false;
            this.TouchDataGroupBox.Text = "Touch Data";
            // 
            // TouchPadDataLabel
            // 
            this.TouchPadDataLabel.AutoSize = true;
            this.TouchPadDataLabel.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.TouchPadDataLabel.Location = new System.Drawing.Point(6, 16);
            this.TouchPadDataLabel.Name = "TouchPadDataLabel";
            this.TouchPadDataLabel.Size = new System.Drawing.Size(294, 130);
            this.TouchPadDataLabel.TabIndex = 136;
            this.TouchPadDataLabel.Text = "Touch Num=0\r\nP1(X=00 Y=00 active=enabled)\r\nP2(X=00 Y=00 active=enabled)\r\nP1 to P" +
    "2\r\n (X=0 Y=0 dis=0 angle=0)";
            // 
            // R2PictureBox
            // 
            this.R2PictureBox.Location = new System.Drawing.Point(421, 127);
            this.R2PictureBox.Name = "R2PictureBox";
            this.R2PictureBox.Size = new System.Drawing.Size(50, 40);
            this.R2PictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.R2PictureBox.TabIndex = 160;
            this.R2PictureBox.TabStop = false;
            // 
            // R1PictureBox
            // 
            this.R1PictureBox.Location = new System.Drawing.Point(421, 189);
            this.R1PictureBox.Name = "R1PictureBox";
            this.R1PictureBox.Size = new System.Drawing.Size(50, 15);
            this.R1PictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.R1PictureBox.TabIndex = 176;
            this.R1PictureBox.TabStop = false;
            // 
            // CirclePictureBox
            // 
            this.CirclePictureBox.Location = new System.Drawing.Point(477, 254);
            this.CirclePictureBox.Name = "CirclePictureBox";
            this.CirclePictureBox.Size = new System.Drawing.Size(35, 35);
            this.CirclePictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.CirclePictureBox.TabIndex = 172;
            this.CirclePictureBox.TabStop = false;
            // 
            // CrossPictureBox
            // 
            this.CrossPictureBox.Location = new System.Drawing.Point(448, 282);
            this.CrossPictureBox.Name = "CrossPictureBox";
            this.CrossPictureBox.Size = new System.Drawing.Size(35, 35);
            this.CrossPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.CrossPictureBox.TabIndex = 171;
            this.CrossPictureBox.TabStop = false;
            // 
            // MicPictureBox
            // 
            this.MicPictureBox.Location = new System.Drawing.Point(245, 428);
            this.MicPictureBox.Name = "MicPictureBox";
            this.MicPictureBox.Size = new System.Drawing.Size(35, 15);
            this.MicPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.MicPictureBox.TabIndex = 179;
            this.MicPictureBox.TabStop = false;
            // 
            // TouchPadPictureBox
            // 
            this.TouchPadPictureBox.BackColor = System.Drawing.SystemColors.Control;
            this.TouchPadPictureBox.Location = new System.Drawing.Point(139, 185);
            this.TouchPadPictureBox.Name = "TouchPadPictureBox";
            this.TouchPadPictureBox.Size = new System.Drawing.Size(240, 135);
            this.TouchPadPictureBox.TabIndex = 178;
            this.TouchPadPictureBox.TabStop = false;
            // 
            // OptionPictureBox
            // 
            this.OptionPictureBox.Location = new System.Drawing.Point(388, 192);
            this.OptionPictureBox.Name = "OptionPictureBox";
            this.OptionPictureBox.Size = new System.Drawing.Size(18, 30);
            this.OptionPictureBox.TabIndex = 177;
            this.OptionPictureBox.TabStop = false;
            // 
            // R2ValLabel
            // 
            this.R2ValLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.R2ValLabel.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.R2ValLabel.Location = new System.Drawing.Point(467, 16);
            this.R2ValLabel.Name = "R2ValLabel";
            this.R2ValLabel.Size = new System.Drawing.Size(44, 33);
            this.R2ValLabel.TabIndex = 164;
            this.R2ValLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // PSPictureBox
            // 
            this.PSPictureBox.Location = new System.Drawing.Point(242, 365);
            this.PSPictureBox.Name = "PSPictureBox";
            this.PSPictureBox.Size = new System.Drawing.Size(40, 40);
            this.PSPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.PSPictureBox.TabIndex = 166;
            this.PSPictureBox.TabStop = false;
            // 
            // SquarePictureBox
            // 
            this.SquarePictureBox.Location = new System.Drawing.Point(420, 254);
            this.SquarePictureBox.Name = "SquarePictureBox";
            this.SquarePictureBox.Size = new System.Drawing.Size(35, 35);
            this.SquarePictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.SquarePictureBox.TabIndex = 169;
            this.SquarePictureBox.TabStop = false;
            // 
            // TrianglePictureBox
            // 
            this.TrianglePictureBox.Location = new System.Drawing.Point(448, 225);
            this.TrianglePictureBox.Name = "TrianglePictureBox";
            this.TrianglePictureBox.Size = new System.Drawing.Size(35, 35);
            this.TrianglePictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.TrianglePictureBox.TabIndex = 170;
            this.TrianglePictureBox.TabStop = false;
            // 
            // L1PictureBox
            // 
            this.L1PictureBox.Location = new System.Drawing.Point(47, 189);
            this.L1PictureBox.Name = "L1PictureBox";
            this.L1PictureBox.Size = new System.Drawing.Size(50, 15);
            this.L1PictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.L1PictureBox.TabIndex = 165;
            this.L1PictureBox.TabStop = false;
            // 
            // L2PictureBox
            // 
            this.L2PictureBox.Location = new System.Drawing.Point(47, 127);
            this.L2PictureBox.Name = "L2PictureBox";
            this.L2PictureBox.Size = new System.Drawing.Size(50, 40);
            this.L2PictureBox.TabIndex = 163;
            this.L2PictureBox.TabStop = false;
            // 
            // AnalogLPictureBox
            // 
            this.AnalogLPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.AnalogLPictureBox.Location = new System.Drawing.Point(16, 52);
            this.AnalogLPictureBox.Name = "AnalogLPictureBox";
            this.AnalogLPictureBox.Size = new System.Drawing.Size(25, 110);
            this.AnalogLPictureBox.TabIndex = 167;
            this.AnalogLPictureBox.TabStop = false;
            // 
            // L2ValLabel
            // 
            this.L2ValLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.L2ValLabel.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.L2ValLabel.Location = new System.Drawing.Point(5, 16);
            this.L2ValLabel.Name = "L2ValLabel";
            this.L2ValLabel.Size = new System.Drawing.Size(44, 33);
            this.L2ValLabel.TabIndex = 161;
            this.L2ValLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // AnalogRPictureBox
            // 
            this.AnalogRPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.AnalogRPictureBox.Location = new System.Drawing.Point(477, 52);
            this.AnalogRPictureBox.Name = "AnalogRPictureBox";
            this.AnalogRPictureBox.Size = new System.Drawing.Size(25, 110);
            this.AnalogRPictureBox.TabIndex = 168;
            this.AnalogRPictureBox.TabStop = false;
            // 
            // CreatePictureBox
            // 
            this.CreatePictureBox.Location = new System.Drawing.Point(113, 192);
            this.CreatePictureBox.Name = "CreatePictureBox";
            this.CreatePictureBox.Size = new System.Drawing.Size(18, 30);
            this.CreatePictureBox.TabIndex = 162;
            this.CreatePictureBox.TabStop = false;
            // 
            // UpPictureBox
            // 
            this.UpPictureBox.Location = new System.Drawing.Point(46, 229);
            this.UpPictureBox.Name = "UpPictureBox";
            this.UpPictureBox.Size = new System.Drawing.Size(27, 35);
            this.UpPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.UpPictureBox.TabIndex = 158;
            this.UpPictureBox.TabStop = false;
            // 
            // DownPictureBox
            // 
            this.DownPictureBox.Location = new System.Drawing.Point(46, 278);
            this.DownPictureBox.Name = "DownPictureBox";
            this.DownPictureBox.Size = new System.Drawing.Size(27, 35);
            this.DownPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.DownPictureBox.TabIndex = 175;
            this.DownPictureBox.TabStop = false;
            // 
            // LeftPictureBox
            // 
            this.LeftPictureBox.Location = new System.Drawing.Point(16, 258);
            this.LeftPictureBox.Name = "LeftPictureBox";
            this.LeftPictureBox.Size = new System.Drawing.Size(35, 27);
            this.LeftPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.LeftPictureBox.TabIndex = 174;
            this.LeftPictureBox.TabStop = false;
            // 
            // RightPictureBox
            // 
            this.RightPictureBox.Location = new System.Drawing.Point(66, 258);
            this.RightPictureBox.Name = "RightPictureBox";
            this.RightPictureBox.Size = new System.Drawing.Size(35, 27);
            this.RightPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.RightPictureBox.TabIndex = 173;
            this.RightPictureBox.TabStop = false;
            // 
            // L3SpecNgPictureBox
            // 
            this.L3SpecNgPictureBox.Location = new System.Drawing.Point(19, 337);
            this.L3SpecNgPictureBox.Name = "L3SpecNgPictureBox";
            this.L3SpecNgPictureBox.Size = new System.Drawing.Size(99, 99);
            this.L3SpecNgPictureBox.TabIndex = 196;
            this.L3SpecNgPictureBox.TabStop = false;
            // 
            // R3SpecNgPictureBox
            // 
            this.R3SpecNgPictureBox.Location = new System.Drawing.Point(403, 337);
            this.R3SpecNgPictureBox.Name = "R3SpecNgPictureBox";
            this.R3SpecNgPictureBox.Size = new System.Drawing.Size(99, 99);
            this.R3SpecNgPictureBox.TabIndex = 197;
            this.R3SpecNgPictureBox.TabStop = false;
            // 
            // OptionsLabel
            // 
            this.OptionsLabel.AutoSize = true;
            this.OptionsLabel.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.OptionsLabel.Location = new System.Drawing.Point(381, 227);
            this.OptionsLabel.Name = "OptionsLabel";
            this.OptionsLabel.Size = new System.Drawing.Size(67, 13);
            this.OptionsLabel.TabIndex = 187;
            this.OptionsLabel.Text = "OPTIONS";
            this.OptionsLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // CreateLabel
            // 
            this.CreateLabel.AutoSize = true;
            this.CreateLabel.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.CreateLabel.Location = new System.Drawing.Point(77, 227);
            this.CreateLabel.Name = "CreateLabel";
            this.CreateLabel.Size = new System.Drawing.Size(60, 13);
            this.CreateLabel.TabIndex = 186;
            this.CreateLabel.Text = "CREATE";
            this.CreateLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // NewLedGroupBox
            // 
            this.NewLedGroupBox.Controls.Add(this.MuteButtonLedGroupBox);
            this.NewLedGroupBox.Controls.Add(this.LightBarGroupBox);
            this.NewLedGroupBox.Controls.Add(this.PlayerIndicatorGroupBox);
            this.NewLedGroupBox.Location = new System.Drawing.Point(475, 4);
            this.NewLedGroupBox.Name = "NewLedGroupBox";
            this.NewLedGroupBox.Size = new System.Drawing.Size(368, 365);
            this.NewLedGroupBox.TabIndex = 71;
            this.NewLedGroupBox.TabStop = false;
            this.NewLedGroupBox.Text = "LED";
            // 
            // MuteButtonLedGroupBox
            // 
            this.MuteButtonLedGroupBox.Controls.Add(this.AllMutedButton);
            this.MuteButtonLedGroupBox.Controls.Add(this.MicMutedButton);
            this.MuteButtonLedGroupBox.Controls.Add(this.MicThruButton);
            this.MuteButtonLedGroupBox.Location = new System.Drawing.Point(6, 287);
            this.MuteButtonLedGroupBox.Name = "MuteButtonLedGroupBox";
            this.MuteButtonLedGroupBox.Size = new System.Drawing.Size(270, 65);
            this.MuteButtonLedGroupBox.TabIndex = 4;
            this.MuteButtonLedGroupBox.TabStop = false;
            this.MuteButtonLedGroupBox.Text = "Mute Button LED";
            // 
            // AllMutedButton
            // 
            this.AllMutedButton.Location = new System.Drawing.Point(189, 24);
            this.AllMutedButton.Name = "AllMutedButton";
            this.AllMutedButton.Size = new System.Drawing.Size(68, 25);
            this.AllMutedButton.TabIndex = 2;
            this.AllMutedButton.Text = "All Muted";
            this.AllMutedButton.UseVisualStyleBackColor = true;
            this.AllMutedButton.Click += new System.EventHandler(this.AllMutedButton_Click);
            // 
            // MicMutedButton
            // 
            this.MicMutedButton.Location = new System.Drawing.Point(97, 24);
            this.MicMutedButton.Name = "MicMutedButton";
            this.MicMutedButton.Size = new System.Drawing.Size(75, 25);
            this.MicMutedButton.TabIndex = 1;
            this.MicMutedButton.Text = "Mic Muted";
            this.MicMutedButton.UseVisualStyleBackColor = true;
            this.MicMutedButton.Click += new System.EventHandler(this.MicMutedButton_Click);
            // 
            // MicThruButton
            // 
            this.MicThruButton.Location = new System.Drawing.Point(12, 24);
            this.MicThruButton.Name = "MicThruButton";
            this.MicThruButton.Size = new System.Drawing.Size(68, 25);
            this.MicThruButton.TabIndex = 0;
            this.MicThruButton.Text = "Mic Thru";
            this.MicThruButton.UseVisualStyleBackColor = true;
            this.MicThruButton.Click += new System.EventHandler(this.MicThruButton_Click);
            // 
            // LightBarGroupBox
            // 
            this.LightBarGroupBox.Controls.Add(this.LightBarBlackPictureBox);
            this.LightBarGroupBox.Controls.Add(this.LightBarOffButton);
            this.LightBarGroupBox.Controls.Add(this.LightBarAquaPictureBox);
            this.LightBarGroupBox.Controls.Add(this.LightBarCurrentColorPictureBox);
            this.LightBarGroupBox.Controls.Add(this.LightBarBluePictureBox);
            this.LightBarGroupBox.Controls.Add(this.LightBarRTextBox);
            this.LightBarGroupBox.Controls.Add(this.LightBarWhitePictureBox);
            this.LightBarGroupBox.Controls.Add(this.LightBarBTextBox);
            this.LightBarGroupBox.Controls.Add(this.label10);
            this.LightBarGroupBox.Controls.Add(this.LightBarRedPictureBox);
            this.LightBarGroupBox.Controls.Add(this.label11);
            this.LightBarGroupBox.Controls.Add(this.LightBarGTextBox);
            this.LightBarGroupBox.Controls.Add(this.LightBarLimePictureBox);
            this.LightBarGroupBox.Controls.Add(this.label12);
            this.LightBarGroupBox.Controls.Add(this.LightBarOnButton);
            this.LightBarGroupBox.Controls.Add(this.LightBarMagentaPictureBox);
            this.LightBarGroupBox.Controls.Add(this.LightBarBTrackBar);
            this.LightBarGroupBox.Controls.Add(this.LightBarGTrackBar);
            this.LightBarGroupBox.Controls.Add(this.LightBarYellowPictureBox);
            this.LightBarGroupBox.Controls.Add(this.LightBarRTrackBar);
            this.LightBarGroupBox.Location = new System.Drawing.Point(8, 12);
            this.LightBarGroupBox.Name = "LightBarGroupBox";
            this.LightBarGroupBox.Size = new System.Drawing.Size(351, 198);
            this.LightBarGroupBox.TabIndex = 41;
            this.LightBarGroupBox.TabStop = false;
            this.LightBarGroupBox.Text = "Lightbar";
            // 
            // LightBarBlackPictureBox
            // 
            this.LightBarBlackPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LightBarBlackPictureBox.Location = new System.Drawing.Point(306, 160);
            this.LightBarBlackPictureBox.Name = "LightBarBlackPictureBox";
            this.LightBarBlackPictureBox.Size = new System.Drawing.Size(30, 30);
            this.LightBarBlackPictureBox.TabIndex = 25;
            this.LightBarBlackPictureBox.TabStop = false;
            this.LightBarBlackPictureBox.Click += new System.EventHandler(this.LightBarBlackPictureBox_Click);
            // 
            // LightBarOffButton
            // 
            this.LightBarOffButton.Location = new System.Drawing.Point(209, 127);
            this.LightBarOffButton.Name = "LightBarOffButton";
            this.LightBarOffButton.Size = new System.Drawing.Size(80, 20);
            this.LightBarOffButton.TabIndex = 3;
            this.LightBarOffButton.Text = "Off";
            this.LightBarOffButton.UseVisualStyleBackColor = true;
            this.LightBarOffButton.Click += new System.EventHandler(this.LightBarOffButton_Click);
            // 
            // LightBarAquaPictureBox
            // 
            this.LightBarAquaPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LightBarAquaPictureBox.Location = new System.Drawing.Point(222, 160);
            this.LightBarAquaPictureBox.Name = "LightBarAquaPictureBox";
            this.LightBarAquaPictureBox.Size = new System.Drawing.Size(30, 30);
            this.LightBarAquaPictureBox.TabIndex = 24;
            this.LightBarAquaPictureBox.TabStop = false;
            this.LightBarAquaPictureBox.Click += new System.EventHandler(this.LightBarAquaPictureBox_Click);
            // 
            // LightBarCurrentColorPictureBox
            // 
            this.LightBarCurrentColorPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LightBarCurrentColorPictureBox.Location = new System.Drawing.Point(209, 18);
            this.LightBarCurrentColorPictureBox.Name = "LightBarCurrentColorPictureBox";
            this.LightBarCurrentColorPictureBox.Size = new System.Drawing.Size(80, 80);
            this.LightBarCurrentColorPictureBox.TabIndex = 39;
            this.LightBarCurrentColorPictureBox.TabStop = false;
            // 
            // LightBarBluePictureBox
            // 
            this.LightBarBluePictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LightBarBluePictureBox.Location = new System.Drawing.Point(12, 160);
            this.LightBarBluePictureBox.Name = "LightBarBluePictureBox";
            this.LightBarBluePictureBox.Size = new System.Drawing.Size(30, 30);
            this.LightBarBluePictureBox.TabIndex = 18;
            this.LightBarBluePictureBox.TabStop = false;
            this.LightBarBluePictureBox.Click += new System.EventHandler(this.LightBarBluePictureBox_Click);
            // 
            // LightBarRTextBox
            // 
            this.LightBarRTextBox.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.LightBarRTextBox.Location = new System.Drawing.Point(13, 125);
            this.LightBarRTextBox.MaxLength = 3;
            this.LightBarRTextBox.Name = "LightBarRTextBox";
            this.LightBarRTextBox.Size = new System.Drawing.Size(30, 20);
            this.LightBarRTextBox.TabIndex = 2;
            this.LightBarRTextBox.Text = "0";
            this.LightBarRTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.LightBarRTextBox.TextChanged += new System.EventHandler(this.LightBarRTextBox_TextChanged);
            // 
            // LightBarWhitePictureBox
            // 
            this.LightBarWhitePictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LightBarWhitePictureBox.Location = new System.Drawing.Point(264, 160);
            this.LightBarWhitePictureBox.Name = "LightBarWhitePictureBox";
            this.LightBarWhitePictureBox.Size = new System.Drawing.Size(30, 30);
            this.LightBarWhitePictureBox.TabIndex = 8;
            this.LightBarWhitePictureBox.TabStop = false;
            this.LightBarWhitePictureBox.Click += new System.EventHandler(this.LightBarWhitePictureBox_Click);
            // 
            // LightBarBTextBox
            // 
            this.LightBarBTextBox.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.LightBarBTextBox.Location = new System.Drawing.Point(125, 125);
            this.LightBarBTextBox.MaxLength = 3;
            this.LightBarBTextBox.Name = "LightBarBTextBox";
            this.LightBarBTextBox.Size = new System.Drawing.Size(30, 20);
            this.LightBarBTextBox.TabIndex = 8;
            this.LightBarBTextBox.Text = "0";
            this.LightBarBTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.LightBarBTextBox.TextChanged += new System.EventHandler(this.LightBarBTextBox_TextChanged);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label10.ForeColor = System.Drawing.Color.Blue;
            this.label10.Location = new System.Drawing.Point(130, 13);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(19, 16);
            this.label10.TabIndex = 6;
            this.label10.Text = "B";
            // 
            // LightBarRedPictureBox
            // 
            this.LightBarRedPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LightBarRedPictureBox.Location = new System.Drawing.Point(54, 160);
            this.LightBarRedPictureBox.Name = "LightBarRedPictureBox";
            this.LightBarRedPictureBox.Size = new System.Drawing.Size(30, 30);
            this.LightBarRedPictureBox.TabIndex = 10;
            this.LightBarRedPictureBox.TabStop = false;
            this.LightBarRedPictureBox.Click += new System.EventHandler(this.LightBarRedPictureBox_Click);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label11.ForeColor = System.Drawing.Color.Green;
            this.label11.Location = new System.Drawing.Point(74, 13);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(20, 16);
            this.label11.TabIndex = 3;
            this.label11.Text = "G";
            // 
            // LightBarGTextBox
            // 
            this.LightBarGTextBox.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.LightBarGTextBox.Location = new System.Drawing.Point(69, 125);
            this.LightBarGTextBox.MaxLength = 3;
            this.LightBarGTextBox.Name = "LightBarGTextBox";
            this.LightBarGTextBox.Size = new System.Drawing.Size(30, 20);
            this.LightBarGTextBox.TabIndex = 5;
            this.LightBarGTextBox.Text = "0";
            this.LightBarGTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.LightBarGTextBox.TextChanged += new System.EventHandler(this.LightBarGTextBox_TextChanged);
            // 
            // LightBarLimePictureBox
            // 
            this.LightBarLimePictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LightBarLimePictureBox.Location = new System.Drawing.Point(96, 160);
            this.LightBarLimePictureBox.Name = "LightBarLimePictureBox";
            this.LightBarLimePictureBox.Size = new System.Drawing.Size(30, 30);
            this.LightBarLimePictureBox.TabIndex = 12;
            this.LightBarLimePictureBox.TabStop = false;
            this.LightBarLimePictureBox.Click += new System.EventHandler(this.LightBarLimePictureBox_Click);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label12.ForeColor = System.Drawing.Color.Red;
            this.label12.Location = new System.Drawing.Point(18, 13);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(19, 16);
            this.label12.TabIndex = 0;
            this.label12.Text = "R";
            // 
            // LightBarOnButton
            // 
            this.LightBarOnButton.Location = new System.Drawing.Point(209, 101);
            this.LightBarOnButton.Name = "LightBarOnButton";
            this.LightBarOnButton.Size = new System.Drawing.Size(80, 20);
            this.LightBarOnButton.TabIndex = 2;
            this.LightBarOnButton.Text = "On";
            this.LightBarOnButton.UseVisualStyleBackColor = true;
            this.LightBarOnButton.Click += new System.EventHandler(this.LightBarOnButton_Click);
            // 
            // LightBarMagentaPictureBox
            // 
            this.LightBarMagentaPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LightBarMagentaPictureBox.Location = new System.Drawing.Point(138, 160);
            this.LightBarMagentaPictureBox.Name = "LightBarMagentaPictureBox";
            this.LightBarMagentaPictureBox.Size = new System.Drawing.Size(30, 30);
            this.LightBarMagentaPictureBox.TabIndex = 22;
            this.LightBarMagentaPictureBox.TabStop = false;
            this.LightBarMagentaPictureBox.Click += new System.EventHandler(this.LightBarMagentaPictureBox_Click);
            // 
            // LightBarBTrackBar
            // 
            this.LightBarBTrackBar.Location = new System.Drawing.Point(129, 25);
            this.LightBarBTrackBar.Maximum = 255;
            this.LightBarBTrackBar.Name = "LightBarBTrackBar";
            this.LightBarBTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.LightBarBTrackBar.Size = new System.Drawing.Size(45, 100);
            this.LightBarBTrackBar.TabIndex = 7;
            this.LightBarBTrackBar.TickStyle = System.Windows.Forms.TickStyle.None;
            this.LightBarBTrackBar.Scroll += new System.EventHandler(this.LightBarBTrackBar_Scroll);
            // 
            // LightBarGTrackBar
            // 
            this.LightBarGTrackBar.Location = new System.Drawing.Point(73, 25);
            this.LightBarGTrackBar.Maximum = 255;
            this.LightBarGTrackBar.Name = "LightBarGTrackBar";
            this.LightBarGTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.LightBarGTrackBar.Size = new System.Drawing.Size(45, 100);
            this.LightBarGTrackBar.TabIndex = 4;
            this.LightBarGTrackBar.TickStyle = System.Windows.Forms.TickStyle.None;
            this.LightBarGTrackBar.Scroll += new System.EventHandler(this.LightBarGTrackBar_Scroll);
            // 
            // LightBarYellowPictureBox
            // 
            this.LightBarYellowPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LightBarYellowPictureBox.Location = new System.Drawing.Point(180, 160);
            this.LightBarYellowPictureBox.Name = "LightBarYellowPictureBox";
            this.LightBarYellowPictureBox.Size = new System.Drawing.Size(30, 30);
            this.LightBarYellowPictureBox.TabIndex = 23;
            this.LightBarYellowPictureBox.TabStop = false;
            this.LightBarYellowPictureBox.Click += new System.EventHandler(this.LightBarYellowPictureBox_Click);
            // 
            // LightBarRTrackBar
            // 
            this.LightBarRTrackBar.Location = new System.Drawing.Point(17, 25);
            this.LightBarRTrackBar.Maximum = 255;
            this.LightBarRTrackBar.Name = "LightBarRTrackBar";
            this.LightBarRTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.LightBarRTrackBar.Size = new System.Drawing.Size(45, 100);
            this.LightBarRTrackBar.TabIndex = 1;
            this.LightBarRTrackBar.TickStyle = System.Windows.Forms.TickStyle.None;
            this.LightBarRTrackBar.Scroll += new System.EventHandler(this.LightBarRTrackBar_Scroll);
            // 
            // PlayerIndicatorGroupBox
            // 
            this.PlayerIndicatorGroupBox.Controls.Add(this.UserOffButton);
            this.PlayerIndicatorGroupBox.Controls.Add(this.Player4Button);
            this.PlayerIndicatorGroupBox.Controls.Add(this.Player3Button);
            this.PlayerIndicatorGroupBox.Controls.Add(this.Player2Button);
            this.PlayerIndicatorGroupBox.Controls.Add(this.Player1Button);
            this.PlayerIndicatorGroupBox.Location = new System.Drawing.Point(6, 216);
            this.PlayerIndicatorGroupBox.Name = "PlayerIndicatorGroupBox";
            this.PlayerIndicatorGroupBox.Size = new System.Drawing.Size(356, 65);
            this.PlayerIndicatorGroupBox.TabIndex = 46;
            this.PlayerIndicatorGroupBox.TabStop = false;
            this.PlayerIndicatorGroupBox.Text = "Player Indicator";
            // 
            // UserOffButton
            // 
            this.UserOffButton.Location = new System.Drawing.Point(290, 23);
            this.UserOffButton.Name = "UserOffButton";
            this.UserOffButton.Size = new System.Drawing.Size(57, 25);
            this.UserOffButton.TabIndex = 52;
            this.UserOffButton.Text = "Off";
            this.UserOffButton.UseVisualStyleBackColor = true;
            this.UserOffButton.Click += new System.EventHandler(this.UserOffButton_Click);
            // 
            // Player4Button
            // 
            this.Player4Button.Location = new System.Drawing.Point(209, 23);
            this.Player4Button.Name = "Player4Button";
            this.Player4Button.Size = new System.Drawing.Size(57, 25);
            this.Player4Button.TabIndex = 51;
            this.Player4Button.Text = "Player4";
            this.Player4Button.UseVisualStyleBackColor = true;
            this.Player4Button.Click += new System.EventHandler(this.Player4Button_Click);
            // 
            // Player3Button
            // 
            this.Player3Button.Location = new System.Drawing.Point(142, 23);
            this.Player3Button.Name = "Player3Button";
            this.Player3Button.Size = new System.Drawing.Size(57, 25);
            this.Player3Button.TabIndex = 50;
            this.Player3Button.Text = "Player3";
            this.Player3Button.UseVisualStyleBackColor = true;
            this.Player3Button.Click += new System.EventHandler(this.Player3Button_Click);
            // 
            // Player2Button
            // 
            this.Player2Button.Location = new System.Drawing.Point(75, 23);
            this.Player2Button.Name = "Player2Button";
            this.Player2Button.Size = new System.Drawing.Size(57, 25);
            this.Player2Button.TabIndex = 49;
            this.Player2Button.Text = "Player2";
            this.Player2Button.UseVisualStyleBackColor = true;
            this.Player2Button.Click += new System.EventHandler(this.Player2Button_Click);
            // 
            // Player1Button
            // 
            this.Player1Button.Location = new System.Drawing.Point(8, 23);
            this.Player1Button.Name = "Player1Button";
            this.Player1Button.Size = new System.Drawing.Size(57, 25);
            this.Player1Button.TabIndex = 48;
            this.Player1Button.Text = "Player1";
            this.Player1Button.UseVisualStyleBackColor = true;
            this.Player1Button.Click += new System.EventHandler(this.Player1Button_Click);
            // 
            // BCVibrationGroupBox
            // 
            this.BCVibrationGroupBox.Controls.Add(this.ContinuousSendaingCheckBox);
            this.BCVibrationGroupBox.Controls.Add(this.label4);
            this.BCVibrationGroupBox.Controls.Add(this.IntervalTextBox);
            this.BCVibrationGroupBox.Controls.Add(this.label5);
            this.BCVibrationGroupBox.Controls.Add(this.label38);
            this.BCVibrationGroupBox.Controls.Add(this.label37);
            this.BCVibrationGroupBox.Controls.Add(this.BCVibrationOffButton);
            this.BCVibrationGroupBox.Controls.Add(this.BCVibrationOnButton);
            this.BCVibrationGroupBox.Controls.Add(this.BCVibrationSmallTextBox);
            this.BCVibrationGroupBox.Controls.Add(this.BCVibrationSmallTrackBar);
            this.BCVibrationGroupBox.Controls.Add(this.BCVibrationLargeTextBox);
            this.BCVibrationGroupBox.Controls.Add(this.BCVibrationLargeTrackBar);
            this.BCVibrationGroupBox.Location = new System.Drawing.Point(849, 4);
            this.BCVibrationGroupBox.Name = "BCVibrationGroupBox";
            this.BCVibrationGroupBox.Size = new System.Drawing.Size(180, 365);
            this.BCVibrationGroupBox.TabIndex = 72;
            this.BCVibrationGroupBox.TabStop = false;
            this.BCVibrationGroupBox.Text = "BC Vibration";
            // 
            // ContinuousSendaingCheckBox
            // 
            this.ContinuousSendaingCheckBox.AutoSize = true;
            this.ContinuousSendaingCheckBox.Checked = true;
            this.ContinuousSendaingCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ContinuousSendaingCheckBox.Location = new System.Drawing.Point(15, 263);
            this.ContinuousSendaingCheckBox.Name = "ContinuousSendaingCheckBox";
            this.ContinuousSendaingCheckBox.Size = new System.Drawing.Size(139, 17);
            this.ContinuousSendaingCheckBox.TabIndex = 28;
            this.ContinuousSendaingCheckBox.Text = "Continuous Sending";
            this.ContinuousSendaingCheckBox.UseVisualStyleBackColor = true;
            this.ContinuousSendaingCheckBox.CheckedChanged += new System.EventHandler(this.ContinuousSendaingCheckBox_CheckedChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(149, 294);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(23, 13);
            this.label4.TabIndex = 27;
            this.label4.Text = "ms";
            // 
            // IntervalTextBox
            // 
            this.IntervalTextBox.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.IntervalTextBox.Location = new System.Drawing.Point(96, 291);
            this.IntervalTextBox.MaxLength = 5;
            this.IntervalTextBox.Name = "IntervalTextBox";
            this.IntervalTextBox.Size = new System.Drawing.Size(47, 20);
            this.IntervalTextBox.TabIndex = 26;
            this.IntervalTextBox.Text = "100";
            this.IntervalTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.IntervalTextBox.TextChanged += new System.EventHandler(this.IntervalTextBox_TextChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(18, 288);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(72, 26);
            this.label5.TabIndex = 25;
            this.label5.Text = "Interval\r\n(1 - 65535)";
            this.label5.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label38
            // 
            this.label38.AutoSize = true;
            this.label38.Location = new System.Drawing.Point(87, 20);
            this.label38.Name = "label38";
            this.label38.Size = new System.Drawing.Size(75, 26);
            this.label38.TabIndex = 24;
            this.label38.Text = "Small Motor\r\n(0 - 255)";
            this.label38.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // label37
            // 
            this.label37.AutoSize = true;
            this.label37.Location = new System.Drawing.Point(5, 20);
            this.label37.Name = "label37";
            this.label37.Size = new System.Drawing.Size(76, 26);
            this.label37.TabIndex = 23;
            this.label37.Text = "Large Motor\r\n(0 - 255)";
            this.label37.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // BCVibrationOffButton
            // 
            this.BCVibrationOffButton.Location = new System.Drawing.Point(96, 321);
            this.BCVibrationOffButton.Name = "BCVibrationOffButton";
            this.BCVibrationOffButton.Size = new System.Drawing.Size(47, 23);
            this.BCVibrationOffButton.TabIndex = 21;
            this.BCVibrationOffButton.Text = "Off";
            this.BCVibrationOffButton.UseVisualStyleBackColor = true;
            this.BCVibrationOffButton.Click += new System.EventHandler(this.BCVibrationOffButton_Click);
            // 
            // BCVibrationOnButton
            // 
            this.BCVibrationOnButton.Location = new System.Drawing.Point(43, 321);
            this.BCVibrationOnButton.Name = "BCVibrationOnButton";
            this.BCVibrationOnButton.Size = new System.Drawing.Size(47, 23);
            this.BCVibrationOnButton.TabIndex = 20;
            this.BCVibrationOnButton.Text = "On";
            this.BCVibrationOnButton.UseVisualStyleBackColor = true;
            this.BCVibrationOnButton.Click += new System.EventHandler(this.BCVibrationOnButton_Click);
            // 
            // BCVibrationSmallTextBox
            // 
            this.BCVibrationSmallTextBox.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.BCVibrationSmallTextBox.Location = new System.Drawing.Point(105, 222);
            this.BCVibrationSmallTextBox.MaxLength = 3;
            this.BCVibrationSmallTextBox.Name = "BCVibrationSmallTextBox";
            this.BCVibrationSmallTextBox.Size = new System.Drawing.Size(38, 20);
            this.BCVibrationSmallTextBox.TabIndex = 19;
            this.BCVibrationSmallTextBox.Text = "0";
            this.BCVibrationSmallTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.BCVibrationSmallTextBox.TextChanged += new System.EventHandler(this.BCVibrationSmallTextBox_TextChanged);
            // 
            // BCVibrationSmallTrackBar
            // 
            this.BCVibrationSmallTrackBar.Location = new System.Drawing.Point(111, 50);
            this.BCVibrationSmallTrackBar.Maximum = 255;
            this.BCVibrationSmallTrackBar.Name = "BCVibrationSmallTrackBar";
            this.BCVibrationSmallTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.BCVibrationSmallTrackBar.Size = new System.Drawing.Size(45, 165);
            this.BCVibrationSmallTrackBar.TabIndex = 18;
            this.BCVibrationSmallTrackBar.TickStyle = System.Windows.Forms.TickStyle.None;
            this.BCVibrationSmallTrackBar.Scroll += new System.EventHandler(this.BCVibrationSmallTrackBar_Scroll);
            // 
            // BCVibrationLargeTextBox
            // 
            this.BCVibrationLargeTextBox.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.BCVibrationLargeTextBox.Location = new System.Drawing.Point(24, 222);
            this.BCVibrationLargeTextBox.MaxLength = 3;
            this.BCVibrationLargeTextBox.Name = "BCVibrationLargeTextBox";
            this.BCVibrationLargeTextBox.Size = new System.Drawing.Size(38, 20);
            this.BCVibrationLargeTextBox.TabIndex = 17;
            this.BCVibrationLargeTextBox.Text = "0";
            this.BCVibrationLargeTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.BCVibrationLargeTextBox.TextChanged += new System.EventHandler(this.BCVibrationLargeTextBox_TextChanged);
            // 
            // BCVibrationLargeTrackBar
            // 
            this.BCVibrationLargeTrackBar.Location = new System.Drawing.Point(30, 50);
            this.BCVibrationLargeTrackBar.Maximum = 255;
            this.BCVibrationLargeTrackBar.Name = "BCVibrationLargeTrackBar";
            this.BCVibrationLargeTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.BCVibrationLargeTrackBar.Size = new System.Drawing.Size(45, 165);
            this.BCVibrationLargeTrackBar.TabIndex = 16;
            this.BCVibrationLargeTrackBar.TickStyle = System.Windows.Forms.TickStyle.None;
            this.BCVibrationLargeTrackBar.Scroll += new System.EventHandler(this.BCVibrationLargeTrackBar_Scroll);
            // 
            // BCVibrationOnTimer
            // 
            this.BCVibrationOnTimer.Tick += new System.EventHandler(this.BCVibrationOnTimer_Tick);
            // 
            // AdaptiveTriggerGroupBox
            // 
            this.AdaptiveTriggerGroupBox.Controls.Add(this.VolCtrl2Top255dButton);
            this.AdaptiveTriggerGroupBox.Controls.Add(this.OffButton2);
            this.AdaptiveTriggerGroupBox.Controls.Add(this.VibS7Button);
            this.AdaptiveTriggerGroupBox.Controls.Add(this.WeapoS7Button);
            this.AdaptiveTriggerGroupBox.Controls.Add(this.FeedBackS7Button);
            this.AdaptiveTriggerGroupBox.Location = new System.Drawing.Point(849, 373);
            this.AdaptiveTriggerGroupBox.Name = "AdaptiveTriggerGroupBox";
            this.AdaptiveTriggerGroupBox.Size = new System.Drawing.Size(255, 206);
            this.AdaptiveTriggerGroupBox.TabIndex = 73;
            this.AdaptiveTriggerGroupBox.TabStop = false;
            this.AdaptiveTriggerGroupBox.Text = "Adaptive Trigger";
            // 
            // VolCtrl2Top255dButton
            // 
            this.VolCtrl2Top255dButton.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.VolCtrl2Top255dButton.Location = new System.Drawing.Point(134, 28);
            this.VolCtrl2Top255dButton.Name = "VolCtrl2Top255dButton";
            this.VolCtrl2Top255dButton.Size = new System.Drawing.Size(105, 35);
            this.VolCtrl2Top255dButton.TabIndex = 41;
            this.VolCtrl2Top255dButton.Text = "Voltage Ctrl2\r\n(top pwm=255d)";
            this.VolCtrl2Top255dButton.UseVisualStyleBackColor = true;
            this.VolCtrl2Top255dButton.Click += new System.EventHandler(this.VolCtrl2Top255dButton_Click);
            // 
            // OffButton2
            // 
            this.OffButton2.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.OffButton2.Location = new System.Drawing.Point(16, 151);
            this.OffButton2.Name = "OffButton2";
            this.OffButton2.Size = new System.Drawing.Size(105, 35);
            this.OffButton2.TabIndex = 40;
            this.OffButton2.Text = "Off";
            this.OffButton2.UseVisualStyleBackColor = true;
            this.OffButton2.Click += new System.EventHandler(this.OffButton2_Click);
            // 
            // VibS7Button
            // 
            this.VibS7Button.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.VibS7Button.Location = new System.Drawing.Point(16, 110);
            this.VibS7Button.Name = "VibS7Button";
            this.VibS7Button.Size = new System.Drawing.Size(105, 35);
            this.VibS7Button.TabIndex = 39;
            this.VibS7Button.Text = "Vibration\r\n(strength=7)";
            this.VibS7Button.UseVisualStyleBackColor = true;
            this.VibS7Button.Click += new System.EventHandler(this.VibS7Button_Click);
            // 
            // WeapoS7Button
            // 
            this.WeapoS7Button.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.WeapoS7Button.Location = new System.Drawing.Point(16, 69);
            this.WeapoS7Button.Name = "WeapoS7Button";
            this.WeapoS7Button.Size = new System.Drawing.Size(105, 35);
            this.WeapoS7Button.TabIndex = 38;
            this.WeapoS7Button.Text = "Weapon\r\n(strength=7)";
            this.WeapoS7Button.UseVisualStyleBackColor = true;
            this.WeapoS7Button.Click += new System.EventHandler(this.WeapoS7Button_Click);
            // 
            // FeedBackS7Button
            // 
            this.FeedBackS7Button.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FeedBackS7Button.Location = new System.Drawing.Point(16, 28);
            this.FeedBackS7Button.Name = "FeedBackS7Button";
            this.FeedBackS7Button.Size = new System.Drawing.Size(105, 35);
            this.FeedBackS7Button.TabIndex = 37;
            this.FeedBackS7Button.Text = "Feedback\r\n(strength=7)";
            this.FeedBackS7Button.UseVisualStyleBackColor = true;
            this.FeedBackS7Button.Click += new System.EventHandler(this.FeedBackS7Button_Click);
            // 
            // AudioGroupBox
            // 
            this.AudioGroupBox.Controls.Add(this.SpkSinOnOffButton);
            this.AudioGroupBox.Controls.Add(this.HpSinOnOffButton);
            this.AudioGroupBox.Controls.Add(label8);
            this.AudioGroupBox.Controls.Add(this.HpDetectPictureBox);
            this.AudioGroupBox.Controls.Add(label1);
            this.AudioGroupBox.Controls.Add(this.MicDetectPictureBox);
            this.AudioGroupBox.Location = new System.Drawing.Point(1035, 12);
            this.AudioGroupBox.Name = "AudioGroupBox";
            this.AudioGroupBox.Size = new System.Drawing.Size(162, 130);
            this.AudioGroupBox.TabIndex = 74;
            this.AudioGroupBox.TabStop = false;
            this.AudioGroupBox.Text = "Audio";
            // 
            // SpkSinOnOffButton
            // 
            this.SpkSinOnOffButton.Location = new System.Drawing.Point(18, 99);
            this.SpkSinOnOffButton.Name = "SpkSinOnOffButton";
            this.SpkSinOnOffButton.Size = new System.Drawing.Size(125, 24);
            this.SpkSinOnOffButton.TabIndex = 5;
            this.SpkSinOnOffButton.Text = "SPK 1kHz Sin wave";
            this.SpkSinOnOffButton.UseVisualStyleBackColor = true;
            this.SpkSinOnOffButton.Click += new System.EventHandler(this.SpkSinOnOffButton_Click);
            // 
            // HpSinOnOffButton
            // 
            this.HpSinOnOffButton.Location = new System.Drawing.Point(18, 69);
            this.HpSinOnOffButton.Name = "HpSinOnOffButton";
            this.HpSinOnOffButton.Size = new System.Drawing.Size(125, 24);
            this.HpSinOnOffButton.TabIndex = 4;
            this.HpSinOnOffButton.Text = "HP 1kHz Sin wave";
            this.HpSinOnOffButton.UseVisualStyleBackColor = true;
            this.HpSinOnOffButton.Click += new System.EventHandler(this.HpSinOnOffButton_Click);
            // 
            // HpDetectPictureBox
            // 
            this.HpDetectPictureBox.Location = new System.Drawing.Point(12, 41);
            this.HpDetectPictureBox.Name = "HpDetectPictureBox";
            this.HpDetectPictureBox.Size = new System.Drawing.Size(18, 18);
            this.HpDetectPictureBox.TabIndex = 2;
            this.HpDetectPictureBox.TabStop = false;
            // 
            // MicDetectPictureBox
            // 
            this.MicDetectPictureBox.Location = new System.Drawing.Point(12, 18);
            this.MicDetectPictureBox.Name = "MicDetectPictureBox";
            this.MicDetectPictureBox.Size = new System.Drawing.Size(18, 18);
            this.MicDetectPictureBox.TabIndex = 0;
            this.MicDetectPictureBox.TabStop = false;
            // 
            // BatteryGroupBox
            // 
            this.BatteryGroupBox.Controls.Add(this.BatteryLevelTextBox);
            this.BatteryGroupBox.Controls.Add(this.ChargeStatusTextBox);
            this.BatteryGroupBox.Controls.Add(label9);
            this.BatteryGroupBox.Controls.Add(BatteryLevelLabel);
            this.BatteryGroupBox.Location = new System.Drawing.Point(1035, 256);
            this.BatteryGroupBox.Name = "BatteryGroupBox";
            this.BatteryGroupBox.Size = new System.Drawing.Size(162, 113);
            this.BatteryGroupBox.TabIndex = 75;
            this.BatteryGroupBox.TabStop = false;
            this.BatteryGroupBox.Text = "Battery";
            // 
            // BatteryLevelTextBox
            // 
            this.BatteryLevelTextBox.Location = new System.Drawing.Point(13, 37);
            this.BatteryLevelTextBox.Name = "BatteryLevelTextBox";
            this.BatteryLevelTextBox.ReadOnly = true;
            this.BatteryLevelTextBox.Size = new System.Drawing.Size(135, 20);
            this.BatteryLevelTextBox.TabIndex = 3;
            // 
            // ChargeStatusTextBox
            // 
            this.ChargeStatusTextBox.Location = new System.Drawing.Point(14, 80);
            this.ChargeStatusTextBox.Name = "ChargeStatusTextBox";
            this.ChargeStatusTextBox.ReadOnly = true;
            this.ChargeStatusTextBox.Size = new System.Drawing.Size(134, 20);
            this.ChargeStatusTextBox.TabIndex = 2;
            // 
            // MainFormPanel
            // 
            this.MainFormPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.MainFormPanel.AutoScroll = true;
            this.MainFormPanel.Controls.Add(this.MicGroupBox);
            this.MainFormPanel.Controls.Add(this.DeviceGroupBox);
            this.MainFormPanel.Controls.Add(this.AdaptiveTriggerGroupBox);
            this.MainFormPanel.Controls.Add(this.BatteryGroupBox);
            this.MainFormPanel.Controls.Add(this.KeyGroupBox);
            this.MainFormPanel.Controls.Add(this.AudioGroupBox);
            this.MainFormPanel.Controls.Add(this.NewLedGroupBox);
            this.MainFormPanel.Controls.Add(this.BCVibrationGroupBox);
            this.MainFormPanel.Location = new System.Drawing.Point(0, 23);
            this.MainFormPanel.Name = "MainFormPanel";
            this.MainFormPanel.Size = new System.Drawing.Size(1208, 898);
            this.MainFormPanel.TabIndex = 76;
            // 
            // MicLoopOffButton
            // 
            this.MicLoopOffButton.Location = new System.Drawing.Point(18, 75);
            this.MicLoopOffButton.Name = "MicLoopOffButton";
            this.MicLoopOffButton.Size = new System.Drawing.Size(125, 24);
            this.MicLoopOffButton.TabIndex = 2;
            this.MicLoopOffButton.Text = "Off";
            this.MicLoopOffButton.UseVisualStyleBackColor = true;
            this.MicLoopOffButton.Click += new System.EventHandler(this.MicLoopOffButton_Click);
            // 
            // MicGroupBox
            // 
            this.MicGroupBox.Controls.Add(this.MicLoopOffButton);
            this.MicGroupBox.Controls.Add(this.HeadsetMicTestButton);
            this.MicGroupBox.Controls.Add(this.BuiltInMicTestButton);
            this.MicGroupBox.Location = new System.Drawing.Point(1035, 148);
            this.MicGroupBox.Name = "MicGroupBox";
            this.MicGroupBox.Size = new System.Drawing.Size(162, 105);
            this.MicGroupBox.TabIndex = 76;
            this.MicGroupBox.TabStop = false;
            this.MicGroupBox.Text = "Mic";
            // 
            // HeadsetMicTestButton
            // 
            this.HeadsetMicTestButton.Location = new System.Drawing.Point(18, 45);
            this.HeadsetMicTestButton.Name = "HeadsetMicTestButton";
            this.HeadsetMicTestButton.Size = new System.Drawing.Size(125, 24);
            this.HeadsetMicTestButton.TabIndex = 1;
            this.HeadsetMicTestButton.Text = "Headset Mic Test";
            this.HeadsetMicTestButton.UseVisualStyleBackColor = true;
            this.HeadsetMicTestButton.Click += new System.EventHandler(this.HeadsetMicTestButton_Click);
            // 
            // BuiltInMicTestButton
            // 
            this.BuiltInMicTestButton.Location = new System.Drawing.Point(18, 15);
            this.BuiltInMicTestButton.Name = "BuiltInMicTestButton";
            this.BuiltInMicTestButton.Size = new System.Drawing.Size(125, 24);
            this.BuiltInMicTestButton.TabIndex = 0;
            this.BuiltInMicTestButton.Text = "Build-in Mic Test";
            this.BuiltInMicTestButton.UseVisualStyleBackColor = true;
            this.BuiltInMicTestButton.Click += new System.EventHandler(this.BuiltInMicTestButton_Click);
            // 
            // MenuStrip
            // 
            this.MenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.helpHToolStripMenuItem});
            this.MenuStrip.Location = new System.Drawing.Point(0, 0);
            this.MenuStrip.Name = "MenuStrip";
            this.MenuStrip.Size = new System.Drawing.Size(1209, 24);
            this.MenuStrip.TabIndex = 77;
            this.MenuStrip.Text = "menuStrip1";
            // 
            // helpHToolStripMenuItem
            // 
            this.helpHToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.AboutAToolStripMenuItem});
            this.helpHToolStripMenuItem.Name = "helpHToolStripMenuItem";
            this.helpHToolStripMenuItem.Size = new System.Drawing.Size(61, 20);
            this.helpHToolStripMenuItem.Text = "Help(&H)";
            // 
            // AboutAToolStripMenuItem
            // 
            this.AboutAToolStripMenuItem.Name = "AboutAToolStripMenuItem";
            this.AboutAToolStripMenuItem.Size = new System.Drawing.Size(123, 22);
            this.AboutAToolStripMenuItem.Text = "About(&A)";
            this.AboutAToolStripMenuItem.Click += new System.EventHandler(this.AboutAToolStripMenuItem_Click);
            // 
            // BtConnectCheckTimer
            // 
            this.BtConnectCheckTimer.Interval = 1000;
            this.BtConnectCheckTimer.Tick += new System.EventHandler(this.BtConnectCheckTimer_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(1209, 923);
            this.Controls.Add(this.MainFormPanel);
            this.Controls.Add(this.MenuStrip);
            this.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.MainMenuStrip = this.MenuStrip;
            this.Name = "MainForm";
            this.Text = "DualSense Checker";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.mainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.StickLPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.StickRPictureBox)).EndInit();
            this.DeviceGroupBox.ResumeLayout(false);
            this.DeviceGroupBox.PerformLayout();
            this.KeyGroupBox.ResumeLayout(false);
            this.KeyGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LX255PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LX0PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LY255PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LY0PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.RX255PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.RX0PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.RY255PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.RY0PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.R3PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.L3PictureBox)).EndInit();
            this.StickPlotModeGroupBox.ResumeLayout(false);
            this.StickPlotModeGroupBox.PerformLayout();
            this.MotionSensorGroupBox.ResumeLayout(false);
            this.MotionSensorGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.GyroZoomMapPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.AccelZoomMapPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.AccPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.GyroPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.GyroZoomTrackBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.AccelZoomTrackBar)).EndInit();
            this.TouchDataGroupBox.ResumeLayout(false);
            this.TouchDataGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.R2PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.R1PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CirclePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CrossPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.MicPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TouchPadPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.OptionPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.PSPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SquarePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TrianglePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.L1PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.L2PictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.AnalogLPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.AnalogRPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CreatePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.UpPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.DownPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LeftPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.RightPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.L3SpecNgPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.R3SpecNgPictureBox)).EndInit();
            this.NewLedGroupBox.ResumeLayout(false);
            this.MuteButtonLedGroupBox.ResumeLayout(false);
            this.LightBarGroupBox.ResumeLayout(false);
            this.LightBarGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarBlackPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarAquaPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarCurrentColorPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarBluePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarWhitePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarRedPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarLimePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarMagentaPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarBTrackBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarGTrackBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarYellowPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LightBarRTrackBar)).EndInit();
            this.PlayerIndicatorGroupBox.ResumeLayout(false);
            this.BCVibrationGroupBox.ResumeLayout(false);
            this.BCVibrationGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.BCVibrationSmallTrackBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.BCVibrationLargeTrackBar)).EndInit();
            this.AdaptiveTriggerGroupBox.ResumeLayout(false);
            this.AudioGroupBox.ResumeLayout(false);
            this.AudioGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.HpDetectPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.MicDetectPictureBox)).EndInit();
            this.BatteryGroupBox.ResumeLayout(false);
            this.BatteryGroupBox.PerformLayout();
            this.MainFormPanel.ResumeLayout(false);
            this.MicGroupBox.ResumeLayout(false);
            this.MenuStrip.ResumeLayout(false);
            this.MenuStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
