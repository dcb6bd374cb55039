namespace Ralvorix
    {
    partial class InfoBox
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
            this.lbAction = new System.Windows.Forms.Label();
            this.buttonBreak = new System.Windows.Forms.Button();
            this.buttonContinue = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbAction
            // 
            this.lbAction.Font = new System.Drawing.Font("Lucida Console", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbAction.Location = new System.Drawing.Point(12, 12);
            this.lbAction.Name = "lbAction";
            this.lbAction.Size = new System.Drawing.Size(400, 80);
            this.lbAction.TabIndex = 0;
            this.lbAction.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // buttonBreak
            // 
            this.buttonBreak.Font = new System.Drawing.Font("Lucida Console", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonBreak.Location = new System.Drawing.Point(272, 100);
            this.buttonBreak.Name = "buttonBreak";
            this.buttonBreak.Size = new System.Drawing.Size(107, 35);
            this.buttonBreak.TabIndex = 2;
            this.buttonBreak.Text = "Abbrechen";
            this.buttonBreak.Click += new System.EventHandler(this.buttonBreak_Click);
            // 
            // buttonContinue
            // 
            this.buttonContinue.BackColor = System.Drawing.Color.LightGreen;
            this.buttonContinue.Font = new System.Drawing.Font("Lucida Console", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonContinue.Location = new System.Drawing.Point(45, 100);
            this.buttonContinue.Name = "buttonContinue";
            this.buttonContinue.Size = new System.Drawing.Size(107, 35);
            this.buttonContinue.TabIndex = 1;
            this.buttonContinue.Text = "Fortfahren";
            this.buttonContinue.UseVisualStyleBackColor = false;
            this.buttonContinue.Click += new System.EventHandler(this.buttonContinue_Click);
            // 
            // InfoBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(237)))), ((int)(((byte)(249)))), ((int)(((byte)(255)))));
            this.ClientSize = new System.Drawing.Size(424, 147);
            this.Controls.Add(this.lbAction);
            this.Controls.Add(this.buttonBreak);
            this.Controls.Add(this.buttonContinue);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "InfoBox";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Load += new System.EventHandler(this.InfoBox_Load);
            this.ResumeLayout(false);

            }

        #endregion

        private System.Windows.Forms.Label lbAction;
        private System.Windows.Forms.Button buttonBreak;
        private System.Windows.Forms.Button buttonContinue;
        }
    }
