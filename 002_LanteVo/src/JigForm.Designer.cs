using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using LanteVo.Common;
using System.Collections.Generic;

namespace LanteVo
{
    partial class JigForm 
    {
        #region PrivateField
        private IContainer components;
        #endregion
        private readonly Dictionary<TabInfoItem, string> tabInfoDic = new Dictionary<TabInfoItem, string>
        {
            {TabInfoItem.AssyId, "Assy ID" },
            {TabInfoItem.ImageId, "Image ID" },
            {TabInfoItem.BoardId, "Kiban ID" },
            {TabInfoItem.ProductName, "Product Name" },
            {TabInfoItem.ProductCode, "Product Code" },
            {TabInfoItem.ProductSerial, "Product Serial"},
            {TabInfoItem.ModelType, "Model Type" },
            {TabInfoItem.DiagVersion, "Diag Version" },
            {TabInfoItem.SdkVersion, "SDK Versoin" },
            {TabInfoItem.DriveSerial, "Drive Serial" },
            {TabInfoItem.BuModelCode, "BU Model Code" },
            {TabInfoItem.OpSerial, "OP Serial" },
            { TabInfoItem.OpId, "OPID" },
            {TabInfoItem.DiagAllRunArgs, "Diag ALL Run Args" },
            {TabInfoItem.NandInfo, "Nand Info" },
            {TabInfoItem.SsdPercentageUsed, "SSD Percentage Used" },
            {TabInfoItem.SsdAvailableSpare, "SSD Available Spare" },
            {TabInfoItem.SymptomCode,"Symptom Code" },
        };

        private readonly Dictionary<TabTesterInfoItem, string> tabTesterInfoDic = new Dictionary<TabTesterInfoItem, string>
        {
            {TabTesterInfoItem.VaName, "VA Name" },
            {TabTesterInfoItem.SerialNo, "Serial No" },
            {TabTesterInfoItem.MainFwVersion, "MAIN FW Version" },
            {TabTesterInfoItem.HdmiFwVersion, "HDMI FW Version" },
            {TabTesterInfoItem.FpgaVersion, "FPGA Version" },
            {TabTesterInfoItem.Calibration, "Calibration" },
            {TabTesterInfoItem.ConfigVersion, "Config Version" }
        };

        #region Sound
        private JigSound jigSound = new JigSound();
        #endregion

        #region List
        private List<int> mainIdList = new List<int>();

        private List<int> mainJobIdList = new List<int>();
        private List<int> mainList = new List<int>();

        private Dictionary<int, int> subJobIdList = new Dictionary<int, int>();
        private Dictionary<int, int> subJobIdPrev = new Dictionary<int, int>();


        private Dictionary<string, TraceabilityViewer> traceabilityDic = new Dictionary<string, TraceabilityViewer>();

        #endregion


        #region Timng
        private string curMainName = "Setting";

        private TimeSpan totalTime = new TimeSpan(0);
        private TimeSpan nowTotaTime = new TimeSpan(0);

        private Stopwatch refreshUiTimer = new Stopwatch();
        private Stopwatch subNameFameDrawingTimer = new Stopwatch();
        #endregion
        #region InformationDisplay

        private System.Windows.Forms.TabControl TabControl;
        private TabPage tabMain;
        private StatusStrip statusStripProgress;
        private ToolStripStatusLabel toolStripStatusLabelSub;
        private Label labelMainJobDisplay;
        private Label StatusDisplay;
        private TabPage tabInfo;
        private TreeView treeViewJob;
        private ToolStripProgressBar toolStripProgressBar;
        private ToolStripMenuItem toolStripMenuItemHelp;
        private ToolStripMenuItem licenseToolStripMenuItem;
        #endregion

        #region previousSettings
        /// <summary>
        /// 必要な変数の宣言
        /// </summary>
        private MenuStrip menuStripMain;
        private Label labelTotalTime;
        private ListView listViewDetailInfo;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem exitXToolStripMenuItem;
        private ToolStripMenuItem softVersionToolStripMenuItem;
        private TextBox LogDisplayTextBox;
        private CheckBox LogOnOffCheckBox;
        private TextBox BoardIdTextBox;
        private SplitContainer JigFormSplitContainer;
        private GroupBox ElapsedTimeGroupBox;
        private GroupBox BoardIdGroupBox;
        private SplitContainer InfoSplitContainer;
        private GroupBox FailCountGroupBox;
        private Label FailCountLabel;
        private GroupBox PassCountGroupBox;
        private Label PassCountLabel;
        private ToolStripMenuItem FileOpenToolStripMenuItem;
        private ToolStripMenuItem LogOpenToolStripMenuItem;
        private ToolStripMenuItem JigToolStripMenuItem;
        private ToolStripMenuItem EmcToolStripMenuItem;
        private ToolStripMenuItem SocToolStripMenuItem;
        private ToolStripMenuItem EapToolStripMenuItem;
        private ToolStripMenuItem TotalCountToolStripMenuItem;
        private ToolStripMenuItem OtherToolStripMenuItem;
        private ToolStripMenuItem inspectionOpenToolStripMenuItem;
        private ToolStripMenuItem sequenceToolStripMenuItem;
        private ToolStripMenuItem inspectionToolStripMenuItem1;
        private ToolStripMenuItem commandToolStripMenuItem;
        private ToolStripMenuItem arbitraryToolStripMenuItem;
        private ToolStripMenuItem barcodeToolStripMenuItem;
        private ToolStripMenuItem diagToolStripMenuItem;
        private ToolStripMenuItem diagAuthToolStripMenuItem;
        private ToolStripMenuItem driveToolStripMenuItem;
        private ToolStripMenuItem eapToolStripMenuItem1;
        private ToolStripMenuItem eapSocToolStripMenuItem;
        private ToolStripMenuItem emcToolStripMenuItem1;
        private ToolStripMenuItem hdmiTesterToolStripMenuItem;
        private ToolStripMenuItem kernelDiagToolStripMenuItem;
        private ToolStripMenuItem networkLoaderToolStripMenuItem;
        private ToolStripMenuItem picToolStripMenuItem;
        private ToolStripMenuItem picsyToolStripMenuItem;
        private ToolStripMenuItem BootNaviToolStripMenuItem;
        private Button StartButton;
        private Button StopButton;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripMenuItem FirewallSetupToolStripMenuItem;
        private ToolStripMenuItem electricalSafetyMultiAnalyzerToolStripMenuItem;
        private ToolStripMenuItem groundBondTesterToolStripMenuItem;
        private ToolStripMenuItem rfidToolStripMenuItem;
        private ToolStripMenuItem raspberryPiRToolStripMenuItem;
        private ToolStripMenuItem smallDiagToolStripMenuItem;
        private ToolStripMenuItem ReloadToolStripMenuItem;
        private TabPage TesterInfoTab;
        private ListView listViewTesterInfo;
        private TabPage TraceabilityTab;
        private DataGridView TraceabilityGridView;
        private DataGridViewTextBoxColumn NameColumn;
        private DataGridViewTextBoxColumn ValueColumn;
        private Label TraceabilitySeqLabel;
        #endregion

        private Label SerialExp;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(JigForm));
            this.TabControl = new System.Windows.Forms.TabControl();
            this.tabMain = new TabPage();
            this.treeViewJob = new TreeView();
            this.tabInfo = new TabPage();
            this.listViewDetailInfo = new ListView();
            this.TesterInfoTab = new TabPage();
            this.listViewTesterInfo = new ListView();
            this.TraceabilityTab = new TabPage();
            this.SerialExp = new Label();
            this.TraceabilitySeqLabel = new Label();
            this.TraceabilityGridView = new DataGridView();
            this.NameColumn = new DataGridViewTextBoxColumn();
            this.ValueColumn = new DataGridViewTextBoxColumn();
            this.labelMainJobDisplay = new Label();
            this.statusStripProgress = new StatusStrip();
            this.toolStripProgressBar = new ToolStripProgressBar();
            this.StatusDisplay = new Label();
            this.toolStripMenuItemHelp = new ToolStripMenuItem();
            this.licenseToolStripMenuItem = new ToolStripMenuItem();
            this.softVersionToolStripMenuItem = new ToolStripMenuItem();
            this.menuStripMain = new MenuStrip();
            this.fileToolStripMenuItem = new ToolStripMenuItem();
            this.FileOpenToolStripMenuItem = new ToolStripMenuItem();
            this.LogOpenToolStripMenuItem = new ToolStripMenuItem();
            this.JigToolStripMenuItem = new ToolStripMenuItem();
            this.EmcToolStripMenuItem = new ToolStripMenuItem();
            this.SocToolStripMenuItem = new ToolStripMenuItem();
            this.EapToolStripMenuItem = new ToolStripMenuItem();
            this.TotalCountToolStripMenuItem = new ToolStripMenuItem();
            this.OtherToolStripMenuItem = new ToolStripMenuItem();
            this.inspectionOpenToolStripMenuItem = new ToolStripMenuItem();
            this.sequenceToolStripMenuItem = new ToolStripMenuItem();
            this.inspectionToolStripMenuItem1 = new ToolStripMenuItem();
            this.commandToolStripMenuItem = new ToolStripMenuItem();
            this.arbitraryToolStripMenuItem = new ToolStripMenuItem();
            this.barcodeToolStripMenuItem = new ToolStripMenuItem();
            this.diagToolStripMenuItem = new ToolStripMenuItem();
            this.diagAuthToolStripMenuItem = new ToolStripMenuItem();
            this.driveToolStripMenuItem = new ToolStripMenuItem();
            this.eapToolStripMenuItem1 = new ToolStripMenuItem();
            this.eapSocToolStripMenuItem = new ToolStripMenuItem();
            this.electricalSafetyMultiAnalyzerToolStripMenuItem = new ToolStripMenuItem();
            this.emcToolStripMenuItem1 = new ToolStripMenuItem();
            this.groundBondTesterToolStripMenuItem = new ToolStripMenuItem();
            this.hdmiTesterToolStripMenuItem = new ToolStripMenuItem();
            this.kernelDiagToolStripMenuItem = new ToolStripMenuItem();
            this.networkLoaderToolStripMenuItem = new ToolStripMenuItem();
            this.picToolStripMenuItem = new ToolStripMenuItem();
            this.picsyToolStripMenuItem = new ToolStripMenuItem();
            this.rfidToolStripMenuItem = new ToolStripMenuItem();
            this.raspberryPiRToolStripMenuItem = new ToolStripMenuItem();
            this.smallDiagToolStripMenuItem = new ToolStripMenuItem();
            this.BootNaviToolStripMenuItem = new ToolStripMenuItem();
            this.ReloadToolStripMenuItem = new ToolStripMenuItem();
            this.exitXToolStripMenuItem = new ToolStripMenuItem();
            this.toolsToolStripMenuItem = new ToolStripMenuItem();
            this.FirewallSetupToolStripMenuItem = new ToolStripMenuItem();
            this.labelTotalTime = new Label();
            this.LogDisplayTextBox = new TextBox();
            this.LogOnOffCheckBox = new CheckBox();
            this.BoardIdTextBox = new TextBox();
            this.JigFormSplitContainer = new SplitContainer();
            this.ElapsedTimeGroupBox = new GroupBox();
            this.BoardIdGroupBox = new GroupBox();
            this.InfoSplitContainer = new SplitContainer();
            this.FailCountGroupBox = new GroupBox();
            this.FailCountLabel = new Label();
            this.PassCountGroupBox = new GroupBox();
            this.PassCountLabel = new Label();
            this.StartButton = new Button();
            this.StopButton = new Button();
            this.TabControl.SuspendLayout();
            this.tabMain.SuspendLayout();
            this.tabInfo.SuspendLayout();
            this.TesterInfoTab.SuspendLayout();
            this.TraceabilityTab.SuspendLayout();
            ((ISupportInitialize)(this.TraceabilityGridView)).BeginInit();
            this.statusStripProgress.SuspendLayout();
            this.menuStripMain.SuspendLayout();
            ((ISupportInitialize)(this.JigFormSplitContainer)).BeginInit();
            this.JigFormSplitContainer.Panel1.SuspendLayout();
            this.JigFormSplitContainer.Panel2.SuspendLayout();
            this.JigFormSplitContainer.SuspendLayout();
            this.ElapsedTimeGroupBox.SuspendLayout();
            this.BoardIdGroupBox.SuspendLayout();
            ((ISupportInitialize)(this.InfoSplitContainer)).BeginInit();
            this.InfoSplitContainer.Panel1.SuspendLayout();
            this.InfoSplitContainer.Panel2.SuspendLayout();
            this.InfoSplitContainer.SuspendLayout();
            this.FailCountGroupBox.SuspendLayout();
            this.PassCountGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // TabControl
            // 
            this.TabControl.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.TabControl.Controls.Add(this.tabMain);
            this.TabControl.Controls.Add(this.tabInfo);
            this.TabControl.Controls.Add(this.TesterInfoTab);
            this.TabControl.Controls.Add(this.TraceabilityTab);
            this.TabControl.Font = new Font("Meiryo UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.TabControl.Location = new Point(12, 24);
            this.TabControl.Name = "TabControl";
            this.TabControl.SelectedIndex = 0;
            this.TabControl.Size = new Size(483, 473);
            this.TabControl.TabIndex = 1;
            this.TabControl.SelectedIndexChanged += new EventHandler(this.TabControl_SelectedIndexChanged);
            // 
            // tabMain
            // 
            this.tabMain.BackColor = Color.FromArgb(38, 38, 38);
            this.tabMain.BackgroundImageLayout = ImageLayout.Center;
            this.tabMain.Controls.Add(this.treeViewJob);
            this.tabMain.Font = new Font("Meiryo UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.tabMain.Location = new Point(4, 24);
            this.tabMain.Name = "tabMain";
            this.tabMain.Padding = new Padding(3);
            this.tabMain.RightToLeft = RightToLeft.Yes;
            this.tabMain.Size = new Size(475, 445);
            this.tabMain.TabIndex = 0;
            this.tabMain.Text = "Main";
            // 
            // treeViewJob
            // 
            this.treeViewJob.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.treeViewJob.BackColor = Color.FromArgb(38, 38, 38);
            this.treeViewJob.Font = new Font("Meiryo UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.treeViewJob.ForeColor = Color.White;
            this.treeViewJob.Location = new Point(2, 0);
            this.treeViewJob.Name = "treeViewJob";
            this.treeViewJob.RightToLeft = RightToLeft.No;
            this.treeViewJob.Size = new Size(473, 445);
            this.treeViewJob.TabIndex = 10;
            // 
            // tabInfo
            // 
            this.tabInfo.BackColor = Color.FromArgb(38, 38, 38);
            this.tabInfo.BackgroundImageLayout = ImageLayout.Center;
            this.tabInfo.Controls.Add(this.listViewDetailInfo);
            this.tabInfo.Font = new Font("Meiryo UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.tabInfo.ForeColor = Color.White;
            this.tabInfo.Location = new Point(4, 24);
            this.tabInfo.Name = "tabInfo";
            this.tabInfo.Padding = new Padding(3);
            this.tabInfo.Size = new Size(475, 445);
            this.tabInfo.TabIndex = 3;
            this.tabInfo.Text = "Info";
            // 
            // listViewDetailInfo
            // 
            this.listViewDetailInfo.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.listViewDetailInfo.BackColor = Color.FromArgb(38, 38, 38);
            this.listViewDetailInfo.ForeColor = Color.White;
            this.listViewDetailInfo.Location = new Point(0, 3);
            this.listViewDetailInfo.Name = "listViewDetailInfo";
            this.listViewDetailInfo.Size = new Size(479, 438);
            this.listViewDetailInfo.TabIndex = 0;
            this.listViewDetailInfo.UseCompatibleStateImageBehavior = false;
            this.listViewDetailInfo.View = View.Details;
            // 
            // TesterInfoTab
            // 
            this.TesterInfoTab.BackColor = Color.FromArgb(38, 38, 38);
            this.TesterInfoTab.Controls.Add(this.listViewTesterInfo);
            this.TesterInfoTab.Location = new Point(4, 24);
            this.TesterInfoTab.Name = "TesterInfoTab";
            this.TesterInfoTab.Padding = new Padding(3);
            this.TesterInfoTab.RightToLeft = RightToLeft.Yes;
            this.TesterInfoTab.Size = new Size(475, 445);
            this.TesterInfoTab.TabIndex = 4;
            this.TesterInfoTab.Text = "TesterInfo";
            // 
            // listViewTesterInfo
            // 
            this.listViewTesterInfo.BackColor = Color.FromArgb(38, 38, 38);
            this.listViewTesterInfo.Dock = DockStyle.Fill;
            this.listViewTesterInfo.ForeColor = Color.White;
            this.listViewTesterInfo.Location = new Point(3, 3);
            this.listViewTesterInfo.Name = "listViewTesterInfo";
            this.listViewTesterInfo.Size = new Size(469, 439);
            this.listViewTesterInfo.TabIndex = 0;
            this.listViewTesterInfo.UseCompatibleStateImageBehavior = false;
            this.listViewTesterInfo.View = View.Details;
            // 
            // TraceabilityTab
            // 
            this.TraceabilityTab.BackColor = Color.FromArgb(32, 32, 32);
            this.TraceabilityTab.Controls.Add(this.SerialExp);
            this.TraceabilityTab.Controls.Add(this.TraceabilitySeqLabel);
            this.TraceabilityTab.Controls.Add(this.TraceabilityGridView);
            this.TraceabilityTab.ForeColor = Color.WhiteSmoke;
            this.TraceabilityTab.Location = new Point(4, 24);
            this.TraceabilityTab.Name = "TraceabilityTab";
            this.TraceabilityTab.Size = new Size(475, 445);
            this.TraceabilityTab.TabIndex = 5;
            this.TraceabilityTab.Text = "Traceability";
            // 
            // SerialExp
            // 
            this.SerialExp.BackColor = Color.FromArgb(32, 32, 32);
            this.SerialExp.Cursor = Cursors.Default;
            this.SerialExp.Font = new Font("Meiryo UI", 11F);
            this.SerialExp.ForeColor = Color.White;
            this.SerialExp.Location = new Point(120, 5);
            this.SerialExp.Name = "SerialExp";
            this.SerialExp.Size = new Size(352, 25);
            this.SerialExp.TabIndex = 15;
            // 
            // TraceabilitySeqLabel
            // 
            this.TraceabilitySeqLabel.AutoSize = true;
            this.TraceabilitySeqLabel.Font = new Font("Meiryo UI", 14.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.TraceabilitySeqLabel.Location = new Point(3, 0);
            this.TraceabilitySeqLabel.Name = "TraceabilitySeqLabel";
            this.TraceabilitySeqLabel.Size = new Size(0, 24);
            this.TraceabilitySeqLabel.TabIndex = 13;
            // 
            // TraceabilityGridView
            // 
            this.TraceabilityGridView.AllowUserToAddRows = false;
            this.TraceabilityGridView.AllowUserToDeleteRows = false;
            this.TraceabilityGridView.AllowUserToResizeRows = false;
            this.TraceabilityGridView.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.TraceabilityGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.TraceabilityGridView.BackgroundColor = Color.FromArgb(64, 64, 64);
            this.TraceabilityGridView.CellBorderStyle = DataGridViewCellBorderStyle.Raised;
            dataGridViewCellStyle1.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = Color.FromArgb(64, 64, 64);
            dataGridViewCellStyle1.Font = new Font("Meiryo UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            dataGridViewCellStyle1.ForeColor = Color.WhiteSmoke;
            dataGridViewCellStyle1.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = Color.WhiteSmoke;
            dataGridViewCellStyle1.WrapMode = DataGridViewTriState.True;
            this.TraceabilityGridView.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.TraceabilityGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.TraceabilityGridView.Columns.AddRange(new DataGridViewColumn[] {
            this.NameColumn,
            this.ValueColumn});
            dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = Color.FromArgb(64, 64, 64);
            dataGridViewCellStyle2.Font = new Font("Meiryo UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            dataGridViewCellStyle2.ForeColor = Color.WhiteSmoke;
            dataGridViewCellStyle2.SelectionBackColor = SystemColors.HotTrack;
            dataGridViewCellStyle2.SelectionForeColor = Color.WhiteSmoke;
            dataGridViewCellStyle2.WrapMode = DataGridViewTriState.False;
            this.TraceabilityGridView.DefaultCellStyle = dataGridViewCellStyle2;
            this.TraceabilityGridView.EditMode = DataGridViewEditMode.EditProgrammatically;
            this.TraceabilityGridView.GridColor = Color.FromArgb(32, 32, 32);
            this.TraceabilityGridView.Location = new Point(3, 28);
            this.TraceabilityGridView.Margin = new Padding(3, 4, 3, 4);
            this.TraceabilityGridView.MultiSelect = false;
            this.TraceabilityGridView.Name = "TraceabilityGridView";
            dataGridViewCellStyle3.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = Color.FromArgb(64, 64, 64);
            dataGridViewCellStyle3.Font = new Font("Meiryo UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            dataGridViewCellStyle3.ForeColor = Color.WhiteSmoke;
            dataGridViewCellStyle3.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = Color.WhiteSmoke;
            dataGridViewCellStyle3.WrapMode = DataGridViewTriState.True;
            this.TraceabilityGridView.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this.TraceabilityGridView.RowHeadersVisible = false;
            this.TraceabilityGridView.RowHeadersWidth = 45;
            this.TraceabilityGridView.RowTemplate.DefaultCellStyle.BackColor = Color.FromArgb(64, 64, 64);
            this.TraceabilityGridView.RowTemplate.DefaultCellStyle.ForeColor = Color.WhiteSmoke;
            this.TraceabilityGridView.RowTemplate.DefaultCellStyle.SelectionForeColor = Color.WhiteSmoke;
            this.TraceabilityGridView.RowTemplate.Height = 32;
            this.TraceabilityGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.TraceabilityGridView.Size = new Size(469, 413);
            this.TraceabilityGridView.TabIndex = 12;
            // 
            // NameColumn
            // 
            this.NameColumn.HeaderText = "Name";
            this.NameColumn.MaxInputLength = 256;
            this.NameColumn.MinimumWidth = 100;
            this.NameColumn.Name = "NameColumn";
            this.NameColumn.Resizable = DataGridViewTriState.True;
            this.NameColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // ValueColumn
            // 
            this.ValueColumn.FillWeight = 300F;
            this.ValueColumn.HeaderText = "Value";
            this.ValueColumn.MaxInputLength = 4096;
            this.ValueColumn.MinimumWidth = 100;
            this.ValueColumn.Name = "ValueColumn";
            this.ValueColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // labelMainJobDisplay
            // 
            this.labelMainJobDisplay.AutoSize = true;
            this.labelMainJobDisplay.Font = new Font("Meiryo UI", 21.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.labelMainJobDisplay.ForeColor = Color.White;
            this.labelMainJobDisplay.Location = new Point(17, 156);
            this.labelMainJobDisplay.Name = "labelMainJobDisplay";
            this.labelMainJobDisplay.Size = new Size(0, 37);
            this.labelMainJobDisplay.TabIndex = 9;
            // 
            // statusStripProgress
            // 
            this.statusStripProgress.AutoSize = false;
            this.statusStripProgress.ImageScalingSize = new Size(28, 28);
            this.statusStripProgress.Items.AddRange(new ToolStripItem[] {
            this.toolStripProgressBar});
            this.statusStripProgress.Location = new Point(0, 1023);
            this.statusStripProgress.Name = "statusStripProgress";
            this.statusStripProgress.Size = new Size(507, 22);
            this.statusStripProgress.TabIndex = 3;
            this.statusStripProgress.Text = "statusStrip1";
            // 
            // toolStripProgressBar
            // 
            this.toolStripProgressBar.AutoSize = false;
            this.toolStripProgressBar.Name = "toolStripProgressBar";
            this.toolStripProgressBar.Size = new Size(300, 16);
            // 
            // StatusDisplay
            // 
            this.StatusDisplay.AutoSize = true;
            this.StatusDisplay.Font = new Font("Meiryo UI", 51.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.StatusDisplay.ForeColor = Color.White;
            this.StatusDisplay.Location = new Point(17, 36);
            this.StatusDisplay.Name = "StatusDisplay";
            this.StatusDisplay.Size = new Size(0, 87);
            this.StatusDisplay.TabIndex = 5;
            // 
            // toolStripMenuItemHelp
            // 
            this.toolStripMenuItemHelp.DropDownItems.AddRange(new ToolStripItem[] {
            this.licenseToolStripMenuItem,
            this.softVersionToolStripMenuItem});
            this.toolStripMenuItemHelp.ImageScaling = ToolStripItemImageScaling.None;
            this.toolStripMenuItemHelp.Name = "toolStripMenuItemHelp";
            this.toolStripMenuItemHelp.ShortcutKeys = ((Keys)((Keys.Alt | Keys.H)));
            this.toolStripMenuItemHelp.Size = new Size(61, 20);
            this.toolStripMenuItemHelp.Text = "Help(&H)";
            // 
            // licenseToolStripMenuItem
            // 
            this.licenseToolStripMenuItem.Name = "licenseToolStripMenuItem";
            this.licenseToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Alt | Keys.L)));
            this.licenseToolStripMenuItem.ShowShortcutKeys = false;
            this.licenseToolStripMenuItem.Size = new Size(121, 22);
            this.licenseToolStripMenuItem.Text = "License(&L)";
            this.licenseToolStripMenuItem.Click += new EventHandler(this.LicenseToolStripMenuItem_Click);
            // 
            // softVersionToolStripMenuItem
            // 
            this.softVersionToolStripMenuItem.Name = "softVersionToolStripMenuItem";
            this.softVersionToolStripMenuItem.ShortcutKeyDisplayString = "";
            this.softVersionToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Alt | Keys.A)));
            this.softVersionToolStripMenuItem.ShowShortcutKeys = false;
            this.softVersionToolStripMenuItem.Size = new Size(121, 22);
            this.softVersionToolStripMenuItem.Text = "Version(&A)";
            this.softVersionToolStripMenuItem.Click += new EventHandler(this.LanteVoVersionToolStripMenuItem_Click);
            // 
            // menuStripMain
            // 
            this.menuStripMain.ImageScalingSize = new Size(28, 28);
            this.menuStripMain.Items.AddRange(new ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.toolStripMenuItemHelp});
            this.menuStripMain.Location = new Point(0, 0);
            this.menuStripMain.Name = "menuStripMain";
            this.menuStripMain.Size = new Size(507, 24);
            this.menuStripMain.TabIndex = 4;
            this.menuStripMain.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.FileOpenToolStripMenuItem,
            this.ReloadToolStripMenuItem,
            this.exitXToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Alt | Keys.F)));
            this.fileToolStripMenuItem.Size = new Size(51, 20);
            this.fileToolStripMenuItem.Text = "File(&F)";
            // 
            // FileOpenToolStripMenuItem
            // 
            this.FileOpenToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.LogOpenToolStripMenuItem,
            this.inspectionOpenToolStripMenuItem,
            this.BootNaviToolStripMenuItem});
            this.FileOpenToolStripMenuItem.Name = "FileOpenToolStripMenuItem";
            this.FileOpenToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Alt | Keys.O)));
            this.FileOpenToolStripMenuItem.Size = new Size(159, 22);
            this.FileOpenToolStripMenuItem.Text = "Open(&O)";
            // 
            // LogOpenToolStripMenuItem
            // 
            this.LogOpenToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.JigToolStripMenuItem,
            this.EmcToolStripMenuItem,
            this.SocToolStripMenuItem,
            this.EapToolStripMenuItem,
            this.TotalCountToolStripMenuItem,
            this.OtherToolStripMenuItem});
            this.LogOpenToolStripMenuItem.Name = "LogOpenToolStripMenuItem";
            this.LogOpenToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Alt | Keys.L)));
            this.LogOpenToolStripMenuItem.Size = new Size(185, 22);
            this.LogOpenToolStripMenuItem.Text = "Log(&L)";
            // 
            // JigToolStripMenuItem
            // 
            this.JigToolStripMenuItem.Name = "JigToolStripMenuItem";
            this.JigToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.J)));
            this.JigToolStripMenuItem.Size = new Size(184, 22);
            this.JigToolStripMenuItem.Text = "JIG(&J)";
            this.JigToolStripMenuItem.Click += new EventHandler(this.JigToolStripMenuItem_Click);
            // 
            // EmcToolStripMenuItem
            // 
            this.EmcToolStripMenuItem.Name = "EmcToolStripMenuItem";
            this.EmcToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.E)));
            this.EmcToolStripMenuItem.Size = new Size(184, 22);
            this.EmcToolStripMenuItem.Text = "EMC(&E)";
            this.EmcToolStripMenuItem.Click += new EventHandler(this.EmcToolStripMenuItem_Click);
            // 
            // SocToolStripMenuItem
            // 
            this.SocToolStripMenuItem.Name = "SocToolStripMenuItem";
            this.SocToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.S)));
            this.SocToolStripMenuItem.Size = new Size(184, 22);
            this.SocToolStripMenuItem.Text = "SoC(&S)";
            this.SocToolStripMenuItem.Click += new EventHandler(this.SocToolStripMenuItem_Click);
            // 
            // EapToolStripMenuItem
            // 
            this.EapToolStripMenuItem.Name = "EapToolStripMenuItem";
            this.EapToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.P)));
            this.EapToolStripMenuItem.Size = new Size(184, 22);
            this.EapToolStripMenuItem.Text = "EAP(&P)";
            this.EapToolStripMenuItem.Click += new EventHandler(this.EapToolStripMenuItem_Click);
            // 
            // TotalCountToolStripMenuItem
            // 
            this.TotalCountToolStripMenuItem.Name = "TotalCountToolStripMenuItem";
            this.TotalCountToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.T)));
            this.TotalCountToolStripMenuItem.Size = new Size(184, 22);
            this.TotalCountToolStripMenuItem.Text = "TotalCount(&T)";
            this.TotalCountToolStripMenuItem.Click += new EventHandler(this.TotalCountToolStripMenuItem_Click);
            // 
            // OtherToolStripMenuItem
            // 
            this.OtherToolStripMenuItem.Name = "OtherToolStripMenuItem";
            this.OtherToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.O)));
            this.OtherToolStripMenuItem.Size = new Size(184, 22);
            this.OtherToolStripMenuItem.Text = "Other(&O)";
            this.OtherToolStripMenuItem.Click += new EventHandler(this.OtherToolStripMenuItem_Click);
            // 
            // inspectionOpenToolStripMenuItem
            // 
            this.inspectionOpenToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.sequenceToolStripMenuItem,
            this.inspectionToolStripMenuItem1,
            this.commandToolStripMenuItem});
            this.inspectionOpenToolStripMenuItem.Name = "inspectionOpenToolStripMenuItem";
            this.inspectionOpenToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Alt | Keys.I)));
            this.inspectionOpenToolStripMenuItem.Size = new Size(185, 22);
            this.inspectionOpenToolStripMenuItem.Text = "Inspection(&I)";
            // 
            // sequenceToolStripMenuItem
            // 
            this.sequenceToolStripMenuItem.Name = "sequenceToolStripMenuItem";
            this.sequenceToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.Q)));
            this.sequenceToolStripMenuItem.Size = new Size(180, 22);
            this.sequenceToolStripMenuItem.Text = "sequence(&S)";
            this.sequenceToolStripMenuItem.Click += new EventHandler(this.SequenceToolStripMenuItem_Click);
            // 
            // inspectionToolStripMenuItem1
            // 
            this.inspectionToolStripMenuItem1.Name = "inspectionToolStripMenuItem1";
            this.inspectionToolStripMenuItem1.ShortcutKeys = ((Keys)((Keys.Control | Keys.I)));
            this.inspectionToolStripMenuItem1.Size = new Size(180, 22);
            this.inspectionToolStripMenuItem1.Text = "inspection(&I)";
            this.inspectionToolStripMenuItem1.Click += new EventHandler(this.InspectionjsonToolStripMenuItem_Click);
            // 
            // commandToolStripMenuItem
            // 
            this.commandToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.arbitraryToolStripMenuItem,
            this.barcodeToolStripMenuItem,
            this.diagToolStripMenuItem,
            this.diagAuthToolStripMenuItem,
            this.driveToolStripMenuItem,
            this.eapToolStripMenuItem1,
            this.eapSocToolStripMenuItem,
            this.electricalSafetyMultiAnalyzerToolStripMenuItem,
            this.emcToolStripMenuItem1,
            this.groundBondTesterToolStripMenuItem,
            this.hdmiTesterToolStripMenuItem,
            this.kernelDiagToolStripMenuItem,
            this.networkLoaderToolStripMenuItem,
            this.picToolStripMenuItem,
            this.picsyToolStripMenuItem,
            this.rfidToolStripMenuItem,
            this.raspberryPiRToolStripMenuItem,
            this.smallDiagToolStripMenuItem});
            this.commandToolStripMenuItem.Name = "commandToolStripMenuItem";
            this.commandToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Alt | Keys.C)));
            this.commandToolStripMenuItem.Size = new Size(180, 22);
            this.commandToolStripMenuItem.Text = "Command(&C)";
            // 
            // arbitraryToolStripMenuItem
            // 
            this.arbitraryToolStripMenuItem.Name = "arbitraryToolStripMenuItem";
            this.arbitraryToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.A)));
            this.arbitraryToolStripMenuItem.Size = new Size(311, 22);
            this.arbitraryToolStripMenuItem.Text = "Arbitrary(&A)";
            this.arbitraryToolStripMenuItem.Click += new EventHandler(this.ArbitraryJsonToolStripMenuItem_Click);
            // 
            // barcodeToolStripMenuItem
            // 
            this.barcodeToolStripMenuItem.Name = "barcodeToolStripMenuItem";
            this.barcodeToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.B)));
            this.barcodeToolStripMenuItem.Size = new Size(311, 22);
            this.barcodeToolStripMenuItem.Text = "Barcode(&B)";
            this.barcodeToolStripMenuItem.Click += new EventHandler(this.BarcodeJsonToolStripMenuItem_Click);
            // 
            // diagToolStripMenuItem
            // 
            this.diagToolStripMenuItem.Name = "diagToolStripMenuItem";
            this.diagToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.D)));
            this.diagToolStripMenuItem.Size = new Size(311, 22);
            this.diagToolStripMenuItem.Text = "Diag(&I)";
            this.diagToolStripMenuItem.Click += new EventHandler(this.DiagJsonToolStripMenuItem_Click);
            // 
            // diagAuthToolStripMenuItem
            // 
            this.diagAuthToolStripMenuItem.Name = "diagAuthToolStripMenuItem";
            this.diagAuthToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.U)));
            this.diagAuthToolStripMenuItem.Size = new Size(311, 22);
            this.diagAuthToolStripMenuItem.Text = "DiagAuth(&U)";
            this.diagAuthToolStripMenuItem.Click += new EventHandler(this.DiagAuthJsonToolStripMenuItem_Click);
            // 
            // driveToolStripMenuItem
            // 
            this.driveToolStripMenuItem.Name = "driveToolStripMenuItem";
            this.driveToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.V)));
            this.driveToolStripMenuItem.Size = new Size(311, 22);
            this.driveToolStripMenuItem.Text = "Drive(&V)";
            this.driveToolStripMenuItem.Click += new EventHandler(this.DriveToolStripMenuItem_Click);
            // 
            // eapToolStripMenuItem1
            // 
            this.eapToolStripMenuItem1.Name = "eapToolStripMenuItem1";
            this.eapToolStripMenuItem1.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.P)));
            this.eapToolStripMenuItem1.Size = new Size(311, 22);
            this.eapToolStripMenuItem1.Text = "Eap(&F)";
            this.eapToolStripMenuItem1.Click += new EventHandler(this.EapJsonToolStripMenuItem_Click);
            // 
            // eapSocToolStripMenuItem
            // 
            this.eapSocToolStripMenuItem.Name = "eapSocToolStripMenuItem";
            this.eapSocToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.S)));
            this.eapSocToolStripMenuItem.Size = new Size(311, 22);
            this.eapSocToolStripMenuItem.Text = "EapSoc(&G)";
            this.eapSocToolStripMenuItem.Click += new EventHandler(this.EapSocJsonToolStripMenuItem_Click);
            // 
            // electricalSafetyMultiAnalyzerToolStripMenuItem
            // 
            this.electricalSafetyMultiAnalyzerToolStripMenuItem.Name = "electricalSafetyMultiAnalyzerToolStripMenuItem";
            this.electricalSafetyMultiAnalyzerToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.L)));
            this.electricalSafetyMultiAnalyzerToolStripMenuItem.Size = new Size(311, 22);
            this.electricalSafetyMultiAnalyzerToolStripMenuItem.Text = "ElectricalSafetyMultiAnalyzer(&L)";
            this.electricalSafetyMultiAnalyzerToolStripMenuItem.Click += new EventHandler(this.ElectricalSafetyMultiAnalyzerJsonToolStripMenuItem_Click);
            // 
            // emcToolStripMenuItem1
            // 
            this.emcToolStripMenuItem1.Name = "emcToolStripMenuItem1";
            this.emcToolStripMenuItem1.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.M)));
            this.emcToolStripMenuItem1.Size = new Size(311, 22);
            this.emcToolStripMenuItem1.Text = "Emc(&M)";
            this.emcToolStripMenuItem1.Click += new EventHandler(this.EmcJsonToolStripMenuItem_Click);
            // 
            // groundBondTesterToolStripMenuItem
            // 
            this.groundBondTesterToolStripMenuItem.Name = "groundBondTesterToolStripMenuItem";
            this.groundBondTesterToolStripMenuItem.ShortcutKeyDisplayString = "";
            this.groundBondTesterToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.G)));
            this.groundBondTesterToolStripMenuItem.Size = new Size(311, 22);
            this.groundBondTesterToolStripMenuItem.Text = "GroundBondTester(&G)";
            this.groundBondTesterToolStripMenuItem.Click += new EventHandler(this.GroundBondTesterJsonToolStripMenuItem_Click);
            // 
            // hdmiTesterToolStripMenuItem
            // 
            this.hdmiTesterToolStripMenuItem.Name = "hdmiTesterToolStripMenuItem";
            this.hdmiTesterToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.H)));
            this.hdmiTesterToolStripMenuItem.Size = new Size(311, 22);
            this.hdmiTesterToolStripMenuItem.Text = "HdmiTester(&H)";
            this.hdmiTesterToolStripMenuItem.Click += new EventHandler(this.HdmiTesterJsonToolStripMenuItem_Click);
            // 
            // kernelDiagToolStripMenuItem
            // 
            this.kernelDiagToolStripMenuItem.Name = "kernelDiagToolStripMenuItem";
            this.kernelDiagToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.K)));
            this.kernelDiagToolStripMenuItem.Size = new Size(311, 22);
            this.kernelDiagToolStripMenuItem.Text = "KernelDiag(&K)";
            this.kernelDiagToolStripMenuItem.Click += new EventHandler(this.KernelDiagJsonToolStripMenuItem_Click);
            // 
            // networkLoaderToolStripMenuItem
            // 
            this.networkLoaderToolStripMenuItem.Name = "networkLoaderToolStripMenuItem";
            this.networkLoaderToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.N)));
            this.networkLoaderToolStripMenuItem.Size = new Size(311, 22);
            this.networkLoaderToolStripMenuItem.Text = "NetworkLoader(&N)";
            this.networkLoaderToolStripMenuItem.Click += new EventHandler(this.NetworkLoaderJsonToolStripMenuItem_Click);
            // 
            // picToolStripMenuItem
            // 
            this.picToolStripMenuItem.Name = "picToolStripMenuItem";
            this.picToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.C)));
            this.picToolStripMenuItem.Size = new Size(311, 22);
            this.picToolStripMenuItem.Text = "Pic(&C)";
            this.picToolStripMenuItem.Click += new EventHandler(this.PicJsonToolStripMenuItem_Click);
            // 
            // picsyToolStripMenuItem
            // 
            this.picsyToolStripMenuItem.Name = "picsyToolStripMenuItem";
            this.picsyToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.Y)));
            this.picsyToolStripMenuItem.Size = new Size(311, 22);
            this.picsyToolStripMenuItem.Text = "Picsy(&Y)";
            this.picsyToolStripMenuItem.Click += new EventHandler(this.PicsyJsonToolStripMenuItem_Click);
            // 
            // rfidToolStripMenuItem
            // 
            this.rfidToolStripMenuItem.Name = "rfidToolStripMenuItem";
            this.rfidToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.F)));
            this.rfidToolStripMenuItem.Size = new Size(311, 22);
            this.rfidToolStripMenuItem.Text = "Rfid(&f)";
            this.rfidToolStripMenuItem.Click += new EventHandler(this.RfidJsonToolStripMenuItem_Click);
            // 
            // raspberryPiRToolStripMenuItem
            // 
            this.raspberryPiRToolStripMenuItem.Name = "raspberryPiRToolStripMenuItem";
            this.raspberryPiRToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.R)));
            this.raspberryPiRToolStripMenuItem.Size = new Size(311, 22);
            this.raspberryPiRToolStripMenuItem.Text = "RaspberryPi(&R)";
            this.raspberryPiRToolStripMenuItem.Click += new EventHandler(this.RaspberryPiJsonToolStripMenuItem_Click);
            // 
            // smallDiagToolStripMenuItem
            // 
            this.smallDiagToolStripMenuItem.Name = "smallDiagToolStripMenuItem";
            this.smallDiagToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.G)));
            this.smallDiagToolStripMenuItem.Size = new Size(311, 22);
            this.smallDiagToolStripMenuItem.Text = "SmallDiag(&G)";
            this.smallDiagToolStripMenuItem.Click += new EventHandler(this.SmallDiagJsonToolStripMenuItem_Click);
            // 
            // BootNaviToolStripMenuItem
            // 
            this.BootNaviToolStripMenuItem.Name = "BootNaviToolStripMenuItem";
            this.BootNaviToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Alt | Keys.N)));
            this.BootNaviToolStripMenuItem.Size = new Size(185, 22);
            this.BootNaviToolStripMenuItem.Text = "Boot NAVI(&N)";
            this.BootNaviToolStripMenuItem.Click += new EventHandler(this.BootNaviToolStripMenuItem_Click);
            // 
            // ReloadToolStripMenuItem
            // 
            this.ReloadToolStripMenuItem.Name = "ReloadToolStripMenuItem";
            this.ReloadToolStripMenuItem.Size = new Size(159, 22);
            this.ReloadToolStripMenuItem.Text = "Reload";
            this.ReloadToolStripMenuItem.Click += new EventHandler(this.ReloadToolStripMenuItem_Click);
            // 
            // exitXToolStripMenuItem
            // 
            this.exitXToolStripMenuItem.Name = "exitXToolStripMenuItem";
            this.exitXToolStripMenuItem.ShortcutKeyDisplayString = "Alt+F4";
            this.exitXToolStripMenuItem.Size = new Size(159, 22);
            this.exitXToolStripMenuItem.Text = "Exit(&X)";
            this.exitXToolStripMenuItem.Click += new EventHandler(this.ExitXToolStripMenuItem_Click);
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.FirewallSetupToolStripMenuItem});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Alt | Keys.T)));
            this.toolsToolStripMenuItem.Size = new Size(60, 20);
            this.toolsToolStripMenuItem.Text = "Tools(&T)";
            // 
            // FirewallSetupToolStripMenuItem
            // 
            this.FirewallSetupToolStripMenuItem.Name = "FirewallSetupToolStripMenuItem";
            this.FirewallSetupToolStripMenuItem.Size = new Size(147, 22);
            this.FirewallSetupToolStripMenuItem.Text = "Firewall Setup";
            this.FirewallSetupToolStripMenuItem.Click += new EventHandler(this.FirewallSetupToolStripMenuItem_Click);
            // 
            // labelTotalTime
            // 
            this.labelTotalTime.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.labelTotalTime.AutoSize = true;
            this.labelTotalTime.Font = new Font("Meiryo UI", 12F, FontStyle.Italic, GraphicsUnit.Point, ((byte)(128)));
            this.labelTotalTime.ForeColor = Color.White;
            this.labelTotalTime.Location = new Point(6, 25);
            this.labelTotalTime.Name = "labelTotalTime";
            this.labelTotalTime.Size = new Size(83, 20);
            this.labelTotalTime.TabIndex = 10;
            this.labelTotalTime.Text = "00:00:00";
            // 
            // LogDisplayTextBox
            // 
            this.LogDisplayTextBox.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.LogDisplayTextBox.BackColor = Color.FromArgb(46, 40, 40);
            this.LogDisplayTextBox.Font = new Font("Meiryo UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.LogDisplayTextBox.ForeColor = SystemColors.Window;
            this.LogDisplayTextBox.Location = new Point(12, 27);
            this.LogDisplayTextBox.Multiline = true;
            this.LogDisplayTextBox.Name = "LogDisplayTextBox";
            this.LogDisplayTextBox.ReadOnly = true;
            this.LogDisplayTextBox.ScrollBars = ScrollBars.Vertical;
            this.LogDisplayTextBox.Size = new Size(483, 55);
            this.LogDisplayTextBox.TabIndex = 12;
            // 
            // LogOnOffCheckBox
            // 
            this.LogOnOffCheckBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.LogOnOffCheckBox.AutoSize = true;
            this.LogOnOffCheckBox.Font = new Font("Meiryo UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.LogOnOffCheckBox.ForeColor = SystemColors.ButtonFace;
            this.LogOnOffCheckBox.Location = new Point(12, 3);
            this.LogOnOffCheckBox.Name = "LogOnOffCheckBox";
            this.LogOnOffCheckBox.Size = new Size(102, 21);
            this.LogOnOffCheckBox.TabIndex = 13;
            this.LogOnOffCheckBox.Text = "Log Monitor";
            this.LogOnOffCheckBox.UseVisualStyleBackColor = true;
            this.LogOnOffCheckBox.CheckedChanged += new EventHandler(this.LogOnOffCheckBox_CheckedChanged);
            // 
            // BoardIdTextBox
            // 
            this.BoardIdTextBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.BoardIdTextBox.BackColor = Color.FromArgb(38, 38, 38);
            this.BoardIdTextBox.BorderStyle = BorderStyle.None;
            this.BoardIdTextBox.Font = new Font("Meiryo UI", 11.25F, FontStyle.Italic, GraphicsUnit.Point, ((byte)(128)));
            this.BoardIdTextBox.ForeColor = SystemColors.Window;
            this.BoardIdTextBox.Location = new Point(6, 25);
            this.BoardIdTextBox.Name = "BoardIdTextBox";
            this.BoardIdTextBox.ReadOnly = true;
            this.BoardIdTextBox.Size = new Size(177, 20);
            this.BoardIdTextBox.TabIndex = 14;
            // 
            // JigFormSplitContainer
            // 
            this.JigFormSplitContainer.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.JigFormSplitContainer.Location = new Point(0, 432);
            this.JigFormSplitContainer.Name = "JigFormSplitContainer";
            this.JigFormSplitContainer.Orientation = Orientation.Horizontal;
            // 
            // JigFormSplitContainer.Panel1
            // 
            this.JigFormSplitContainer.Panel1.Controls.Add(this.TabControl);
            // 
            // JigFormSplitContainer.Panel2
            // 
            this.JigFormSplitContainer.Panel2.Controls.Add(this.LogOnOffCheckBox);
            this.JigFormSplitContainer.Panel2.Controls.Add(this.LogDisplayTextBox);
            this.JigFormSplitContainer.Size = new Size(507, 615);
            this.JigFormSplitContainer.SplitterDistance = 516;
            this.JigFormSplitContainer.TabIndex = 15;
            // 
            // ElapsedTimeGroupBox
            // 
            this.ElapsedTimeGroupBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.ElapsedTimeGroupBox.Controls.Add(this.labelTotalTime);
            this.ElapsedTimeGroupBox.Font = new Font("Meiryo UI", 12F, FontStyle.Italic, GraphicsUnit.Point, ((byte)(128)));
            this.ElapsedTimeGroupBox.ForeColor = SystemColors.ButtonHighlight;
            this.ElapsedTimeGroupBox.Location = new Point(23, 88);
            this.ElapsedTimeGroupBox.Name = "ElapsedTimeGroupBox";
            this.ElapsedTimeGroupBox.Size = new Size(189, 54);
            this.ElapsedTimeGroupBox.TabIndex = 17;
            this.ElapsedTimeGroupBox.TabStop = false;
            this.ElapsedTimeGroupBox.Text = "Elapsed Time";
            // 
            // BoardIdGroupBox
            // 
            this.BoardIdGroupBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.BoardIdGroupBox.Controls.Add(this.BoardIdTextBox);
            this.BoardIdGroupBox.Font = new Font("Meiryo UI", 12F, FontStyle.Italic, GraphicsUnit.Point, ((byte)(128)));
            this.BoardIdGroupBox.ForeColor = SystemColors.ButtonHighlight;
            this.BoardIdGroupBox.Location = new Point(23, 4);
            this.BoardIdGroupBox.Name = "BoardIdGroupBox";
            this.BoardIdGroupBox.Size = new Size(189, 54);
            this.BoardIdGroupBox.TabIndex = 16;
            this.BoardIdGroupBox.TabStop = false;
            this.BoardIdGroupBox.Text = "Serial";
            // 
            // InfoSplitContainer
            // 
            this.InfoSplitContainer.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.InfoSplitContainer.Location = new Point(23, 266);
            this.InfoSplitContainer.Name = "InfoSplitContainer";
            // 
            // InfoSplitContainer.Panel1
            // 
            this.InfoSplitContainer.Panel1.Controls.Add(this.ElapsedTimeGroupBox);
            this.InfoSplitContainer.Panel1.Controls.Add(this.BoardIdGroupBox);
            this.InfoSplitContainer.Panel1MinSize = 0;
            // 
            // InfoSplitContainer.Panel2
            // 
            this.InfoSplitContainer.Panel2.Controls.Add(this.FailCountGroupBox);
            this.InfoSplitContainer.Panel2.Controls.Add(this.PassCountGroupBox);
            this.InfoSplitContainer.Panel2MinSize = 0;
            this.InfoSplitContainer.Size = new Size(472, 160);
            this.InfoSplitContainer.SplitterDistance = 239;
            this.InfoSplitContainer.TabIndex = 18;
            // 
            // FailCountGroupBox
            // 
            this.FailCountGroupBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.FailCountGroupBox.Controls.Add(this.FailCountLabel);
            this.FailCountGroupBox.Font = new Font("Meiryo UI", 12F, FontStyle.Italic, GraphicsUnit.Point, ((byte)(128)));
            this.FailCountGroupBox.ForeColor = Color.Red;
            this.FailCountGroupBox.Location = new Point(20, 88);
            this.FailCountGroupBox.Name = "FailCountGroupBox";
            this.FailCountGroupBox.Size = new Size(189, 54);
            this.FailCountGroupBox.TabIndex = 1;
            this.FailCountGroupBox.TabStop = false;
            this.FailCountGroupBox.Text = "FAIL";
            // 
            // FailCountLabel
            // 
            this.FailCountLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.FailCountLabel.AutoSize = true;
            this.FailCountLabel.Font = new Font("Meiryo UI", 12F, FontStyle.Italic, GraphicsUnit.Point, ((byte)(128)));
            this.FailCountLabel.Location = new Point(6, 20);
            this.FailCountLabel.Name = "FailCountLabel";
            this.FailCountLabel.Size = new Size(19, 20);
            this.FailCountLabel.TabIndex = 1;
            this.FailCountLabel.Text = "0";
            this.FailCountLabel.TextAlign = ContentAlignment.TopRight;
            // 
            // PassCountGroupBox
            // 
            this.PassCountGroupBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.PassCountGroupBox.Controls.Add(this.PassCountLabel);
            this.PassCountGroupBox.Font = new Font("Meiryo UI", 12F, FontStyle.Italic, GraphicsUnit.Point, ((byte)(128)));
            this.PassCountGroupBox.ForeColor = Color.Cyan;
            this.PassCountGroupBox.Location = new Point(20, 4);
            this.PassCountGroupBox.Name = "PassCountGroupBox";
            this.PassCountGroupBox.Size = new Size(189, 54);
            this.PassCountGroupBox.TabIndex = 0;
            this.PassCountGroupBox.TabStop = false;
            this.PassCountGroupBox.Text = "PASS";
            // 
            // PassCountLabel
            // 
            this.PassCountLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.PassCountLabel.AutoSize = true;
            this.PassCountLabel.Font = new Font("Meiryo UI", 12F, FontStyle.Italic, GraphicsUnit.Point, ((byte)(128)));
            this.PassCountLabel.Location = new Point(6, 20);
            this.PassCountLabel.Name = "PassCountLabel";
            this.PassCountLabel.Size = new Size(19, 20);
            this.PassCountLabel.TabIndex = 0;
            this.PassCountLabel.Text = "0";
            this.PassCountLabel.TextAlign = ContentAlignment.TopRight;
            // 
            // StartButton
            // 
            this.StartButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.StartButton.BackColor = Color.Cyan;
            this.StartButton.FlatStyle = FlatStyle.Flat;
            this.StartButton.Font = new Font("Meiryo UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.StartButton.Location = new Point(419, 36);
            this.StartButton.Name = "StartButton";
            this.StartButton.Size = new Size(75, 32);
            this.StartButton.TabIndex = 19;
            this.StartButton.Text = "Start";
            this.StartButton.UseVisualStyleBackColor = false;
            this.StartButton.Click += new EventHandler(this.StartButton_Click);
            // 
            // StopButton
            // 
            this.StopButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.StopButton.BackColor = Color.Red;
            this.StopButton.FlatStyle = FlatStyle.Flat;
            this.StopButton.Font = new Font("Meiryo UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.StopButton.Location = new Point(419, 36);
            this.StopButton.Name = "StopButton";
            this.StopButton.Size = new Size(75, 32);
            this.StopButton.TabIndex = 20;
            this.StopButton.Text = "Stop";
            this.StopButton.UseVisualStyleBackColor = false;
            this.StopButton.Click += new EventHandler(this.StopButton_Click);
            // 
            // JigForm
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.FromArgb(38, 38, 38);
            this.BackgroundImageLayout = ImageLayout.Center;
            this.ClientSize = new Size(507, 1045);
            this.Controls.Add(this.InfoSplitContainer);
            this.Controls.Add(this.StatusDisplay);
            this.Controls.Add(this.labelMainJobDisplay);
            this.Controls.Add(this.statusStripProgress);
            this.Controls.Add(this.menuStripMain);
            this.Controls.Add(this.JigFormSplitContainer);
            this.Controls.Add(this.StopButton);
            this.Controls.Add(this.StartButton);
            this.DoubleBuffered = true;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStripMain;
            this.Name = "JigForm";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "MAPPS   ";
            this.FormClosing += new FormClosingEventHandler(this.JigForm_FormClosing);
            this.FormClosed += new FormClosedEventHandler(this.JigForm_FormClosed);
            this.Load += new EventHandler(this.JigForm_Load);
            this.Shown += new EventHandler(this.JigForm_Shown);
            this.SizeChanged += new EventHandler(this.JigForm_SizeChanged);
            this.TabControl.ResumeLayout(false);
            this.tabMain.ResumeLayout(false);
            this.tabInfo.ResumeLayout(false);
            this.TesterInfoTab.ResumeLayout(false);
            this.TraceabilityTab.ResumeLayout(false);
            this.TraceabilityTab.PerformLayout();
            ((ISupportInitialize)(this.TraceabilityGridView)).EndInit();
            this.statusStripProgress.ResumeLayout(false);
            this.statusStripProgress.PerformLayout();
            this.menuStripMain.ResumeLayout(false);
            this.menuStripMain.PerformLayout();
            this.JigFormSplitContainer.Panel1.ResumeLayout(false);
            this.JigFormSplitContainer.Panel2.ResumeLayout(false);
            this.JigFormSplitContainer.Panel2.PerformLayout();
            ((ISupportInitialize)(this.JigFormSplitContainer)).EndInit();
            this.JigFormSplitContainer.ResumeLayout(false);
            this.ElapsedTimeGroupBox.ResumeLayout(false);
            this.ElapsedTimeGroupBox.PerformLayout();
            this.BoardIdGroupBox.ResumeLayout(false);
            this.BoardIdGroupBox.PerformLayout();
            this.InfoSplitContainer.Panel1.ResumeLayout(false);
            this.InfoSplitContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.InfoSplitContainer)).EndInit();
            this.InfoSplitContainer.ResumeLayout(false);
            this.FailCountGroupBox.ResumeLayout(false);
            this.FailCountGroupBox.PerformLayout();
            this.PassCountGroupBox.ResumeLayout(false);
            this.PassCountGroupBox.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
