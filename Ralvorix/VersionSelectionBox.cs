/*
 * Lets the user pick one RbfDescription for the device behind a PortList entry, from a list
 * filtered to that device. The constructor copies the matching files into bsRbfList, the Load
 * handler localizes the labels and selects the preset version, and each row click runs
 * selectVersion again. selectVersion stores the chosen entry in the field rd and enables Continue
 * by comparing packed version numbers through VersionAllowed and PreVers. It then recolors every
 * row by the same test. The caller reads Result, Description and PortName after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Ralvorix.RBF;
using Ralvorix.IO;

#region BASIC INCLUDES
using System.IO; // StreamReader etc.
using System.Runtime.InteropServices; // DllImport
#endregion // BASIC INCLUDES

namespace Ralvorix
    {
    public partial class VersionSelectionBox : Form
        {

        public const int BREAK = 0;
        public const int CONTINUE = 1;

        private Color COLOR_SERIAL_BAD	= Color.Red;
        private Color COLOR_SERIAL_OK	= Color.MediumVioletRed;
        private Color COLOR_SERIAL_ALL	= Color.White;
        private Color COLOR_DISABLED	= Color.LightSlateGray;
        private Color COLOR_ENABLED		= Color.White;
		
        /// <summary>
        /// Stays BREAK unless Continue is clicked, so closing the window any other way counts as a
        /// break.
        /// </summary>
        public int Result = BREAK;
		
        RbfDescription rd = null;
        String SelVersion = null;
	    PortList pl = null;

        public VersionSelectionBox(PortList iPortList ,List<RbfDescription> RbfFiles, String iSelVersion)
            {
            pl = iPortList;
            SelVersion = iSelVersion;

            InitializeComponent();
            pictureBox.Image     = pl.picImage;

        bsRbfList.Clear();

            foreach (RbfDescription rd in RbfFiles)
        	   {
               // Keeps only files with the device's magic number that are either for all serials
               // (0) or for this device's serial. Inserting at index 0 reverses the input order in
               // the list.
               if( (rd.AppMagixNumber == pl.rbfDescription.AppMagixNumber) && ((rd.AppSerialNumber == 0)||(rd.AppSerialNumber == pl.devSerialNumber)))
        		 bsRbfList.Insert(0, rd);
        	   }
            }

        #region SET_GET
        public RbfDescription Description
            {
            get { return rd; }
            }
        public String PortName
            {
            get { return pl.portName; }
            }
        #endregion // GET/SET


        private void VersionSelectionBox_Load(object sender, EventArgs e)
        {
            this.Text = ConfigManager.Text("VersionSelection");
            buttonContinue.Text = ConfigManager.Text("buttonContinue.Text");
            buttonBreak.Text = ConfigManager.Text("buttonBreak.Text");
            gbDevice.Text = ConfigManager.Text("Device");
            gbVersions.Text = ConfigManager.Text("Versions");
            lbName.Text = ConfigManager.Text("Name");
            lbVersion.Text = ConfigManager.Text("Version");
            lbSerialNumber.Text = ConfigManager.Text("SerialNumber");
        // getVersionIndex falls back to 0, so an unknown preset version selects the first row.
        selectVersion(getVersionIndex(SelVersion));
        dgvRbfList.Refresh();
        tbAppSerial.Text = pl.DevSerialNumber;
        tbAppVersion.Text = pl.Version;
        tbAppName.Text = pl.appName;
        gbDevice.Select();
        }

        private void ChangeRowColor(int row, Color color)
            {
            for (int i = 0; i < dgvRbfList.Rows[row].Cells.Count; i++)
                dgvRbfList.Rows[row].Cells[i].Style.BackColor = color;	
            }

        private Image getActionIcon(int ActVersion, int NewVersion)
        {
            String strIcon;
            if (NewVersion  < 0 ) strIcon  = "connection_lost";
            else if (NewVersion > ActVersion ) strIcon = "CPU_REFRESH_GREEN";
            else if (NewVersion == ActVersion ) strIcon = "OK";
            else strIcon  = "CPU_REFRESH_RED";
            return (Bitmap)Base.rm.GetObject(strIcon);
        }

        /// <summary>
        /// Packs a version into one comparable int: 2.5 becomes 2*256+5 = 517.
        /// </summary>
        private Int32 VI(int Major, int Minor) { return ((Major << 8) + Minor); }

        private Boolean VersionAllowed(Int32 DevVers, Int32 RbfVers)
            {
                // A negative device version allows every file. A downgrade must not go below the
                // device version's listed predecessor, and an upgrade or the same version needs
                // the device to be at least the file's predecessor. Example: the device is 1.2
                // (258) and the file is 1.4 with predecessor 1.1 (257), so 258 >= 257 and the file
                // is allowed.
                if (DevVers < 0) return true;
                else if (RbfVers < DevVers) return (RbfVers >= PreVers(DevVers));
                else return ((DevVers >= PreVers(RbfVers)));
            }
        private Int32 PreVers(int RbfVers)
            {
                // The loop variable is a local that hides the field rd, so the selected entry is
                // not touched. Returns -1 when no listed file has that version, which lets any
                // non-negative version pass the comparison.
                foreach (RbfDescription rd in bsRbfList)
                    if(RbfVers == VI(rd.AppMajorVersion, rd.AppMinorVersion) )return (VI(rd.AppPreMajorVersU, rd.AppPreMinorVersU));
                return - 1;
            }
        private Boolean VersionAllowed()
            {
            // Reads the field rd, so selectVersion must set it first.
            return VersionAllowed(VI(pl.MajorVersion, pl.MinorVersion), VI(rd.AppMajorVersion, rd.AppMinorVersion));
            }

        private int getVersionIndex(String Version)
        {
            int i = 0;
            foreach(RbfDescription rd in bsRbfList)
            {
                if (rd.strAppVersion.Equals(Version)) return i;
                i++;
            }
            return 0;
        }

        private void selectVersion(int index)
        {
            rd = (RbfDescription)bsRbfList.List[index];
            // Continue needs both the version rule and a serial that is 0 or equal to the device
            // serial.
            buttonContinue.Enabled = VersionAllowed() && ((rd.AppSerialNumber == 0 ) || (rd.AppSerialNumber ==  pl.devSerialNumber));
            if(!buttonContinue.Enabled) tbAppSerial.BackColor = COLOR_DISABLED;
            else if((rd.AppSerialNumber > 0 ) && (rd.AppSerialNumber ==  pl.devSerialNumber)) tbAppSerial.BackColor = COLOR_SERIAL_OK;
            else tbAppSerial.BackColor = Color.White;

            // Compares the device's ActIntVersion with the packed file version: a higher file
            // version shows the green refresh icon, an equal one OK, and a lower one the red
            // refresh icon.
            pbAction.Image = getActionIcon(pl.ActIntVersion, (rd.AppMajorVersion << 8) + rd.AppMinorVersion);
            rtbChangeLog.Text = ChangeLogManager.CultText(rd.AppChangeLog, ConfigManager.Culture);
            dgvRbfList.ClearSelection();
            dgvRbfList.Rows[index].Selected = true;

            int i = 0;
            // Recolors every row, not just the selected one: white for all-serial files,
            // violet-red for this device's serial, red for another serial, and gray when the
            // version rule forbids the file.
            foreach (RbfDescription r in bsRbfList)
                {
                if (VersionAllowed(VI(pl.MajorVersion, pl.MinorVersion), VI(r.AppMajorVersion, r.AppMinorVersion)))
                    {
                    if (r.AppSerialNumber == 0) ChangeRowColor(i, COLOR_SERIAL_ALL);
                    else if (r.AppSerialNumber == pl.devSerialNumber) ChangeRowColor(i, COLOR_SERIAL_OK);
                    else ChangeRowColor(i, COLOR_SERIAL_BAD);
                    }
                else ChangeRowColor(i, COLOR_DISABLED);
                i++;
                }
            dgvRbfList.Refresh();
        }
        
        #region user_input
        /// <summary>
        /// A click on the header gives RowIndex -1, which selects nothing.
        /// </summary>
        private void dgvRbfList_CellClick(object sender, DataGridViewCellEventArgs e)
            {
            if (e.RowIndex < 0) return;
            selectVersion(e.RowIndex);
            }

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
        private void rtbVersion_Click(object sender, EventArgs e)
        {
            // Moves focus off the read-only change log onto the device group.
            gbDevice.Select();
        }
        #endregion // user_input

        }
    }
