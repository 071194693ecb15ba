using System.Drawing;
using System.Windows.Forms;
using FwUpdateTool.Controls;

namespace FwUpdateTool
{
    public partial class MainForm
    {
        private System.ComponentModel.IContainer components;
        private Panel pnlContent;
        private Panel pnlLanguage;
        private Panel pnlReleaseNotes;
        private Panel pnlPreparation;
        private Panel pnlComplete;
        private Panel pnlUpdating;
        private IconTextButton btnBack;
        private IconTextButton btnTroubleshooting;
        private Panel pnlBottom;
        private IconTextButton btnNext;
        private Label lblTitle;
        private Label lblInstruction;
        private FocusRingComboBox cmbLanguage;
        private PictureBox picLanguage;
        private WebBrowser wbReleaseNotes;
        private Panel pnlReleaseNotesHeaderBackground;
        private Panel pnlReleaseNotesSeparator;
        private Label lblReleaseNotesTitle;
        private Label lblPreparationTitle;
        private Label lblPreparationInstruction1;
        private Label lblPreparationInstruction2;
        private DeviceStatusCard cardDevice1;
        private DeviceStatusCard cardDevice2;
        private Label lblCompleteTitle;
        private Label lblCompleteInstruction1;
        private PictureBox picCompleteImage;
        private Label lblUpdatingTitleLine1;
        private Label lblUpdatingTitleLine2;
        private PictureBox picUpdatingDevice;
        private Label lblUpdatingDeviceVersion;
        private ColorProgressBar prgUpdating;
        private Label lblUpdatingPercent;

        /// <summary>
        /// 使用中のリソースを破棄
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// デザイナーで生成したコントロール初期化
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlContent = new System.Windows.Forms.Panel();
            this.pnlUpdating = new System.Windows.Forms.Panel();
            this.lblUpdatingPercent = new System.Windows.Forms.Label();
            this.prgUpdating = new FwUpdateTool.Controls.ColorProgressBar();
            this.lblUpdatingDeviceVersion = new System.Windows.Forms.Label();
            this.picUpdatingDevice = new System.Windows.Forms.PictureBox();
            this.lblUpdatingTitleLine2 = new System.Windows.Forms.Label();
            this.lblUpdatingTitleLine1 = new System.Windows.Forms.Label();
            this.pnlComplete = new System.Windows.Forms.Panel();
            this.picCompleteImage = new System.Windows.Forms.PictureBox();
            this.lblCompleteInstruction1 = new System.Windows.Forms.Label();
            this.lblCompleteTitle = new System.Windows.Forms.Label();
            this.pnlPreparation = new System.Windows.Forms.Panel();
            this.cardDevice2 = new FwUpdateTool.Controls.DeviceStatusCard();
            this.cardDevice1 = new FwUpdateTool.Controls.DeviceStatusCard();
            this.lblPreparationInstruction2 = new System.Windows.Forms.Label();
            this.lblPreparationInstruction1 = new System.Windows.Forms.Label();
            this.lblPreparationTitle = new System.Windows.Forms.Label();
            this.pnlReleaseNotes = new System.Windows.Forms.Panel();
            this.wbReleaseNotes = new System.Windows.Forms.WebBrowser();
            this.pnlReleaseNotesHeaderBackground = new System.Windows.Forms.Panel();
            this.pnlReleaseNotesSeparator = new System.Windows.Forms.Panel();
            this.lblReleaseNotesTitle = new System.Windows.Forms.Label();
            this.pnlLanguage = new System.Windows.Forms.Panel();
            this.picLanguage = new System.Windows.Forms.PictureBox();
            this.cmbLanguage = new FwUpdateTool.Controls.FocusRingComboBox();
            this.lblInstruction = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.btnBack = new FwUpdateTool.Controls.IconTextButton();
            this.btnTroubleshooting = new FwUpdateTool.Controls.IconTextButton();
            this.btnNext = new FwUpdateTool.Controls.IconTextButton();
            this.pnlContent.SuspendLayout();
            this.pnlUpdating.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picUpdatingDevice)).BeginInit();
            this.pnlComplete.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picCompleteImage)).BeginInit();
            this.pnlPreparation.SuspendLayout();
            this.pnlReleaseNotes.SuspendLayout();
            this.pnlReleaseNotesHeaderBackground.SuspendLayout();
            this.pnlLanguage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLanguage)).BeginInit();
            this.pnlBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlContent
            // 
            this.pnlContent.Controls.Add(this.pnlUpdating);
            this.pnlContent.Controls.Add(this.pnlComplete);
            this.pnlContent.Controls.Add(this.pnlPreparation);
            this.pnlContent.Controls.Add(this.pnlReleaseNotes);
            this.pnlContent.Controls.Add(this.pnlLanguage);
            this.pnlContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlContent.Location = new System.Drawing.Point(0, 0);
            this.pnlContent.Name = "pnlContent";
            this.pnlContent.Size = new System.Drawing.Size(1000, 608);
            this.pnlContent.TabIndex = 0;
            // 
            // pnlUpdating
            // 
            this.pnlUpdating.Controls.Add(this.lblUpdatingPercent);
            this.pnlUpdating.Controls.Add(this.prgUpdating);
            this.pnlUpdating.Controls.Add(this.lblUpdatingDeviceVersion);
            this.pnlUpdating.Controls.Add(this.picUpdatingDevice);
            this.pnlUpdating.Controls.Add(this.lblUpdatingTitleLine2);
            this.pnlUpdating.Controls.Add(this.lblUpdatingTitleLine1);
            this.pnlUpdating.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlUpdating.Location = new System.Drawing.Point(0, 0);
            this.pnlUpdating.Name = "pnlUpdating";
            this.pnlUpdating.Size = new System.Drawing.Size(1000, 608);
            // 
            // lblUpdatingPercent
            // 
            this.lblUpdatingPercent.AutoSize = true;
            this.lblUpdatingPercent.Font = new System.Drawing.Font("Yu Gothic UI", 12.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblUpdatingPercent.ForeColor = System.Drawing.Color.FromArgb(0, 81, 202);
            this.lblUpdatingPercent.Location = new System.Drawing.Point(0, 496);
            this.lblUpdatingPercent.Name = "lblUpdatingPercent";
            this.lblUpdatingPercent.Size = new System.Drawing.Size(1000, 32);
            this.lblUpdatingPercent.Text = "58%";
            // 
            // prgUpdating
            // 
            this.prgUpdating.Location = new System.Drawing.Point(190, 482);
            this.prgUpdating.Name = "prgUpdating";
            this.prgUpdating.Size = new System.Drawing.Size(620, 6);
            this.prgUpdating.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.prgUpdating.Value = 58;
            // 
            // lblUpdatingDeviceVersion
            // 
            this.lblUpdatingDeviceVersion.AutoSize = false;
            this.lblUpdatingDeviceVersion.Font = new System.Drawing.Font("Yu Gothic UI", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblUpdatingDeviceVersion.ForeColor = System.Drawing.Color.FromArgb(116, 132, 159);
            this.lblUpdatingDeviceVersion.Location = new System.Drawing.Point(0, 432);
            this.lblUpdatingDeviceVersion.Name = "lblUpdatingDeviceVersion";
            this.lblUpdatingDeviceVersion.Size = new System.Drawing.Size(1000, 32);
            this.lblUpdatingDeviceVersion.Text = "IST PLUS（M-IT10MR / M-IT11MR series） : ver.9.9.9";
            this.lblUpdatingDeviceVersion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // picUpdatingDevice
            // 
            this.picUpdatingDevice.Location = new System.Drawing.Point(390, 286);
            this.picUpdatingDevice.Name = "picUpdatingDevice";
            this.picUpdatingDevice.Size = new System.Drawing.Size(220, 220);
            this.picUpdatingDevice.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Normal;
            this.picUpdatingDevice.TabStop = false;
            // 
            // lblUpdatingTitleLine2
            // 
            this.lblUpdatingTitleLine2.AutoSize = false;
            this.lblUpdatingTitleLine2.Font = new System.Drawing.Font("Yu Gothic UI", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblUpdatingTitleLine2.ForeColor = System.Drawing.Color.FromArgb(85, 92, 117);
            this.lblUpdatingTitleLine2.Location = new System.Drawing.Point(0, 64);
            this.lblUpdatingTitleLine2.Name = "lblUpdatingTitleLine2";
            this.lblUpdatingTitleLine2.Size = new System.Drawing.Size(1000, 40);
            this.lblUpdatingTitleLine2.BackColor = System.Drawing.Color.Transparent;
            this.lblUpdatingTitleLine2.Text = "デバイスに触れず、しばらくお待ちください。";
            this.lblUpdatingTitleLine2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblUpdatingTitleLine1
            // 
            this.lblUpdatingTitleLine1.AutoSize = false;
            this.lblUpdatingTitleLine1.Font = new System.Drawing.Font("Yu Gothic UI", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblUpdatingTitleLine1.ForeColor = System.Drawing.Color.FromArgb(85, 92, 117);
            this.lblUpdatingTitleLine1.Location = new System.Drawing.Point(0, 16);
            this.lblUpdatingTitleLine1.Name = "lblUpdatingTitleLine1";
            this.lblUpdatingTitleLine1.Size = new System.Drawing.Size(1000, 56);
            this.lblUpdatingTitleLine1.BackColor = System.Drawing.Color.Transparent;
            this.lblUpdatingTitleLine1.Text = "ファームウェアアップデート中です。";
            this.lblUpdatingTitleLine1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pnlComplete
            // 
            this.pnlComplete.Controls.Add(this.picCompleteImage);
            this.pnlComplete.Controls.Add(this.lblCompleteInstruction1);
            this.pnlComplete.Controls.Add(this.lblCompleteTitle);
            this.pnlComplete.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlComplete.Location = new System.Drawing.Point(0, 0);
            this.pnlComplete.Name = "pnlComplete";
            this.pnlComplete.Size = new System.Drawing.Size(1000, 608);
            // 
            // picCompleteImage
            // 
            this.picCompleteImage.Location = new System.Drawing.Point(370, 264);
            this.picCompleteImage.Name = "picCompleteImage";
            this.picCompleteImage.Size = new System.Drawing.Size(255, 200);
            this.picCompleteImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picCompleteImage.TabStop = false;
            // 
            // lblCompleteInstruction1
            // 
            this.lblCompleteInstruction1.AutoSize = false;
            this.lblCompleteInstruction1.Font = new System.Drawing.Font("Yu Gothic UI", 12.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblCompleteInstruction1.ForeColor = System.Drawing.Color.FromArgb(85, 92, 117);
            this.lblCompleteInstruction1.Location = new System.Drawing.Point(0, 177);
            this.lblCompleteInstruction1.Name = "lblCompleteInstruction1";
            this.lblCompleteInstruction1.Size = new System.Drawing.Size(1000, 48);
            this.lblCompleteInstruction1.Text = "アップデートが完了しました。";
            this.lblCompleteInstruction1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblCompleteTitle
            // 
            this.lblCompleteTitle.AutoSize = false;
            this.lblCompleteTitle.Font = new System.Drawing.Font("Yu Gothic UI", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblCompleteTitle.ForeColor = System.Drawing.Color.FromArgb(85, 92, 117);
            this.lblCompleteTitle.Location = new System.Drawing.Point(0, 100);
            this.lblCompleteTitle.Name = "lblCompleteTitle";
            this.lblCompleteTitle.Size = new System.Drawing.Size(1000, 72);
            this.lblCompleteTitle.Text = "アップデート完了";
            this.lblCompleteTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pnlPreparation
            // 
            this.pnlPreparation.Controls.Add(this.btnTroubleshooting);
            this.pnlPreparation.Controls.Add(this.cardDevice2);
            this.pnlPreparation.Controls.Add(this.cardDevice1);
            this.pnlPreparation.Controls.Add(this.lblPreparationInstruction2);
            this.pnlPreparation.Controls.Add(this.lblPreparationInstruction1);
            this.pnlPreparation.Controls.Add(this.lblPreparationTitle);
            this.pnlPreparation.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlPreparation.Location = new System.Drawing.Point(0, 0);
            this.pnlPreparation.Name = "pnlPreparation";
            this.pnlPreparation.Size = new System.Drawing.Size(1000, 608);
            // 
            // cardDevice2
            // 
            this.cardDevice2.Location = new System.Drawing.Point(530, 200);
            this.cardDevice2.Name = "cardDevice2";
            this.cardDevice2.Size = new System.Drawing.Size(240, 340);
            this.cardDevice2.TabIndex = 1;
            this.cardDevice2.TabStop = true;
            // 
            // cardDevice1
            // 
            this.cardDevice1.Location = new System.Drawing.Point(250, 200);
            this.cardDevice1.Name = "cardDevice1";
            this.cardDevice1.Size = new System.Drawing.Size(240, 340);
            this.cardDevice1.TabIndex = 0;
            this.cardDevice1.TabStop = true;
            // 
            // lblPreparationInstruction2
            // 
            this.lblPreparationInstruction2.AutoSize = false;
            this.lblPreparationInstruction2.Font = new System.Drawing.Font("Yu Gothic UI", 12.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblPreparationInstruction2.ForeColor = System.Drawing.Color.FromArgb(85, 92, 117);
            this.lblPreparationInstruction2.Location = new System.Drawing.Point(294, 108);
            this.lblPreparationInstruction2.Name = "lblPreparationInstruction2";
            this.lblPreparationInstruction2.Size = new System.Drawing.Size(1000, 32);
            this.lblPreparationInstruction2.Text = "デバイスを選択すると接続手順の確認ができます。";
            this.lblPreparationInstruction2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblPreparationInstruction1
            // 
            this.lblPreparationInstruction1.AutoSize = false;
            this.lblPreparationInstruction1.Font = new System.Drawing.Font("Yu Gothic UI", 12.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblPreparationInstruction1.ForeColor = System.Drawing.Color.FromArgb(85, 92, 117);
            this.lblPreparationInstruction1.Location = new System.Drawing.Point(284, 80);
            this.lblPreparationInstruction1.Name = "lblPreparationInstruction1";
            this.lblPreparationInstruction1.Size = new System.Drawing.Size(1000, 32);
            this.lblPreparationInstruction1.Text = "アップデートするデバイスをPCと接続してください。";
            this.lblPreparationInstruction1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblPreparationTitle
            // 
            this.lblPreparationTitle.AutoSize = false;
            this.lblPreparationTitle.Font = new System.Drawing.Font("Yu Gothic UI", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblPreparationTitle.ForeColor = System.Drawing.Color.FromArgb(85, 92, 117);
            this.lblPreparationTitle.Location = new System.Drawing.Point(0, 0);
            this.lblPreparationTitle.Name = "lblPreparationTitle";
            this.lblPreparationTitle.Size = new System.Drawing.Size(1000, 72);
            this.lblPreparationTitle.Text = "バージョンの確認";
            this.lblPreparationTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pnlReleaseNotes
            // 
            this.pnlReleaseNotes.Controls.Add(this.wbReleaseNotes);
            this.pnlReleaseNotes.Controls.Add(this.pnlReleaseNotesHeaderBackground);
            this.pnlReleaseNotes.Controls.Add(this.pnlReleaseNotesSeparator);
            this.pnlReleaseNotes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlReleaseNotes.Location = new System.Drawing.Point(0, 0);
            this.pnlReleaseNotes.Name = "pnlReleaseNotes";
            this.pnlReleaseNotes.Size = new System.Drawing.Size(1000, 608);
            // 
            // wbReleaseNotes
            // 
            this.wbReleaseNotes.Location = new System.Drawing.Point(0, 66);
            this.wbReleaseNotes.MinimumSize = new System.Drawing.Size(1000, 512);
            this.wbReleaseNotes.Name = "wbReleaseNotes";
            this.wbReleaseNotes.Size = new System.Drawing.Size(1000, 512);
            this.wbReleaseNotes.TabStop = false;
            // 
            // pnlReleaseNotesHeaderBackground
            // 
            this.pnlReleaseNotesHeaderBackground.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
            this.pnlReleaseNotesHeaderBackground.Controls.Add(this.lblReleaseNotesTitle);
            this.pnlReleaseNotesHeaderBackground.Location = new System.Drawing.Point(0, 0);
            this.pnlReleaseNotesHeaderBackground.Name = "pnlReleaseNotesHeaderBackground";
            this.pnlReleaseNotesHeaderBackground.Size = new System.Drawing.Size(1000, 64);
            // 
            // pnlReleaseNotesSeparator
            // 
            this.pnlReleaseNotesSeparator.BackColor = System.Drawing.Color.FromArgb(229, 229, 229);
            this.pnlReleaseNotesSeparator.Location = new System.Drawing.Point(0, 64);
            this.pnlReleaseNotesSeparator.Name = "pnlReleaseNotesSeparator";
            this.pnlReleaseNotesSeparator.Size = new System.Drawing.Size(1000, 2);
            // 
            // lblReleaseNotesTitle
            // 
            this.lblReleaseNotesTitle.AutoSize = false;
            this.lblReleaseNotesTitle.Font = new System.Drawing.Font("Yu Gothic UI", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblReleaseNotesTitle.ForeColor = System.Drawing.Color.FromArgb(85, 92, 117);
            this.lblReleaseNotesTitle.Location = new System.Drawing.Point(44, 0);
            this.lblReleaseNotesTitle.Name = "lblReleaseNotesTitle";
            this.lblReleaseNotesTitle.Size = new System.Drawing.Size(948, 64);
            this.lblReleaseNotesTitle.BackColor = System.Drawing.Color.Transparent;
            this.lblReleaseNotesTitle.Text = "リリースノート";
            this.lblReleaseNotesTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlLanguage
            // 
            this.pnlLanguage.Controls.Add(this.picLanguage);
            this.pnlLanguage.Controls.Add(this.cmbLanguage);
            this.pnlLanguage.Controls.Add(this.lblInstruction);
            this.pnlLanguage.Controls.Add(this.lblTitle);
            this.pnlLanguage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlLanguage.Location = new System.Drawing.Point(0, 0);
            this.pnlLanguage.Name = "pnlLanguage";
            this.pnlLanguage.Size = new System.Drawing.Size(1000, 608);
            // 
            // picLanguage
            // 
            this.picLanguage.Location = new System.Drawing.Point(94, 180);
            this.picLanguage.Name = "picLanguage";
            this.picLanguage.Size = new System.Drawing.Size(300, 240);
            this.picLanguage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picLanguage.TabStop = false;
            // 
            // lblInstruction
            // 
            this.lblInstruction.AutoSize = true;
            this.lblInstruction.Font = new System.Drawing.Font("Yu Gothic UI", 12.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblInstruction.ForeColor = System.Drawing.Color.FromArgb(85, 92, 117);
            this.lblInstruction.Location = new System.Drawing.Point(506, 236);
            this.lblInstruction.Name = "lblInstruction";
            this.lblInstruction.Size = new System.Drawing.Size(440, 32);
            this.lblInstruction.Text = "使用する言語を次の中から選択してください。";
            // 
            // cmbLanguage
            // 
            this.cmbLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLanguage.Font = new System.Drawing.Font("Yu Gothic UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.cmbLanguage.FormattingEnabled = true;
            this.cmbLanguage.Location = new System.Drawing.Point(506, 281);
            this.cmbLanguage.Name = "cmbLanguage";
            this.cmbLanguage.Size = new System.Drawing.Size(352, 24);
            this.cmbLanguage.TabIndex = 0;
            this.cmbLanguage.TabStop = true;
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = false;
            this.lblTitle.Font = new System.Drawing.Font("Yu Gothic UI", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lblTitle.ForeColor = System.Drawing.Color.FromArgb(85, 92, 117);
            this.lblTitle.Location = new System.Drawing.Point(502, 171);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(352, 52);
            this.lblTitle.Text = "言語選択";
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlBottom
            // 
            this.pnlBottom.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.pnlBottom.Controls.Add(this.btnBack);
            this.pnlBottom.Controls.Add(this.btnNext);
            this.pnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBottom.Location = new System.Drawing.Point(0, 608);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new System.Drawing.Size(1000, 72);
            this.pnlBottom.TabIndex = 1;
            // 
            // btnBack
            // 
            this.btnBack.BackColor = System.Drawing.Color.White;
            this.btnBack.ContentLayout = FwUpdateTool.Controls.ButtonContentLayout.ImageLeftTextRight;
            this.btnBack.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(210, 213, 220);
            this.btnBack.FlatAppearance.BorderSize = 1;
            this.btnBack.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBack.Font = new System.Drawing.Font("Yu Gothic UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnBack.ForeColor = System.Drawing.Color.FromArgb(65, 70, 87);
            this.btnBack.Location = new System.Drawing.Point(64, 20);
            this.btnBack.Name = "btnBack";
            this.btnBack.Padding = new System.Windows.Forms.Padding(14, 0, 14, 0);
            this.btnBack.Size = new System.Drawing.Size(120, 32);
            this.btnBack.TabIndex = 0;
            this.btnBack.Text = "戻る";
            this.btnBack.UseVisualStyleBackColor = false;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // btnTroubleshooting
            // 
            this.btnTroubleshooting.BackColor = System.Drawing.Color.White;
            this.btnTroubleshooting.ContentLayout = FwUpdateTool.Controls.ButtonContentLayout.ImageLeftTextRight;
            this.btnTroubleshooting.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(210, 213, 220);
            this.btnTroubleshooting.FlatAppearance.BorderSize = 1;
            this.btnTroubleshooting.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnTroubleshooting.Font = new System.Drawing.Font("Yu Gothic UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnTroubleshooting.ForeColor = System.Drawing.Color.FromArgb(65, 70, 87);
            this.btnTroubleshooting.Location = new System.Drawing.Point(736, 156);
            this.btnTroubleshooting.Name = "btnTroubleshooting";
            this.btnTroubleshooting.Padding = new System.Windows.Forms.Padding(14, 0, 14, 0);
            this.btnTroubleshooting.Size = new System.Drawing.Size(200, 40);
            this.btnTroubleshooting.TabIndex = 2;
            this.btnTroubleshooting.Text = "トラブルシューティング";
            this.btnTroubleshooting.UseVisualStyleBackColor = false;
            this.btnTroubleshooting.Click += new System.EventHandler(this.btnTroubleshooting_Click);
            // 
            // btnNext
            // 
            this.btnNext.BackColor = System.Drawing.Color.FromArgb(0, 81, 202);
            this.btnNext.ContentLayout = FwUpdateTool.Controls.ButtonContentLayout.TextLeftImageRight;
            this.btnNext.FlatAppearance.BorderSize = 0;
            this.btnNext.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnNext.Font = new System.Drawing.Font("Yu Gothic UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnNext.ForeColor = System.Drawing.Color.White;
            this.btnNext.Location = new System.Drawing.Point(816, 20);
            this.btnNext.Name = "btnNext";
            this.btnNext.Padding = new System.Windows.Forms.Padding(14, 0, 14, 0);
            this.btnNext.Size = new System.Drawing.Size(120, 32);
            this.btnNext.TabIndex = 1;
            this.btnNext.Text = "次へ";
            this.btnNext.UseVisualStyleBackColor = false;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(1000, 648);
            this.Controls.Add(this.pnlContent);
            this.Controls.Add(this.pnlBottom);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(1000, 648);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PLUS Updater_v9.9 : IST PLUS ver.9.9.9";
            this.pnlContent.ResumeLayout(false);
            this.pnlUpdating.ResumeLayout(false);
            this.pnlUpdating.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picUpdatingDevice)).EndInit();
            this.pnlComplete.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picCompleteImage)).EndInit();
            this.pnlPreparation.ResumeLayout(false);
            this.pnlPreparation.PerformLayout();
            this.pnlReleaseNotes.ResumeLayout(false);
            this.pnlReleaseNotes.PerformLayout();
            this.pnlReleaseNotesHeaderBackground.ResumeLayout(false);
            this.pnlLanguage.ResumeLayout(false);
            this.pnlLanguage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLanguage)).EndInit();
            this.pnlBottom.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
