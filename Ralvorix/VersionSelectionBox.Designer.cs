namespace Ralvorix
    {
    partial class VersionSelectionBox
        {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
            {
            if (disposing && (components != null))
                {
                components.Dispose();
                }
            base.Dispose(disposing);
            }

        #region Windows Form Designer generated code

        private void InitializeComponent()
            {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VersionSelectionBox));
            this.dgvRbfList = new System.Windows.Forms.DataGridView();
            this.strAppVersionDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.bsRbfList = new System.Windows.Forms.BindingSource(this.components);
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.rtbChangeLog = new System.Windows.Forms.RichTextBox();
            this.buttonBreak = new System.Windows.Forms.Button();
            this.buttonContinue = new System.Windows.Forms.Button();
            this.tbAppSerial = new System.Windows.Forms.TextBox();
            this.pbAction = new System.Windows.Forms.PictureBox();
            this.tbAppVersion = new System.Windows.Forms.TextBox();
            this.lbSerialNumber = new System.Windows.Forms.Label();
            this.lbVersion = new System.Windows.Forms.Label();
            this.gbDevice = new System.Windows.Forms.GroupBox();
            this.tbAppName = new System.Windows.Forms.TextBox();
            this.lbName = new System.Windows.Forms.Label();
            this.gbVersions = new System.Windows.Forms.GroupBox();
            ((System.ComponentModel.ISupportInitialize)(this.dgvRbfList)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bsRbfList)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbAction)).BeginInit();
            this.gbDevice.SuspendLayout();
            this.gbVersions.SuspendLayout();
            this.SuspendLayout();
            // 
            // dgvRbfList
            // 
            this.dgvRbfList.AllowUserToAddRows = false;
            this.dgvRbfList.AllowUserToDeleteRows = false;
            this.dgvRbfList.AllowUserToResizeColumns = false;
            this.dgvRbfList.AllowUserToResizeRows = false;
            this.dgvRbfList.AutoGenerateColumns = false;
            this.dgvRbfList.BackgroundColor = System.Drawing.Color.FromArgb(((int)(((byte)(237)))), ((int)(((byte)(249)))), ((int)(((byte)(255)))));
            this.dgvRbfList.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dgvRbfList.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.Raised;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.DarkGray;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Lucida Console", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvRbfList.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dgvRbfList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dgvRbfList.ColumnHeadersVisible = false;
            this.dgvRbfList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.strAppVersionDataGridViewTextBoxColumn});
            this.dgvRbfList.DataSource = this.bsRbfList;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgvRbfList.DefaultCellStyle = dataGridViewCellStyle2;
            this.dgvRbfList.Location = new System.Drawing.Point(15, 19);
            this.dgvRbfList.MultiSelect = false;
            this.dgvRbfList.Name = "dgvRbfList";
            this.dgvRbfList.ReadOnly = true;
            this.dgvRbfList.RowHeadersVisible = false;
            this.dgvRbfList.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dgvRbfList.RowsDefaultCellStyle = dataGridViewCellStyle3;
            this.dgvRbfList.RowTemplate.DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.dgvRbfList.RowTemplate.DefaultCellStyle.Font = new System.Drawing.Font("Lucida Console", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dgvRbfList.RowTemplate.DefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvRbfList.RowTemplate.Height = 20;
            this.dgvRbfList.RowTemplate.ReadOnly = true;
            this.dgvRbfList.RowTemplate.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.dgvRbfList.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.dgvRbfList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvRbfList.Size = new System.Drawing.Size(70, 149);
            this.dgvRbfList.TabIndex = 1;
            this.dgvRbfList.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvRbfList_CellClick);
            // 
            // strAppVersionDataGridViewTextBoxColumn
            // 
            this.strAppVersionDataGridViewTextBoxColumn.DataPropertyName = "strAppVersion";
            this.strAppVersionDataGridViewTextBoxColumn.Frozen = true;
            this.strAppVersionDataGridViewTextBoxColumn.HeaderText = "Version";
            this.strAppVersionDataGridViewTextBoxColumn.Name = "strAppVersionDataGridViewTextBoxColumn";
            this.strAppVersionDataGridViewTextBoxColumn.ReadOnly = true;
            this.strAppVersionDataGridViewTextBoxColumn.Width = 70;
            // 
            // bsRbfList
            // 
            this.bsRbfList.DataSource = typeof(Ralvorix.RBF.RbfDescription);
            // 
            // pictureBox
            // 
            this.pictureBox.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pictureBox.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBox.InitialImage")));
            this.pictureBox.Location = new System.Drawing.Point(24, 22);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new System.Drawing.Size(109, 86);
            this.pictureBox.TabIndex = 2;
            this.pictureBox.TabStop = false;
            // 
            // rtbChangeLog
            // 
            this.rtbChangeLog.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(237)))), ((int)(((byte)(249)))), ((int)(((byte)(255)))));
            this.rtbChangeLog.CausesValidation = false;
            this.rtbChangeLog.Cursor = System.Windows.Forms.Cursors.Default;
            this.rtbChangeLog.Font = new System.Drawing.Font("Lucida Console", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rtbChangeLog.Location = new System.Drawing.Point(130, 150);
            this.rtbChangeLog.Name = "rtbChangeLog";
            this.rtbChangeLog.ReadOnly = true;
            this.rtbChangeLog.Size = new System.Drawing.Size(512, 167);
            this.rtbChangeLog.TabIndex = 3;
            this.rtbChangeLog.Text = "";
            this.rtbChangeLog.Click += new System.EventHandler(this.rtbVersion_Click);
            // 
            // buttonBreak
            // 
            this.buttonBreak.BackColor = System.Drawing.Color.LightCoral;
            this.buttonBreak.Font = new System.Drawing.Font("Lucida Console", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonBreak.Location = new System.Drawing.Point(535, 323);
            this.buttonBreak.Name = "buttonBreak";
            this.buttonBreak.Size = new System.Drawing.Size(107, 35);
            this.buttonBreak.TabIndex = 5;
            this.buttonBreak.Text = "Abbrechen";
            this.buttonBreak.UseVisualStyleBackColor = false;
            this.buttonBreak.Click += new System.EventHandler(this.buttonBreak_Click);
            // 
            // buttonContinue
            // 
            this.buttonContinue.BackColor = System.Drawing.Color.LightGreen;
            this.buttonContinue.Font = new System.Drawing.Font("Lucida Console", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonContinue.Location = new System.Drawing.Point(130, 324);
            this.buttonContinue.Name = "buttonContinue";
            this.buttonContinue.Size = new System.Drawing.Size(107, 33);
            this.buttonContinue.TabIndex = 4;
            this.buttonContinue.Text = "Fortfahren";
            this.buttonContinue.UseVisualStyleBackColor = false;
            this.buttonContinue.Click += new System.EventHandler(this.buttonContinue_Click);
            // 
            // tbAppSerial
            // 
            this.tbAppSerial.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbAppSerial.Location = new System.Drawing.Point(329, 85);
            this.tbAppSerial.Name = "tbAppSerial";
            this.tbAppSerial.Size = new System.Drawing.Size(159, 23);
            this.tbAppSerial.TabIndex = 6;
            this.tbAppSerial.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // pbAction
            // 
            this.pbAction.InitialImage = ((System.Drawing.Image)(resources.GetObject("pbAction.InitialImage")));
            this.pbAction.Location = new System.Drawing.Point(538, 31);
            this.pbAction.Name = "pbAction";
            this.pbAction.Size = new System.Drawing.Size(64, 70);
            this.pbAction.TabIndex = 7;
            this.pbAction.TabStop = false;
            // 
            // tbAppVersion
            // 
            this.tbAppVersion.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbAppVersion.Location = new System.Drawing.Point(329, 53);
            this.tbAppVersion.Name = "tbAppVersion";
            this.tbAppVersion.Size = new System.Drawing.Size(159, 23);
            this.tbAppVersion.TabIndex = 8;
            this.tbAppVersion.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lbSerialNumber
            // 
            this.lbSerialNumber.AutoSize = true;
            this.lbSerialNumber.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbSerialNumber.Location = new System.Drawing.Point(170, 88);
            this.lbSerialNumber.Name = "lbSerialNumber";
            this.lbSerialNumber.Size = new System.Drawing.Size(128, 16);
            this.lbSerialNumber.TabIndex = 9;
            this.lbSerialNumber.Text = "SerienNumber";
            // 
            // lbVersion
            // 
            this.lbVersion.AutoSize = true;
            this.lbVersion.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbVersion.Location = new System.Drawing.Point(170, 56);
            this.lbVersion.Name = "lbVersion";
            this.lbVersion.Size = new System.Drawing.Size(78, 16);
            this.lbVersion.TabIndex = 10;
            this.lbVersion.Text = "Version";
            // 
            // gbDevice
            // 
            this.gbDevice.Controls.Add(this.tbAppName);
            this.gbDevice.Controls.Add(this.lbName);
            this.gbDevice.Controls.Add(this.pictureBox);
            this.gbDevice.Controls.Add(this.pbAction);
            this.gbDevice.Controls.Add(this.tbAppVersion);
            this.gbDevice.Controls.Add(this.lbVersion);
            this.gbDevice.Controls.Add(this.lbSerialNumber);
            this.gbDevice.Controls.Add(this.tbAppSerial);
            this.gbDevice.Location = new System.Drawing.Point(12, 12);
            this.gbDevice.Name = "gbDevice";
            this.gbDevice.Size = new System.Drawing.Size(630, 124);
            this.gbDevice.TabIndex = 11;
            this.gbDevice.TabStop = false;
            this.gbDevice.Text = "Device";
            // 
            // tbAppName
            // 
            this.tbAppName.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbAppName.Location = new System.Drawing.Point(329, 19);
            this.tbAppName.Name = "tbAppName";
            this.tbAppName.Size = new System.Drawing.Size(159, 23);
            this.tbAppName.TabIndex = 12;
            this.tbAppName.Text = "123456789012345";
            this.tbAppName.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lbName
            // 
            this.lbName.AutoSize = true;
            this.lbName.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbName.Location = new System.Drawing.Point(170, 22);
            this.lbName.Name = "lbName";
            this.lbName.Size = new System.Drawing.Size(48, 16);
            this.lbName.TabIndex = 11;
            this.lbName.Text = "Name";
            // 
            // gbVersions
            // 
            this.gbVersions.Controls.Add(this.dgvRbfList);
            this.gbVersions.Location = new System.Drawing.Point(12, 142);
            this.gbVersions.Name = "gbVersions";
            this.gbVersions.Size = new System.Drawing.Size(101, 176);
            this.gbVersions.TabIndex = 12;
            this.gbVersions.TabStop = false;
            this.gbVersions.Text = "Versions";
            // 
            // VersionSelectionBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(237)))), ((int)(((byte)(249)))), ((int)(((byte)(255)))));
            this.CausesValidation = false;
            this.ClientSize = new System.Drawing.Size(651, 361);
            this.Controls.Add(this.gbVersions);
            this.Controls.Add(this.gbDevice);
            this.Controls.Add(this.buttonBreak);
            this.Controls.Add(this.buttonContinue);
            this.Controls.Add(this.rtbChangeLog);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "VersionSelectionBox";
            this.Text = "Versionsauswahl";
            this.Load += new System.EventHandler(this.VersionSelectionBox_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dgvRbfList)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bsRbfList)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbAction)).EndInit();
            this.gbDevice.ResumeLayout(false);
            this.gbDevice.PerformLayout();
            this.gbVersions.ResumeLayout(false);
            this.ResumeLayout(false);

            }

        #endregion

        private System.Windows.Forms.BindingSource bsRbfList;
        private System.Windows.Forms.DataGridView dgvRbfList;
        private System.Windows.Forms.PictureBox pictureBox;
        private System.Windows.Forms.RichTextBox rtbChangeLog;
        private System.Windows.Forms.Button buttonBreak;
        private System.Windows.Forms.Button buttonContinue;
        private System.Windows.Forms.TextBox tbAppSerial;
        private System.Windows.Forms.PictureBox pbAction;
        private System.Windows.Forms.TextBox tbAppVersion;
        private System.Windows.Forms.Label lbSerialNumber;
        private System.Windows.Forms.Label lbVersion;
        private System.Windows.Forms.GroupBox gbDevice;
        private System.Windows.Forms.TextBox tbAppName;
        private System.Windows.Forms.Label lbName;
        private System.Windows.Forms.GroupBox gbVersions;
        private System.Windows.Forms.DataGridViewTextBoxColumn strAppVersionDataGridViewTextBoxColumn;
        }
    }
