/*
 * Runs a firmware upgrader for devices attached over COM, USB or HID ports. Port enumeration and a
 * row-by-row probe open each port, send STARTBOOTLOADER and poll GETBOOTDATA until the device
 * answers or the poll count runs out. Replies arrive in RxHandler and are passed with Invoke to
 * ReceiveBootData and HandleBootData, which fill the row and then either load new firmware, resume
 * an aborted load at bf.ContMarker, or start the application. The fields pl (the current row),
 * prgStat and the scanning and loading flags are shared by timers, callbacks and click handlers.
 * OpenConnection closes the current connection first, and ManageButtons redraws the button state
 * and info text from prgStat after each change.
 */
using System.Drawing;
using System.Windows.Forms;
using Ralvorix.IO;
using Ralvorix.RBF;
using System;

namespace Ralvorix
{	
	public partial class MainForm : System.Windows.Forms.Form
	{	
		// wenn sich bei den Ralvorix.devices i.e. something changes these should be updated
		// and PC should have Compiler version x.yz exzactly x.yz may be all store in the Ralvorix.devices
		// itself but with unknown result on old devices with other RBF format
		public const Int32 MAJOR = 2 ;
		public const Int32 MINOR = 2 ;
        /// <summary>
        /// STARTBOOTLOADER is the order sent right after a port opens. SECCLOCK is a reply type,
        /// with bit 0x80 masked off, that RxHandler drops.
        /// </summary>
        const byte STARTBOOTLOADER = 0 ;
        const byte SECCLOCK = 3;
        /// <summary>
        /// A port gets this many GETBOOTDATA polls during a scan. The 200 ms Timer_WaitLoader gives
        /// up on the sixth tick, about 1.2 s after SetWaitLoader(true).
        /// </summary>
        const int MAX_SCAN_CHECK = 5;

        /// <summary>
        /// Indexes into dgv.Columns in the order InitializeComponent adds them: 4 is NewVersion and
        /// 6 is Action. Change them if that order changes.
        /// </summary>
        const int COL_VERSION_BUTTON = 4;
        const int COL_ACTION_BUTTON = 6;

		// Programstati WICHTIG: Die regeln Zustaände in verganeheit und Zukunft sichtbar
		const int PRGSTAT_SELECT_ROW = 0;
		/// <summary>
		/// ManageButtons maps each of these states to an RTF info key. PRGSTAT_SELECT_ROW has no
		/// case there, so it leaves the current text in place.
		/// </summary>
		const int PRGSTAT_START = 1;
		const int PRGSTAT_SEARCHING_ACTIVE = 2;
		const int PRGSTAT_SEARCHING_FINISHED = 3;
		const int PRGSTAT_WAIT_DEVICE = 4;
		const int PRGSTAT_READY_FOR_UPDATE = 5;
		const int PRGSTAT_LOADING_ACTIVE = 6;
		const int PRGSTAT_LOADING_FINISHED = 7;
		const int PRGSTAT_LOADING_ABORTED = 8;
		const int PRGSTAT_LOADING_CONTINUED = 9;

		const int TABLEBASE = 265;
		/// <summary>
		/// Used as the row template height and in ScanAllPorts to size the window, because the grid
		/// has no scroll bars.
		/// </summary>
		const int ROWHEIGTH = 82;
		
		#region --------- Member --------------------------------------------------
	
		private System.Windows.Forms.BindingSource bsPortList;
		private System.Windows.Forms.Timer Timer_WaitLoader;
		
		/// <summary>
		/// LightBlue marks a row being probed or loaded, LightGreen a row whose boot data named a
		/// known device, and White a row whose probe timed out.
		/// </summary>
		Color ROWCOLOR_FOUND   = Color.LightGreen;
		Color ROWCOLOR_LOADING = Color.LightBlue;
		Color ROWCOLOR_EMPTY   = Color.White;
        
        /// <summary>
        /// Holds a copy of a GETBOOTDATA reply while the EEPROM read from
        /// ReadLapCounterApplIndicator is pending. RxHandler passes it to HandleBootData when the
        /// READ_EEP reply arrives.
        /// </summary>
        Order lastHandleBootData= null;  
		
		// kommt vom Device empfangen ( Loader )
		private Int32 prgStat = PRGSTAT_START;


		private System.Windows.Forms.ProgressBar pbAction;
		private System.Windows.Forms.ListBox lbPortList;
		
		/// <summary>
		/// The row now connected or clicked. It is set by OpenConnection and
		/// dgDeviceList_CellClick, and read by SetInfo, HandleBootData, the timers and
		/// AbortHandler.
		/// </summary>
		PortList pl = null;
        /// <summary>
        /// The version choice kept after its dialog returns 1. HandleBootData applies its
        /// Description again when the port name matches, so new boot data does not replace the
        /// chosen version.
        /// </summary>
        VersionSelectionBox vsb = null;
		
		private System.Windows.Forms.DataGridView dgv;
		/// <summary>
		/// Counts GETBOOTDATA polls since the last SetWaitLoader(true).
		/// </summary>
		int WaitLoaderCnt = 0;
		private System.Windows.Forms.Timer ScanTimer;
		private System.Windows.Forms.BindingSource portListBindingSource;
        private System.Windows.Forms.Button buttonSearch;
		private System.Windows.Forms.PictureBox RalvorixLogo;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.RichTextBox rtb;
		private System.Windows.Forms.Timer Timer_CheckLoader;
		private System.Windows.Forms.PictureBox SecrectKey2;
		private System.Windows.Forms.PictureBox SectrectKey1;
		
		// vom Loader empfangene Daten
		uint DevSerialNumber = 0xffffffff;
		/// <summary>
		/// 0xffff and 0xffffffff mean that nothing has been received. A serial of 0xffffffff keeps
		/// LoaderIsActive false.
		/// </summary>
		UInt16 DevAppMagixNumber = 0xffff;
		
		/// <summary>
		/// These record the device and the SaveUserPara setting when a load is confirmed.
		/// HandleBootData resumes only for a device with the same magic number and serial, with
		/// ContMarker above 0 and AutoContinue checked.
		/// </summary>
		uint ContDevSerialNumber = 0xffffffff;
		UInt16 ContDevAppMagixNumber = 0xffff;
		Boolean ContSaveUserPara = true;

		/// <summary>
		/// The application magic number from the last reply. 0xFFFF means that no application is
		/// present, and a fresh load then clears SaveUserPara.
		/// </summary>
		UInt16 AppMagixNumber = 0xffff;
		
		/// <summary>
		/// ScanningActive covers the row-by-row probe. LoadingIsActive runs from StartLoading until
		/// AbortHandler or the timeout in Timer_CheckLoader_Tick. While either is true,
		/// ManageButtons disables the search button and the grid.
		/// </summary>
		Boolean LoaderIsActive = false;
		Boolean ScanningActive = false;
		/// <summary>
		/// The row being probed. StartLoading also colors this row, so a cell click sets it before
		/// loading.
		/// </summary>
		Int32 ScanningIndex = -1;
		Boolean LoadingIsActive = false;
		
		private System.Windows.Forms.GroupBox bpParam;
		private System.Windows.Forms.CheckBox SaveUserPara;
		private System.Windows.Forms.CheckBox AutoContinue;
		private System.Windows.Forms.CheckBox AutoStart;
		private System.Windows.Forms.Timer AutScanTimer;
		
		/// <summary>
		/// The picture resource name without ".jpg". ClearDeviceInfo sets it to "no_connection".
		/// </summary>
		private String DevPicPath = null;
		private System.Windows.Forms.PictureBox ButtonEN;
		private System.Windows.Forms.PictureBox buttonDE;
		
		int numbRows = 0;
		
	    /// <summary>
	    /// doStartLoading is set by an Action click and used up by the next HandleBootData, which
	    /// shows the InfoBox. doStartDevice is set when a load ends and leads to STARTAPPLICATION
	    /// on the next boot data. doScanDevices asks ScanPortsTimer_Tick for a fresh port list.
	    /// </summary>
	    Boolean doStartLoading = false;
		bool doStartDevice = false;
		bool doScanDevices = false;
		private System.Windows.Forms.DataGridViewTextBoxColumn PortName;
		private System.Windows.Forms.DataGridViewTextBoxColumn Description;
		private System.Windows.Forms.DataGridViewTextBoxColumn AppName;
		private System.Windows.Forms.DataGridViewImageColumn Foto;
		private System.Windows.Forms.DataGridViewButtonColumn NewVersion;
		private System.Windows.Forms.DataGridViewImageColumn ActionIcon;
		private System.Windows.Forms.DataGridViewButtonColumn Action;
		private System.Windows.Forms.DataGridViewTextBoxColumn descriptionDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn devSerialNumberDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn shortDescriptionDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn portNameDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn portNumberDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn appNameDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn appNameVersionDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewImageColumn picPathDataGridViewImageColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn versionDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn actIntVersionDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn newIntVersionDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn newVersionDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn actionDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn getActionDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn updateModeDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewImageColumn actionIconDataGridViewImageColumn;
		private System.Windows.Forms.Timer ScanPortsTimer;

        /// <summary>
        /// True while the version dialog is open, so that ScanPortsTimer_Tick does not rebuild the
        /// rows under it.
        /// </summary>
        bool LockDeviceChange = false;
		
		/// <summary>
		/// Created once in MainForm_Load and used for every load. The checkbox handler and
		/// ManageButtons write SaveUserPara into it.
		/// </summary>
		BootFormat bf;
		
		#endregion
		#region --------- class MainForm  -------------------------------------------
		public MainForm()
		{
			InitializeComponent();
			// Starts the button at 150 px high, which covers the Parameter group box at y 142 to
			// 233 because the button comes earlier in the control order. SectrectKey1_Click sets
			// it back to the designer height of 53.
			buttonSearch.Size = new System.Drawing.Size(buttonSearch.Size.Width,150);
		}

		// has to be different from the form called thread which is not a receiver thread
        protected override void WndProc( ref Message m )
		{
			// Here a device change only sets a flag and enables a timer. The rescan runs later in
			// ScanPortsTimer_Tick, once no load runs and no version dialog is open, so several
			// messages for one plug-in lead to a single rescan.
			const int WM_DEVICECHANGE = 0x0219;

			if( m.Msg == WM_DEVICECHANGE )
			{
                doScanDevices = true;
                ScanPortsTimer.Enabled = true;
			}
            base.WndProc( ref m );
		}

		#endregion
		#region --------- private void SetInfo -------------------------------------
		/// <summary>
		/// Loads the RTF text for key and fills its placeholders. Device placeholders are filled
		/// only when a row is selected. Any failure, such as a missing file, shows the bare key as
		/// plain text.
		/// </summary>
		private void SetInfo( string key ) 
		{
			try
			{
				rtb.LoadFile( ConfigManager.RtfPath( key ) );
				string rtf = rtb.Rtf;
				if( pl != null )
				{
					rtf = rtf.Replace( "$DEVICE",   pl.AppName ) ;
					rtf = rtf.Replace( "$PORTNAME", pl.PortName ) ;
					rtf = rtf.Replace( "$ACTION",   pl.Action ) ;
					rtf = rtf.Replace( "$NEW",      pl.NewVersion ) ;
					rtf = rtf.Replace( "$OLD",      pl.Version ) ;
				}
				rtf = rtf.Replace("$SEARCHBUTTON",  ConfigManager.Text("buttonSearch.Text"));
				rtb.Rtf = rtf;
			}
			catch( Exception )
			{
				rtb.Text = key;
			}
		}
		#endregion

		#region --------- private void mainForm_Load ------------------------------
		private void MainForm_Load(object sender, EventArgs e)
		{
			// die delegates für on demand creation z.B. vom PortList muss gesetzt werden.
			// es ist unverständlich dass diese nicht in der static void Main() gesetzt werden können
			Base.il =  new Base.InfoLogger( InfoLogger );

			string currentDir = Application.StartupPath;
			
			ConfigManager.Load( currentDir + "\\config.xml" );
			// SetCulture calls ManageButtons before bf exists. This works because prgStat is
			// PRGSTAT_START here, and only the LOADING_FINISHED case touches bf.
			SetCulture("de");     
			Base.rm  = Upgrader.Properties.Resources.ResourceManager;   // DICKE FLETE für die delgates die anderwertig nicht funktionieren

			Connection.calctable();
            // bf reports progress, the end of a load and log text through these three callbacks.
            // The first two use Invoke so that they can be called from any thread.
            bf  = new BootFormat( new BootFormat.ActionHandler(  ActionHandler ),
                                  new BootFormat.AbortHandler(   AbortHandler  ),
                                  new BootFormat.InfoHandler(    InfoLogger )  );
			bf.SaveUserPara = SaveUserPara.Checked;

			// Collects the RBF files in the startup folder. RbfManager later serves the version
			// counts and version lookups from them.
			RbfManager.ScanRbfFiles( currentDir, bf );
			
            // The first enumeration does not run in Load. ScanPortsTimer_Tick runs it on its first
            // one-second tick.
            doScanDevices = true;
			ScanPortsTimer.Enabled = true;

            ManageButtons();

            bpParam.Select();
		}

		#endregion

		#region --------- ActionHandler ------------------------------------------
		#region --------- private delegate void ActionHandlerCallback(int act);
		private delegate void ActionHandlerCallback(int act);
		#endregion

		/// <summary>
		/// Diese schreibt den aktuellen Lade-Fortschritt in eine Progress-Bar,
		/// z.B.sowas Ähnliches wie im IE 
		/// </summary>
		/// <param name="act">
		/// Wert von 0-100 in 1% Abständen
		/// </param>
		public void ActionHandlerCB(int act)
		{
			// Value must lie between Minimum and Maximum, which StartLoading sets to 0 and
			// bf.ChunkCount, or ProgressBar throws.
			pbAction.Value = act;
		}

		public void ActionHandler(int act)
		{
			ActionHandlerCallback d = new ActionHandlerCallback( ActionHandlerCB );
			// Invoke blocks the caller until the UI thread has set the value.
			this.Invoke(d, new object[] { act } );
		}
		#endregion
		#region --------- AbortHandler -------------------------------------------
		#region --------- private delegate void AbortHandlerCallback( int flag );
		private delegate void AbortHandlerCallback( int flag );
		#endregion

		/// <summary>
		/// bf calls this when a load ends. A ContMarker of 0 or less means that the load completed,
		/// so the application start and a rescan are queued. Otherwise the load counts as aborted
		/// and ContMarker is the point to resume from.
		/// </summary>
		public void AbortHandler(int flag)
		{
            this.LoadingIsActive = false;
			if( bf.ContMarker <= 0 )
			{
				prgStat = PRGSTAT_LOADING_FINISHED;
				doStartDevice = true;
			    doScanDevices = true;
			}
			else
				prgStat = PRGSTAT_LOADING_ABORTED;

			ButtonManagerCallback  handler = new ButtonManagerCallback( ManageButtons );
			this.Invoke( handler );

			// The reply goes through RxHandler and ReceiveBootData to HandleBootData, where isCont
			// or doStartDevice decides the next step.
			if( pl.con != null)
				pl.con.Transmit( OrderPool.NewOrder( BootFormat.GETBOOTDATA, pl.HeadLen ) );
		}
		#endregion
		#region --------- InfoLogger ---------------------------------------------
		#region --------- private delegate void InfoLoggerCallback( string s );
		private delegate void InfoLoggerCallback( string s );
		#endregion
		public void InfoLoggerCB( string s)
		{
			string sTime = DateTime.Now.ToString("hh:mm:ss ");
		}
		public void InfoLogger( string s )
		{
			InfoLoggerCallback di = new InfoLoggerCallback( InfoLoggerCB );
			try
			{
				this.Invoke( di, new object[] { s } );
			}
			catch( Exception )
			{
				// der Fehler 'Invoke or BeginInvoke cannot be called on a control until the window
				// handle has been created' kommt immer mal wieder "während des Betriebs"
				// dann ist das Invoke noch nicht möglich. Also einfach die Exception ignorieren
			}
		}
		#endregion

		#region --------- further delegates --------------------------------------
		private delegate void ButtonManagerCallback();
		private delegate void HandleBootDataCallback( Order o, Boolean applOK );
		private delegate void InfoHandlerCallback( string s );
		private delegate void ReceiveBootDataCallback( Order o );
		#endregion

		#region --------- ScanActivedevices --------------------------------------
		/// <summary>
		/// Probes row 0 now. ScanTimer then moves to the next row every 500 ms, but only after
		/// Timer_WaitLoader has stopped for the current row.
		/// </summary>
		private void ScanActiveDevices( )
		{
			prgStat = PRGSTAT_SEARCHING_ACTIVE;
			ScanningIndex = 0;
			ScanningActive = true;
            
            ScanTimer.Enabled = true;
			OpenConnection( ScanningIndex );

			
		}
		private void ClearDeviceInfo()
		{
            this.lbPortList.SelectedIndex = -1;
			dgv.ClearSelection();
			DevPicPath = "no_connection";
		}

        #region --------- Close Connection ---------------------------------------
        /// <summary>
        /// Does nothing when no row is current, no connection or portDes is set, or the connection
        /// is already closing. It stops a running boot action first, and drops the connection even
        /// if Close throws.
        /// </summary>
        private void CloseConnection()
		{
			if( this.pl == null ) return;
			if( this.pl.con != null &&
				this.pl.portDes != null &&
				!this.pl.con.isClosing )
			{
				Base.WriteLine("Close Connection from ");
				if (this.LoadingIsActive)
				{
					this.LoadingIsActive = false;
					this.bf.StopBootAction();
				}
				SetWaitLoader( false );
				try 
				{
					this.pl.con.Close();
				}
				catch (Exception) { }
				pl.con = null;
				LoaderIsActive = false;
				ClearDeviceInfo();
				ManageButtons();
			}
		}
		#endregion extra CheckConnection
		
        /// <summary>
        /// Closes the connection before clearing the list, because the connection belongs to a
        /// PortList item that is about to go away.
        /// </summary>
        private void ScanAllPorts()
		{
			CloseConnection();
			PortManager.GetAllDeviceClasses();
			bsPortList.Clear();
			PortManager.GetDevices( bsPortList );

			ClearDeviceInfo();
			
			numbRows = bsPortList.Count;

            // For example, with 3 rows and a header 25 px high, the height is 239 + 3*82 + 25 + 4
            // = 514.
            ClientSize = new System.Drawing.Size(dgv.Size.Width  + dgv.Location.X + 4,
                                                  dgv.Location.Y + numbRows * dgv.RowTemplate.Height + dgv.ColumnHeadersHeight + 4);

			ManageButtons();

            doScanDevices = true;
		}

        /// <summary>
        /// When the application magic is 0xD014, a copy of the reply is kept and an EEPROM read is
        /// sent, and HandleBootData waits for that answer. Any other value is handled at once with
        /// applOK true.
        /// </summary>
        private void ReceiveBootData(Order o)
		{
			// Replies always carry a three-byte header, whatever HeadLen a device answered before.
			AppMagixNumber = o.GetWord( 3 + 10 );
			if( AppMagixNumber == 0xD014 )
			{
                lastHandleBootData = new Order(o.Buf);
                ReadLapCounterApplIndicator();
				return;
			}
			HandleBootData( o, true );
		}
		/// <summary>
		/// Reply layout behind the header: serial at +0 (4 bytes), ccbID at +5, device magic at +6,
		/// application magic at +10, minor version at +12 and major version at +13. The row is
		/// filled only when the device magic is known and RBF versions exist for it.
		/// </summary>
		private void HandleBootData(Order o, Boolean applOK)
		{
			const byte I2C = 20;
			const byte USB = 40;
			
			Boolean isCont;
			
			// Resets to 3 before parsing. The ccbID switch below then sets the length for later
			// orders: 20 gives 3, 40 gives 4, and any other value keeps 3.
			pl.HeadLen = 3;

			DevAppMagixNumber = o.GetWord(pl.HeadLen + 6);
			pl.rd = RalvorixDeviceList.GetRalvorixDevice( DevAppMagixNumber );
			if( pl.rd != null && RbfManager.GetNumbVersions( DevAppMagixNumber ) > 0 )
			{
				if( Timer_WaitLoader.Enabled ) SetWaitLoader(false);	// nur wenn das Board auf das wir warten aktiv sein sollte
				
				Base.WriteLine("HandleBootData");
				DevSerialNumber = o.GetLong( pl.HeadLen );
				pl.devSerialNumber = DevSerialNumber;
				LoaderIsActive = DevSerialNumber != 0xffffffff;
				int ccbID = o.GetByte( pl.HeadLen + 5 );
				
				DevPicPath = pl.rd.DevPicName;
			
				// Base.rm looks up resources by name without the extension.
				if( DevPicPath.EndsWith(".jpg") )
					DevPicPath = DevPicPath.Substring(0,DevPicPath.Length-4);
				
				pl.appName = pl.rd.DevAppName;
				pl.picPath = DevPicPath;
				pl.picImage = (System.Drawing.Bitmap)Base.rm.GetObject( DevPicPath );
				
				ChangeRowColor( ScanningIndex, ROWCOLOR_FOUND );
			
				// wenn mal essel Fehler auftrat, aber kein Boot-Constband und keine Applikation vorhanden
				AppMagixNumber = o.GetWord(pl.HeadLen + 10);
				// A failed EEPROM check counts as "no application". The version bytes are then not
				// read, so MajorVersion and MinorVersion keep their earlier values.
				if( applOK == false )
					AppMagixNumber = 0xFFFF;
				if( AppMagixNumber != 0xFFFF )
				{
					pl.MajorVersion   = o.GetByte(pl.HeadLen + 13);
					pl.MinorVersion   = o.GetByte(pl.HeadLen + 12);
					// Not done during a scan or straight after a finished load, so the
					// LoadingFinished text stays visible.
					if( !ScanningActive && prgStat != PRGSTAT_LOADING_FINISHED )
                        prgStat = PRGSTAT_READY_FOR_UPDATE;
				}
			
				// The version is combined as major*256+minor: version 2.3 gives 515.
				pl.rbfDescription = RbfManager.GetLastVersion( DevAppMagixNumber, pl.MajorVersion*256 + pl.MinorVersion );
			
					// lokale kurzschlißssige Auswahlvariable
				if( vsb != null && vsb.PortName.Equals(pl.PortName))
				{
					// Die Versionsauswahl muss nach einem vorhandenen Treffer ausgeführt werden,
					// weil dann erst die entsprechende Auswahlliste existiert.
					// Die Reihenfolge/Gültigkeit der Beschreibungstexte ist auschlaggebend, deshalb
					// die Wahlbox auch nur zulässig ist, wenn alle Schnittstellen gescannt sind
					pl.rbfDescription = vsb.Description;
				}
            
		        dgv.Refresh();
            
        
				switch ( ccbID ) 
				{
					case I2C:
						pl.HeadLen = 3;
						break;
					case USB:
						pl.HeadLen = 4;
						break;
					default:
						break;
				}
				ManageButtons();
			}
			
			// The order goes back to the pool whether or not the device was known, and o is not
			// read after this.
			OrderPool.FreeOrder(o);
			
			// Resume only when the same physical device answers, an abort point exists and the
			// user allows automatic continuation.
			isCont = (DevAppMagixNumber == ContDevAppMagixNumber) && (DevSerialNumber == ContDevSerialNumber) &&
				     (bf.ContMarker > 0) && AutoContinue.Checked;
			
			bf.SaveUserPara = SaveUserPara.Checked;

			// The checks run in this order: a confirmed new load, then a resume, then an automatic
			// application start.
			if( doStartLoading )
			{
				if( AppMagixNumber == 0xFFFF )
				{
					SaveUserPara.Checked = false;
					bf.SaveUserPara = SaveUserPara.Checked;
					Base.WriteLine("Save User Para --> FALSE weil keine Applikation vorhanden");
				}
				
				// A result of 1 confirms the load. The device identity is stored for a later
				// resume, and loading starts at chunk 0.
				InfoBox  ibox = new InfoBox( pl );
				ibox.ShowDialog();
				if( ibox.Result == 1 )
				{
					ContDevSerialNumber  = DevSerialNumber;
					ContDevAppMagixNumber = DevAppMagixNumber;
					ContSaveUserPara = SaveUserPara.Checked;
					StartLoading( 0 );
				}
				else doStartLoading = false;
			}
			else
			if( isCont && bf.ContMarker > 0  )
			{
				// Stopping the scan keeps ScanTimer from moving on to another port during the
				// resumed load.
				ScanningActive = false;
				SaveUserPara.Checked = ContSaveUserPara;
				bf.SaveUserPara = SaveUserPara.Checked;
				Base.WriteLine("CONTINUE AT " + bf.ContMarker);
				StartLoading( bf.ContMarker );
			}	
			else
			if( AutoStart.Checked && doStartDevice )
			{
				// Cleared even without a connection, so the start request does not carry over to a
				// later reply.
				doStartDevice = false;
				if( pl.con != null )
				{
					pl.con.Transmit(OrderPool.NewOrder(BootFormat.STARTAPPLICATION, pl.HeadLen) );
					Base.WriteLine("Gerät wird automatisch gestartet");
				}
			}
		}
		
		
		/// <summary>
		/// Asks for 2 bytes at EEPROM address 0. The answer is handled in the READ_EEP branch of
		/// RxHandler.
		/// </summary>
		private void ReadLapCounterApplIndicator()
		{
			Order o = OrderPool.NewOrder( BootFormat.READ_EEP, pl.HeadLen );
			o.AddWord( 0 );					// address
			o.AddWord( 2 );					// length
			pl.con.Transmit( o );
			OrderPool.FreeOrder( o );
		}	
		/// <summary>
		/// Registered with AddRxHandler on each connection and reaches the UI only through Invoke.
		/// Byte 2 holds the order type, and bit 0x80 marks the replies that are handled here.
		/// </summary>
		public void RxHandler( Order o )
		{
			byte orderType = o.GetByte( 2 );
#region --------- do not return ---------------
			if( (orderType & 0x80) == 0 )
			{
				// normales Telegramm also nichts tun was den Upgrader messen würde
			}
			else
#endregion
			{
				// For example, 0x83 & ~0x80 gives 3, which is SECCLOCK.
				switch( orderType & ~0x80 )
				{
					case SECCLOCK:
						Base.WriteLine("LapCounter Sekundentelegramm");
						OrderPool.FreeOrder(o);
						return;
					case BootFormat.GETBOOTDATA:
						ReceiveBootDataCallback   bootData = new ReceiveBootDataCallback( ReceiveBootData );
						// Invoke is synchronous, so the receiving side waits while ReceiveBootData
						// runs, including while the InfoBox dialog in HandleBootData is open.
						this.Invoke( bootData, new object[] { o  } );              
						return;
				}
				
				if( !LoadingIsActive &&
					( orderType & ~0x80 ) == BootFormat.READ_EEP )
				{
					// A 107 reply arriving while no load runs answers ReadLapCounterApplIndicator.
					// Only its byte at 3+5, EEPROM[1] behind the three-byte header (20 means
					// application OK), is used. The boot data processed is the copy kept in
					// lastHandleBootData.
					Boolean  apllOK = o.GetByte(3 + 5) == 20;
					HandleBootDataCallback     bootData = new HandleBootDataCallback( HandleBootData );
					this.Invoke( bootData, new object[] { lastHandleBootData, apllOK  } );
					OrderPool.FreeOrder( o );	// recycle
				}
				else
				{
					if( bf != null ) bf.HandleBootAck(o);			// handle ein Order der im Downloadzustand empfangen wird
					else OrderPool.FreeOrder( o );	// recycle; HandleBootAck gives o back itself
				}
			}
		}

		#endregion

		#region --------- private void ManageButtons ---------------------------------
		/// <summary>
		/// Must run on the UI thread; other threads reach it through Invoke. It sets the progress
		/// bar to 0 on every call. The LOADING_FINISHED case sets SaveUserPara again and needs bf.
		/// </summary>
		private void ManageButtons()
		{
			Boolean eb = buttonSearch.Enabled;
			
			pbAction.Value = 0;

            buttonSearch.Enabled = !LoadingIsActive && !ScanningActive;
			
            dgv.Enabled = !LoadingIsActive && !ScanningActive;
			dgv.ClearSelection();
			
			switch( prgStat )
			{
				case PRGSTAT_START:
					SetInfo("StartInfo");
					break;
				case PRGSTAT_SEARCHING_ACTIVE:
					SetInfo("SearchingActive");
					break;
				case PRGSTAT_SEARCHING_FINISHED:
					SetInfo("SearchingFinished");
					break;
				case PRGSTAT_WAIT_DEVICE:
					SetInfo("WaitDevice");
					break;
				case PRGSTAT_READY_FOR_UPDATE:
					SetInfo("ReadyForUpdate");
					break;
				case PRGSTAT_LOADING_ACTIVE:
					SetInfo("LoadingActive");
					break;
				case PRGSTAT_LOADING_FINISHED:
					SetInfo("LoadingFinished");
					SaveUserPara.Checked = true;
					bf.SaveUserPara = SaveUserPara.Checked;
					break;
				case PRGSTAT_LOADING_ABORTED:
					SetInfo("LoadingAborted");
					break;
				case PRGSTAT_LOADING_CONTINUED:
					SetInfo("LoadingContinued");
					break;
				default:
					break;
			}
		}
		#endregion
		/// <summary>
		/// Enabling the timer also resets the poll count.
		/// </summary>
		private void SetWaitLoader( Boolean state )
		{
			Timer_WaitLoader.Enabled = state;
			if(state) WaitLoaderCnt = 0;
		}	
		private void Timer_WaitLoader_Tick(object sender, EventArgs e)
		{
			// During a scan, five unanswered polls mark the row empty and stop polling, which lets
			// ScanTimer_Tick move on.
			if( ScanningActive && WaitLoaderCnt >= MAX_SCAN_CHECK  )
			{
				SetWaitLoader(false);
				ChangeRowColor( ScanningIndex, ROWCOLOR_EMPTY );
			}
			else
			{
				if( pl.con == null )
				{
					SetWaitLoader(false);
					return;
				}

				// The post-increment compares before it counts, so this is true once per
				// SetWaitLoader(true), on the sixth tick. Outside a scan, polling goes on after
				// that with the WaitDevice text.
				if( WaitLoaderCnt++ == 5 )
				{
					prgStat = PRGSTAT_WAIT_DEVICE;
				    ManageButtons();
				}

				try
				{
					pl.con.Transmit( OrderPool.NewOrder( BootFormat.GETBOOTDATA, pl.HeadLen ) );
				}
				catch( Exception exc ) 
				{ 
					Base.WriteLine( "Timer_WaitLoader_Tick " + exc );
				
			    	SetWaitLoader(false);
				}
			}
		}
		/// <summary>
		/// Closes the port and stops any load before the form goes away. Errors are only logged, so
		/// closing goes on.
		/// </summary>
		private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			Base.WriteLine("FormClosing");
			try
			{
				CloseConnection();
				if( bf != null ) bf.Dispose();
			}
			catch( Exception )
			{
				Base.WriteLine("Exception during FormClosing");
			}
		}
		

		#region --------- OpenConnection -----------------------------------------
		/// <summary>
		/// Returns when the list is empty. The hidden lbPortList turns the row index into its
		/// PortList item.
		/// </summary>
		private void OpenConnection( int index )
		{
			Base.WriteLine("OpenConnection "+index);

			if (lbPortList.Items.Count == 0)
				return;

			CloseConnection();
            
            lbPortList.SelectedIndex = index;
       		pl = (PortList)lbPortList.SelectedItem;
			
			
            try
            {
				// The first three characters of Description choose the connection type. A shorter
				// text, an unknown type or a port that does not open throws; the connection is then
				// closed again below.
				if (pl.Description.Substring(0,3) == "COM")
					pl.con = new ComConnection(pl.PortName);
            
				if (pl.Description.Substring(0,3) == "USB")
					pl.con = new UsbConnection(pl.PortName);
				if (pl.Description.Substring(0,3) == "HID")
					pl.con = new HidConnection(pl.PortName, pl.description);
            
				// The receive handler is added before Open so that the first reply is not missed.
				// Polling starts only after STARTBOOTLOADER has been sent.
				pl.con.AddRxHandler(new Connection.ReadHandler(RxHandler));
				pl.con.Open();
				ManageButtons();

				pl.con.Transmit(OrderPool.NewOrder(STARTBOOTLOADER, pl.HeadLen ));
				SetWaitLoader(true);
            }
            catch (Exception) { CloseConnection(); }

		}
		#endregion
		#region --------- dgDeviceList_CellClick ------------------------------------
		private void dgDeviceList_CellClick(object sender, DataGridViewCellEventArgs e)
		{
			if( e.RowIndex < 0 ) return;
			// Only one port is connected at a time: close the one used before.
			if (!LoadingIsActive) CloseConnection();

			// die Nummer der gerade angewählten Schnittstelle
			lbPortList.SelectedIndex = e.RowIndex;
			
			// rbfDescription und DevSerialNumber und AppMagic ist möglicherweise schon vorhanden
			
			// pl wird auch in anderen Funktionen gebraucht das ist der PortList.Element
			pl = (PortList) lbPortList.SelectedItem;
			
			// Opens the row's port. The load itself waits for boot data and the InfoBox
			// confirmation, and it is requested only when the port opened and getAction is 1.
			if (e.ColumnIndex == COL_ACTION_BUTTON && !LoadingIsActive)
			{
				prgStat = PRGSTAT_SELECT_ROW;
				ScanningIndex = e.RowIndex;
				OpenConnection( e.RowIndex );
				if( pl.con != null && pl.getAction == 1 /* UPDATE */ )
				{
				    doStartLoading = true;
				}
			}
			else
			
			// Klick in die Spalte Neue Version
			if( e.ColumnIndex == COL_VERSION_BUTTON && !LoadingIsActive)
			{
				// Uses pl.rbfDescription, which an earlier HandleBootData set for a known device.
				vsb = new VersionSelectionBox( pl, RbfManager.RbfFiles, pl.rbfDescription.strAppVersion );

			    LockDeviceChange = true;
				vsb.ShowDialog();

				if( vsb.Result == 1 )
				{
					pl.rbfDescription = vsb.Description;
					dgv.Refresh();
				}
				else vsb = null;
				LockDeviceChange = false;
			}
		}
		
		#endregion
		#region --------- ScanTimer_Tick ------------------------------------------
		/// <summary>
		/// Moves to the next row only after Timer_WaitLoader has stopped, either because boot data
		/// arrived or because the poll limit was reached. After the last row the connection is
		/// closed and the scan ends.
		/// </summary>
		private void ScanTimer_Tick(object sender, EventArgs e)
		{			
			Base.WriteLine("ScanTimer");
			if( !this.ScanningActive )
			{
				this.ScanTimer.Enabled = false;
			}
			else
			{	
				// Schnittstelle scannen
				if( !Timer_WaitLoader.Enabled )
				{
					this.ScanningIndex++;
					if ( ScanningIndex >= lbPortList.Items.Count) 
					{
						
                        ScanTimer.Enabled = false;
						ScanningActive = false;
						// es muss noch eine Verbindung aufgebaut sein, weil die Polling-Liste noch aktiv ist
						CloseConnection();

						prgStat = PRGSTAT_SEARCHING_FINISHED;

						// The tick already runs on the UI thread, so Invoke calls ManageButtons
						// directly.
						this.Invoke( new ButtonManagerCallback( ManageButtons ) );
					}
					else
					{
						ChangeRowColor( this.ScanningIndex , ROWCOLOR_LOADING );
						OpenConnection(ScanningIndex);
					}
				}
			}
		}
		#endregion ScanTimer_Tick
		#region --------- ChangeRowColor -------------------------------------------
		/// <summary>
		/// The empty catch ignores a row index outside the grid, such as -1 or a row from a list
		/// that was just cleared.
		/// </summary>
		private void ChangeRowColor(int row, Color color)
		{
            try
            {
				for (int i = 0; i < dgv.Rows[row].Cells.Count; ++i)
				{
					dgv.Rows[row].Cells[i].Style.BackColor = color;
				}
            }
            catch { }
		}
#endregion ChangeRowColor
		
		
		#region --------- Schnittstelle suchen Button ----------------------------
		/// <summary>
		/// Rebuilds the port list, starts probing at row 0, then redraws the buttons.
		/// </summary>
		private void buttonSearch_Click(object sender, EventArgs e)
		{
            ScanAllPorts();
			ScanActiveDevices();
			ManageButtons();
		}
		#endregion

        #region --------- StartLoading -----------------------------------------
        private void StartLoading(int iContAt)
		{
			// Scanning stops so that ScanTimer cannot open another port in the middle of a load.
			ScanTimer.Enabled = false;
			ScanningActive = false;
			doStartLoading = false;
			this.ChangeRowColor( ScanningIndex , ROWCOLOR_LOADING );
			bf.Set_RbfName( pl.rbfDescription.RbfPath );
			
			if( bf.Flag == 0 ) // RBF Daeiname ordentlich und schon scon fesdtsgelegt
			{
				// The bar counts chunks. A resume passes iContAt above 0, which is shown as
				// LoadingContinued.
				pbAction.Maximum = bf.ChunkCount;
				pbAction.Minimum = 0;
				pbAction.Value = 0;
				LoadingIsActive = true;
				
				if( iContAt <= 0 )
					prgStat = PRGSTAT_LOADING_ACTIVE;
				else
					prgStat = PRGSTAT_LOADING_CONTINUED;

				ManageButtons();

				bf.StartBootAction( pl.con, pl.HeadLen, iContAt);
			}
		}
		#endregion 
		#region --------- Timer_CheckLoader_Tick ----------------
		/// <summary>
		/// Runs every second. When bf.CheckLoading returns 2000 or more, the load is stopped and
		/// polling for the loader starts again, so the device's next boot data can resume the load
		/// through isCont.
		/// </summary>
		private void Timer_CheckLoader_Tick(object sender, EventArgs e)
		{
			if( bf == null || !this.LoadingIsActive) return;
			
			Int64 delta = bf.CheckLoading();
			if( delta < 2000 ) return;
			
			bf.StopBootAction();
			LoadingIsActive = false;
			
			Base.WriteLine("BootLoading aborted at ContMarker " + bf.ContMarker );
			ManageButtons();

			ClearDeviceInfo();
			SetWaitLoader(true);
		}
			
		#endregion
		
		/// <summary>
		/// Reads every visible text for the culture from ConfigManager. ManageButtons then loads
		/// the info RTF in the new language.
		/// </summary>
		private void SetCulture( string culture )
		{
			ConfigManager.SetCulture( culture  );

			SuspendLayout();

			buttonSearch.Text = ConfigManager.Text("buttonSearch.Text");
			this.toolTip1.SetToolTip( buttonSearch,
			                          ConfigManager.Text("buttonSearch.ToolTip") );
			
			SaveUserPara.Text = ConfigManager.Text("SaveUserPara.Text");
			AutoContinue.Text = ConfigManager.Text("AutoContinue.Text");
			AutoStart.Text    = ConfigManager.Text("AutoStart.Text");
			PortName.HeaderText    = ConfigManager.Text("Name");
			Description.HeaderText = ConfigManager.Text("Interface");
			AppName.HeaderText     = ConfigManager.Text("Device");
			Foto.HeaderText        = ConfigManager.Text("Picture");
			ActionIcon.HeaderText  = ConfigManager.Text("ActionIcon");
			Action.HeaderText      = ConfigManager.Text("Action");

			ResumeLayout();
	
			dgv.Refresh();
			ManageButtons();
		}
		private void buttonEN_Click(object sender, EventArgs e)
		{
			SetCulture( "en" );
		}
		private void buttonDE_Click(object sender, EventArgs e)
		{
			SetCulture( "de" );
		}
		private void SectrectKey1_Click(object sender, EventArgs e)
		{
			Base.WriteLine("SecretKey 1");
			buttonSearch.Size = new System.Drawing.Size(buttonSearch.Size.Width,53);		
		}
		private void SecretKey2_Click(object sender, EventArgs e)
		{
			Base.WriteLine("SecretKey 2");
		}

		private void SaveUserPara_CheckedChanged(object sender, EventArgs e)
		{
			// Keeps bf in step with the checkbox. HandleBootData and ManageButtons also change the
			// checkbox in code, which calls this too.
			bf.SaveUserPara = SaveUserPara.Checked;
		}

		private void rtb_Click(object sender, EventArgs e)
		{
			bpParam.Select();	// damit nach dem Klcik in die Message Fenster der Focus weg vom Button "STOP" ist
		}
		/// <summary>
		/// Runs every second. While a load runs or the version dialog is open, it leaves the
		/// request pending and checks again on the next tick. After one rescan it turns itself off
		/// until WM_DEVICECHANGE enables it again.
		/// </summary>
		private void ScanPortsTimer_Tick(object sender, EventArgs e)
		{
			Base.WriteLine("ScanPortsTimer");
			if( doScanDevices && !LoadingIsActive && !this.LockDeviceChange )
			{
				prgStat = PRGSTAT_START;
				buttonSearch_Click(null, null);
				doScanDevices = false;
				this.ScanPortsTimer.Enabled = false;
			}
		}
	}
}
