/*
 * Shows the Action text of a PortList row, with captions taken from ConfigManager, and records in
 * Result which button closed the form.
 */
using System;
using System.Windows.Forms;
using Ralvorix.IO;

namespace Ralvorix
    {
    /// <summary>
    /// Asks before an update: shows the row's action text, Result tells whether to go on.
    /// </summary>
    public partial class InfoBox : Form
        {

        public const int BREAK = 0;
        public const int CONTINUE = 1;

        /// <summary>
        /// Stays BREAK unless Continue is clicked, so closing the window any other way counts as a
        /// break.
        /// </summary>
        public int Result = BREAK;

        PortList pl = null;

        public InfoBox(PortList iPortList)
            {
            pl = iPortList;
            InitializeComponent();
            }

        private void InfoBox_Load(object sender, EventArgs e)
            {
            // Runs on Load, so these texts replace the captions set in InitializeComponent.
            this.Text = ConfigManager.Text("Action");
            buttonContinue.Text = ConfigManager.Text("buttonContinue.Text");
            buttonBreak.Text = ConfigManager.Text("buttonBreak.Text");
            lbAction.Text = pl.Action;
            }

        #region user_input
        private void buttonContinue_Click(object sender, EventArgs e)
            {
            Result = CONTINUE;
            this.Close();
            }

        private void buttonBreak_Click(object sender, EventArgs e)
            {
            Result = BREAK;
            this.Close();
            }
        #endregion // user_input

        }
    }
