namespace Ralvorix
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
            this.bsPortList = new System.Windows.Forms.BindingSource(this.components);
            this.Timer_WaitLoader = new System.Windows.Forms.Timer(this.components);
            this.pbAction = new System.Windows.Forms.ProgressBar();
            this.lbPortList = new System.Windows.Forms.ListBox();
            this.dgv = new System.Windows.Forms.DataGridView();
            this.PortName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Description = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.AppName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Foto = new System.Windows.Forms.DataGridViewImageColumn();
            this.NewVersion = new System.Windows.Forms.DataGridViewButtonColumn();
            this.ActionIcon = new System.Windows.Forms.DataGridViewImageColumn();
            this.Action = new System.Windows.Forms.DataGridViewButtonColumn();
            this.descriptionDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.devSerialNumberDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.shortDescriptionDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.portNameDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.portNumberDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.appNameDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.appNameVersionDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.picPathDataGridViewImageColumn = new System.Windows.Forms.DataGridViewImageColumn();
            this.versionDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.actIntVersionDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.newIntVersionDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.newVersionDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.actionDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.getActionDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.updateModeDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.actionIconDataGridViewImageColumn = new System.Windows.Forms.DataGridViewImageColumn();
            this.ScanTimer = new System.Windows.Forms.Timer(this.components);
            this.portListBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.buttonSearch = new System.Windows.Forms.Button();
            this.RalvorixLogo = new System.Windows.Forms.PictureBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.rtb = new System.Windows.Forms.RichTextBox();
            this.Timer_CheckLoader = new System.Windows.Forms.Timer(this.components);
            this.SecrectKey2 = new System.Windows.Forms.PictureBox();
            this.SectrectKey1 = new System.Windows.Forms.PictureBox();
            this.bpParam = new System.Windows.Forms.GroupBox();
            this.AutoStart = new System.Windows.Forms.CheckBox();
            this.AutoContinue = new System.Windows.Forms.CheckBox();
            this.SaveUserPara = new System.Windows.Forms.CheckBox();
            this.AutScanTimer = new System.Windows.Forms.Timer(this.components);
            this.ButtonEN = new System.Windows.Forms.PictureBox();
            this.buttonDE = new System.Windows.Forms.PictureBox();
            this.ScanPortsTimer = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.bsPortList)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.portListBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.RalvorixLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SecrectKey2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SectrectKey1)).BeginInit();
            this.bpParam.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ButtonEN)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.buttonDE)).BeginInit();
            this.SuspendLayout();
            // 
            // bsPortList
            // 
            this.bsPortList.DataSource = typeof(Ralvorix.IO.PortList);
            this.bsPortList.Sort = "";
            // 
            // Timer_WaitLoader
            // 
            this.Timer_WaitLoader.Interval = 200;
            this.Timer_WaitLoader.Tick += new System.EventHandler(this.Timer_WaitLoader_Tick);
            // 
            // pbAction
            // 
            this.pbAction.BackColor = System.Drawing.Color.Azure;
            this.pbAction.Enabled = false;
            this.pbAction.ForeColor = System.Drawing.Color.LawnGreen;
            this.pbAction.Location = new System.Drawing.Point(279, 213);
            this.pbAction.Margin = new System.Windows.Forms.Padding(6);
            this.pbAction.Name = "pbAction";
            this.pbAction.Size = new System.Drawing.Size(517, 20);
            this.pbAction.TabIndex = 9;
            // 
            // lbPortList
            // 
            this.lbPortList.DataSource = this.bsPortList;
            this.lbPortList.DisplayMember = "Description";
            this.lbPortList.Font = new System.Drawing.Font("Courier New", 12F);
            this.lbPortList.FormattingEnabled = true;
            this.lbPortList.ItemHeight = 18;
            this.lbPortList.Location = new System.Drawing.Point(187, 96);
            this.lbPortList.Name = "lbPortList";
            this.lbPortList.ScrollAlwaysVisible = true;
            this.lbPortList.Size = new System.Drawing.Size(75, 40);
            this.lbPortList.TabIndex = 17;
            this.lbPortList.Visible = false;
            // 
            // dgv
            // 
            this.dgv.AllowUserToAddRows = false;
            this.dgv.AllowUserToDeleteRows = false;
            this.dgv.AllowUserToResizeColumns = false;
            this.dgv.AllowUserToResizeRows = false;
            this.dgv.AutoGenerateColumns = false;
            this.dgv.BackgroundColor = System.Drawing.Color.FromArgb(((int)(((byte)(237)))), ((int)(((byte)(249)))), ((int)(((byte)(255)))));
            this.dgv.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.dgv.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.Raised;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.DarkGray;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Lucida Console", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgv.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dgv.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgv.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.PortName,
            this.Description,
            this.AppName,
            this.Foto,
            this.NewVersion,
            this.ActionIcon,
            this.Action,
            this.descriptionDataGridViewTextBoxColumn,
            this.devSerialNumberDataGridViewTextBoxColumn,
            this.shortDescriptionDataGridViewTextBoxColumn,
            this.portNameDataGridViewTextBoxColumn,
            this.portNumberDataGridViewTextBoxColumn,
            this.appNameDataGridViewTextBoxColumn,
            this.appNameVersionDataGridViewTextBoxColumn,
            this.picPathDataGridViewImageColumn,
            this.versionDataGridViewTextBoxColumn,
            this.actIntVersionDataGridViewTextBoxColumn,
            this.newIntVersionDataGridViewTextBoxColumn,
            this.newVersionDataGridViewTextBoxColumn,
            this.actionDataGridViewTextBoxColumn,
            this.getActionDataGridViewTextBoxColumn,
            this.updateModeDataGridViewTextBoxColumn,
            this.actionIconDataGridViewImageColumn});
            this.dgv.DataSource = this.bsPortList;
            dataGridViewCellStyle5.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle5.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle5.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle5.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle5.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle5.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle5.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgv.DefaultCellStyle = dataGridViewCellStyle5;
            this.dgv.Location = new System.Drawing.Point(3, 239);
            this.dgv.MultiSelect = false;
            this.dgv.Name = "dgv";
            this.dgv.ReadOnly = true;
            this.dgv.RowHeadersVisible = false;
            this.dgv.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dgv.RowsDefaultCellStyle = dataGridViewCellStyle2;
            this.dgv.RowTemplate.DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.dgv.RowTemplate.DefaultCellStyle.Font = new System.Drawing.Font("Lucida Console", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dgv.RowTemplate.DefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgv.RowTemplate.Height = ROWHEIGTH;
            this.dgv.RowTemplate.ReadOnly = true;
            this.dgv.RowTemplate.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.dgv.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.dgv.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dgv.Size = new System.Drawing.Size(793, 486);
            this.dgv.TabIndex = 0;
            this.dgv.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgDeviceList_CellClick);
            // 
            // PortName
            // 
            this.PortName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.PortName.DataPropertyName = "PortName";
            this.PortName.HeaderText = "Name";
            this.PortName.Name = "PortName";
            this.PortName.ReadOnly = true;
            this.PortName.Width = 68;
            // 
            // Description
            // 
            this.Description.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Description.DataPropertyName = "ShortDescription";
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopCenter;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Description.DefaultCellStyle = dataGridViewCellStyle3;
            this.Description.HeaderText = "Schnittstelle";
            this.Description.Name = "Description";
            this.Description.ReadOnly = true;
            // 
            // AppName
            // 
            this.AppName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.AppName.DataPropertyName = "AppNameVersion";
            this.AppName.HeaderText = "Gerät";
            this.AppName.Name = "AppName";
            this.AppName.ReadOnly = true;
            this.AppName.Width = 77;
            // 
            // Foto
            // 
            this.Foto.DataPropertyName = "PicPath";
            this.Foto.HeaderText = "Foto";
            this.Foto.Image = ((System.Drawing.Image)(resources.GetObject("Foto.Image")));
            this.Foto.Name = "Foto";
            this.Foto.ReadOnly = true;
            this.Foto.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.Foto.Width = 110;
            // 
            // NewVersion
            // 
            this.NewVersion.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.NewVersion.DataPropertyName = "NewVersion";
            this.NewVersion.HeaderText = "Version";
            this.NewVersion.Name = "NewVersion";
            this.NewVersion.ReadOnly = true;
            this.NewVersion.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.NewVersion.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            this.NewVersion.Width = 95;
            // 
            // ActionIcon
            // 
            this.ActionIcon.DataPropertyName = "ActionIcon";
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle4.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.ActionIcon.DefaultCellStyle = dataGridViewCellStyle4;
            this.ActionIcon.HeaderText = "    ";
            this.ActionIcon.Name = "ActionIcon";
            this.ActionIcon.ReadOnly = true;
            this.ActionIcon.Width = 84;
            // 
            // Action
            // 
            this.Action.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Action.DataPropertyName = "Action";
            this.Action.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.Action.HeaderText = "         ";
            this.Action.Name = "Action";
            this.Action.ReadOnly = true;
            this.Action.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.Action.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // descriptionDataGridViewTextBoxColumn
            // 
            this.descriptionDataGridViewTextBoxColumn.DataPropertyName = "Description";
            this.descriptionDataGridViewTextBoxColumn.HeaderText = "Description";
            this.descriptionDataGridViewTextBoxColumn.Name = "descriptionDataGridViewTextBoxColumn";
            this.descriptionDataGridViewTextBoxColumn.ReadOnly = true;
            this.descriptionDataGridViewTextBoxColumn.Visible = false;
            // 
            // devSerialNumberDataGridViewTextBoxColumn
            // 
            this.devSerialNumberDataGridViewTextBoxColumn.DataPropertyName = "DevSerialNumber";
            this.devSerialNumberDataGridViewTextBoxColumn.HeaderText = "DevSerialNumber";
            this.devSerialNumberDataGridViewTextBoxColumn.Name = "devSerialNumberDataGridViewTextBoxColumn";
            this.devSerialNumberDataGridViewTextBoxColumn.ReadOnly = true;
            this.devSerialNumberDataGridViewTextBoxColumn.Visible = false;
            // 
            // shortDescriptionDataGridViewTextBoxColumn
            // 
            this.shortDescriptionDataGridViewTextBoxColumn.DataPropertyName = "ShortDescription";
            this.shortDescriptionDataGridViewTextBoxColumn.HeaderText = "ShortDescription";
            this.shortDescriptionDataGridViewTextBoxColumn.Name = "shortDescriptionDataGridViewTextBoxColumn";
            this.shortDescriptionDataGridViewTextBoxColumn.ReadOnly = true;
            this.shortDescriptionDataGridViewTextBoxColumn.Visible = false;
            // 
            // portNameDataGridViewTextBoxColumn
            // 
            this.portNameDataGridViewTextBoxColumn.DataPropertyName = "PortName";
            this.portNameDataGridViewTextBoxColumn.HeaderText = "PortName";
            this.portNameDataGridViewTextBoxColumn.Name = "portNameDataGridViewTextBoxColumn";
            this.portNameDataGridViewTextBoxColumn.ReadOnly = true;
            this.portNameDataGridViewTextBoxColumn.Visible = false;
            // 
            // portNumberDataGridViewTextBoxColumn
            // 
            this.portNumberDataGridViewTextBoxColumn.DataPropertyName = "PortNumber";
            this.portNumberDataGridViewTextBoxColumn.HeaderText = "PortNumber";
            this.portNumberDataGridViewTextBoxColumn.Name = "portNumberDataGridViewTextBoxColumn";
            this.portNumberDataGridViewTextBoxColumn.ReadOnly = true;
            this.portNumberDataGridViewTextBoxColumn.Visible = false;
            // 
            // appNameDataGridViewTextBoxColumn
            // 
            this.appNameDataGridViewTextBoxColumn.DataPropertyName = "AppName";
            this.appNameDataGridViewTextBoxColumn.HeaderText = "AppName";
            this.appNameDataGridViewTextBoxColumn.Name = "appNameDataGridViewTextBoxColumn";
            this.appNameDataGridViewTextBoxColumn.ReadOnly = true;
            this.appNameDataGridViewTextBoxColumn.Visible = false;
            // 
            // appNameVersionDataGridViewTextBoxColumn
            // 
            this.appNameVersionDataGridViewTextBoxColumn.DataPropertyName = "AppNameVersion";
            this.appNameVersionDataGridViewTextBoxColumn.HeaderText = "AppNameVersion";
            this.appNameVersionDataGridViewTextBoxColumn.Name = "appNameVersionDataGridViewTextBoxColumn";
            this.appNameVersionDataGridViewTextBoxColumn.ReadOnly = true;
            this.appNameVersionDataGridViewTextBoxColumn.Visible = false;
            // 
            // picPathDataGridViewImageColumn
            // 
            this.picPathDataGridViewImageColumn.DataPropertyName = "PicPath";
            this.picPathDataGridViewImageColumn.HeaderText = "PicPath";
            this.picPathDataGridViewImageColumn.Name = "picPathDataGridViewImageColumn";
            this.picPathDataGridViewImageColumn.ReadOnly = true;
            this.picPathDataGridViewImageColumn.Visible = false;
            // 
            // versionDataGridViewTextBoxColumn
            // 
            this.versionDataGridViewTextBoxColumn.DataPropertyName = "Version";
            this.versionDataGridViewTextBoxColumn.HeaderText = "Version";
            this.versionDataGridViewTextBoxColumn.Name = "versionDataGridViewTextBoxColumn";
            this.versionDataGridViewTextBoxColumn.ReadOnly = true;
            this.versionDataGridViewTextBoxColumn.Visible = false;
            // 
            // actIntVersionDataGridViewTextBoxColumn
            // 
            this.actIntVersionDataGridViewTextBoxColumn.DataPropertyName = "ActIntVersion";
            this.actIntVersionDataGridViewTextBoxColumn.HeaderText = "ActIntVersion";
            this.actIntVersionDataGridViewTextBoxColumn.Name = "actIntVersionDataGridViewTextBoxColumn";
            this.actIntVersionDataGridViewTextBoxColumn.ReadOnly = true;
            this.actIntVersionDataGridViewTextBoxColumn.Visible = false;
            // 
            // newIntVersionDataGridViewTextBoxColumn
            // 
            this.newIntVersionDataGridViewTextBoxColumn.DataPropertyName = "NewIntVersion";
            this.newIntVersionDataGridViewTextBoxColumn.HeaderText = "NewIntVersion";
            this.newIntVersionDataGridViewTextBoxColumn.Name = "newIntVersionDataGridViewTextBoxColumn";
            this.newIntVersionDataGridViewTextBoxColumn.ReadOnly = true;
            this.newIntVersionDataGridViewTextBoxColumn.Visible = false;
            // 
            // newVersionDataGridViewTextBoxColumn
            // 
            this.newVersionDataGridViewTextBoxColumn.DataPropertyName = "NewVersion";
            this.newVersionDataGridViewTextBoxColumn.HeaderText = "NewVersion";
            this.newVersionDataGridViewTextBoxColumn.Name = "newVersionDataGridViewTextBoxColumn";
            this.newVersionDataGridViewTextBoxColumn.ReadOnly = true;
            this.newVersionDataGridViewTextBoxColumn.Visible = false;
            // 
            // actionDataGridViewTextBoxColumn
            // 
            this.actionDataGridViewTextBoxColumn.DataPropertyName = "Action";
            this.actionDataGridViewTextBoxColumn.HeaderText = "Action";
            this.actionDataGridViewTextBoxColumn.Name = "actionDataGridViewTextBoxColumn";
            this.actionDataGridViewTextBoxColumn.ReadOnly = true;
            this.actionDataGridViewTextBoxColumn.Visible = false;
            // 
            // getActionDataGridViewTextBoxColumn
            // 
            this.getActionDataGridViewTextBoxColumn.DataPropertyName = "getAction";
            this.getActionDataGridViewTextBoxColumn.HeaderText = "getAction";
            this.getActionDataGridViewTextBoxColumn.Name = "getActionDataGridViewTextBoxColumn";
            this.getActionDataGridViewTextBoxColumn.ReadOnly = true;
            this.getActionDataGridViewTextBoxColumn.Visible = false;
            // 
            // updateModeDataGridViewTextBoxColumn
            // 
            this.updateModeDataGridViewTextBoxColumn.DataPropertyName = "UpdateMode";
            this.updateModeDataGridViewTextBoxColumn.HeaderText = "UpdateMode";
            this.updateModeDataGridViewTextBoxColumn.Name = "updateModeDataGridViewTextBoxColumn";
            this.updateModeDataGridViewTextBoxColumn.ReadOnly = true;
            this.updateModeDataGridViewTextBoxColumn.Visible = false;
            // 
            // actionIconDataGridViewImageColumn
            // 
            this.actionIconDataGridViewImageColumn.DataPropertyName = "ActionIcon";
            this.actionIconDataGridViewImageColumn.HeaderText = "ActionIcon";
            this.actionIconDataGridViewImageColumn.Name = "actionIconDataGridViewImageColumn";
            this.actionIconDataGridViewImageColumn.ReadOnly = true;
            this.actionIconDataGridViewImageColumn.Visible = false;
            // 
            // ScanTimer
            // 
            this.ScanTimer.Interval = 500;
            this.ScanTimer.Tick += new System.EventHandler(this.ScanTimer_Tick);
            // 
            // portListBindingSource
            // 
            this.portListBindingSource.DataSource = typeof(Ralvorix.IO.PortList);
            // 
            // buttonSearch
            // 
            this.buttonSearch.BackColor = System.Drawing.Color.DarkGray;
            this.buttonSearch.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonSearch.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.buttonSearch.Font = new System.Drawing.Font("Lucida Console", 14.25F);
            this.buttonSearch.Location = new System.Drawing.Point(3, 83);
            this.buttonSearch.Name = "buttonSearch";
            this.buttonSearch.Size = new System.Drawing.Size(270, 53);
            this.buttonSearch.TabIndex = 18;
            this.buttonSearch.Text = "Ralvorix Geräte automatisch suchen";
            this.toolTip1.SetToolTip(this.buttonSearch, "Es werden automatisch alle Ralvorix-Geräte gesucht\r\nund aufgelistet.");
            this.buttonSearch.UseVisualStyleBackColor = false;
            this.buttonSearch.Click += new System.EventHandler(this.buttonSearch_Click);
            // 
            // RalvorixLogo
            // 
            this.RalvorixLogo.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(237)))), ((int)(((byte)(249)))), ((int)(((byte)(255)))));
            this.RalvorixLogo.Image = ((System.Drawing.Image)(resources.GetObject("RalvorixLogo.Image")));
            this.RalvorixLogo.InitialImage = null;
            this.RalvorixLogo.Location = new System.Drawing.Point(3, 2);
            this.RalvorixLogo.Name = "RalvorixLogo";
            this.RalvorixLogo.Size = new System.Drawing.Size(665, 75);
            this.RalvorixLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.RalvorixLogo.TabIndex = 20;
            this.RalvorixLogo.TabStop = false;
            this.RalvorixLogo.WaitOnLoad = true;
            // 
            // toolTip1
            // 
            this.toolTip1.AutoPopDelay = 15000;
            this.toolTip1.InitialDelay = 500;
            this.toolTip1.ReshowDelay = 100;
            this.toolTip1.ShowAlways = true;
            this.toolTip1.Tag = "";
            this.toolTip1.ToolTipTitle = "Ralvorix Infobox:";
            // 
            // rtb
            // 
            this.rtb.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(237)))), ((int)(((byte)(249)))), ((int)(((byte)(255)))));
            this.rtb.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.rtb.Font = new System.Drawing.Font("Lucida Console", 12F);
            this.rtb.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            this.rtb.Location = new System.Drawing.Point(279, 83);
            this.rtb.Name = "rtb";
            this.rtb.ReadOnly = true;
            this.rtb.Size = new System.Drawing.Size(517, 130);
            this.rtb.TabIndex = 21;
            this.rtb.Text = "";
            this.rtb.Click += new System.EventHandler(this.rtb_Click);
            // 
            // Timer_CheckLoader
            // 
            this.Timer_CheckLoader.Enabled = true;
            this.Timer_CheckLoader.Interval = 1000;
            this.Timer_CheckLoader.Tick += new System.EventHandler(this.Timer_CheckLoader_Tick);
            // 
            // SecrectKey2
            // 
            this.SecrectKey2.Location = new System.Drawing.Point(418, 2);
            this.SecrectKey2.Name = "SecrectKey2";
            this.SecrectKey2.Size = new System.Drawing.Size(30, 22);
            this.SecrectKey2.TabIndex = 24;
            this.SecrectKey2.TabStop = false;
            this.SecrectKey2.Click += new System.EventHandler(this.SecretKey2_Click);
            // 
            // SectrectKey1
            // 
            this.SectrectKey1.Location = new System.Drawing.Point(262, 2);
            this.SectrectKey1.Name = "SectrectKey1";
            this.SectrectKey1.Size = new System.Drawing.Size(30, 22);
            this.SectrectKey1.TabIndex = 25;
            this.SectrectKey1.TabStop = false;
            this.SectrectKey1.Click += new System.EventHandler(this.SectrectKey1_Click);
            // 
            // bpParam
            // 
            this.bpParam.Controls.Add(this.AutoStart);
            this.bpParam.Controls.Add(this.AutoContinue);
            this.bpParam.Controls.Add(this.SaveUserPara);
            this.bpParam.Location = new System.Drawing.Point(3, 142);
            this.bpParam.Name = "bpParam";
            this.bpParam.Size = new System.Drawing.Size(270, 91);
            this.bpParam.TabIndex = 26;
            this.bpParam.TabStop = false;
            this.bpParam.Text = "Parameter";
            // 
            // AutoStart
            // 
            this.AutoStart.AutoSize = true;
            this.AutoStart.Checked = true;
            this.AutoStart.CheckState = System.Windows.Forms.CheckState.Checked;
            this.AutoStart.Location = new System.Drawing.Point(9, 65);
            this.AutoStart.Name = "AutoStart";
            this.AutoStart.Size = new System.Drawing.Size(151, 17);
            this.AutoStart.TabIndex = 15;
            this.AutoStart.Text = "Nach Laden Gerät Starten";
            this.AutoStart.UseVisualStyleBackColor = true;
            // 
            // AutoContinue
            // 
            this.AutoContinue.AutoSize = true;
            this.AutoContinue.Checked = true;
            this.AutoContinue.CheckState = System.Windows.Forms.CheckState.Checked;
            this.AutoContinue.Location = new System.Drawing.Point(9, 42);
            this.AutoContinue.Name = "AutoContinue";
            this.AutoContinue.Size = new System.Drawing.Size(189, 17);
            this.AutoContinue.TabIndex = 14;
            this.AutoContinue.Text = "Automatisch Fortstzen nach Fehler";
            this.AutoContinue.UseVisualStyleBackColor = true;
            // 
            // SaveUserPara
            // 
            this.SaveUserPara.AutoSize = true;
            this.SaveUserPara.Checked = true;
            this.SaveUserPara.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SaveUserPara.Location = new System.Drawing.Point(9, 19);
            this.SaveUserPara.Name = "SaveUserPara";
            this.SaveUserPara.Size = new System.Drawing.Size(175, 17);
            this.SaveUserPara.TabIndex = 10;
            this.SaveUserPara.Text = "Anwendereinstellungen Sichern";
            this.SaveUserPara.UseVisualStyleBackColor = true;
            this.SaveUserPara.CheckedChanged += new System.EventHandler(this.SaveUserPara_CheckedChanged);
            // 
            // ButtonEN
            // 
            this.ButtonEN.BackColor = System.Drawing.Color.Transparent;
            this.ButtonEN.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("ButtonEN.BackgroundImage")));
            this.ButtonEN.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ButtonEN.InitialImage = null;
            this.ButtonEN.Location = new System.Drawing.Point(737, 12);
            this.ButtonEN.Name = "ButtonEN";
            this.ButtonEN.Size = new System.Drawing.Size(48, 49);
            this.ButtonEN.TabIndex = 27;
            this.ButtonEN.TabStop = false;
            this.ButtonEN.Click += new System.EventHandler(this.buttonEN_Click);
            // 
            // buttonDE
            // 
            this.buttonDE.BackColor = System.Drawing.Color.Transparent;
            this.buttonDE.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonDE.BackgroundImage")));
            this.buttonDE.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.buttonDE.InitialImage = null;
            this.buttonDE.Location = new System.Drawing.Point(674, 12);
            this.buttonDE.Name = "buttonDE";
            this.buttonDE.Size = new System.Drawing.Size(48, 49);
            this.buttonDE.TabIndex = 28;
            this.buttonDE.TabStop = false;
            this.buttonDE.Click += new System.EventHandler(this.buttonDE_Click);
            // 
            // ScanPortsTimer
            // 
            this.ScanPortsTimer.Enabled = true;
            this.ScanPortsTimer.Interval = 1000;
            this.ScanPortsTimer.Tick += new System.EventHandler(this.ScanPortsTimer_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(237)))), ((int)(((byte)(249)))), ((int)(((byte)(255)))));
            this.ClientSize = new System.Drawing.Size(800, 624);
            this.Controls.Add(this.buttonDE);
            this.Controls.Add(this.ButtonEN);
            this.Controls.Add(this.SectrectKey1);
            this.Controls.Add(this.SecrectKey2);
            this.Controls.Add(this.rtb);
            this.Controls.Add(this.RalvorixLogo);
            this.Controls.Add(this.dgv);
            this.Controls.Add(this.buttonSearch);
            this.Controls.Add(this.lbPortList);
            this.Controls.Add(this.pbAction);
            this.Controls.Add(this.bpParam);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.Text = "Ralvorix Upgrader Version 2.02 32/64 Bit  --> 2011-09-28 Copyright (c) 2008/2010" +
                " by Ralvorix";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.bsPortList)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.portListBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.RalvorixLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SecrectKey2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SectrectKey1)).EndInit();
            this.bpParam.ResumeLayout(false);
            this.bpParam.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ButtonEN)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.buttonDE)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
