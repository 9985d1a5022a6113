/*
 * Drives the Fiddler proxy engine from a Windows Forms window to record web traffic, show it, and
 * save it as a session archive. Starting a capture launches the proxy and subscribes to its
 * request and response events. Those handlers run off the UI thread and post addUISession and
 * finishUISession back through BeginInvoke. The list view is the only store of captured sessions:
 * each row's Tag holds its Session, and the cleanup timer, Delete key, Clear button and Save all
 * read or prune those rows. Save masks cookies, credentials, request bodies and media bodies
 * according to the option boxes before writing the archive. The screenshot and comment buttons
 * build synthetic sessions that enter the list the same way.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Fiddler;
using System.IO;

// ReSharper disable once CheckNamespace
namespace FiddlerCap2
{
	public class frmMain : Form
	{
		/// <summary>
		/// Milliseconds per minute; multiplied by the minutes box to get the cleanup interval, so
		/// 10 minutes gives 600000 ms.
		/// </summary>
		private const int MS_PER_MIN = 60000;
		/// <summary>
		/// Signature shared by addUISession and finishUISession so that proxy threads can post them
		/// to the UI thread with BeginInvoke.
		/// </summary>
		internal delegate void updateUIDelegate(Session oSession);

		private System.ComponentModel.IContainer components = null;
		private MenuStrip mnusMain;
		private ToolStripMenuItem fileToolStripMenuItem;
		private ToolStripMenuItem miFileExit;
		private ToolStripMenuItem toolsToolStripMenuItem;
		private ToolStripMenuItem miToolsClearCookies;
		private ToolStripMenuItem miToolsClearCache;
		private ToolStripSeparator toolStripMenuItem2;
		private ToolStripMenuItem miToolsWinINETOptions;
		private ToolStripMenuItem mnuHelp;
		private ToolStripMenuItem miHelpFeedback;
		private ToolStripSeparator toolStripMenuItem1;
		private ToolStripMenuItem miHelpAbout;
		private StatusStrip sbMain;
		private GroupBox gbCapture;
		private Button btnStartCapture;
		private Button btnStopCapture;
		private Button btnSave;
		private GroupBox gbTools;
		private Button btnClearCapture;
		private Button btnClearCookies;
		private Button btnClearCache;
		private GroupBox gbCaptureOptions;
		private CheckBox cbStorePII;
		private CheckBox cbStoreBinaries;
		private CheckBox cbDecryptHTTPS;
		private ToolStripStatusLabel sblStatus;
		private NumericUpDown txtMinutes;
		private Label lblMinutes;
		private Label lblDiscard;
		private Label lblCapCount;
		private Panel pnlControls;
		private ListView lvSessions;
		private ColumnHeader colID;
		private ColumnHeader colResult;
		private ColumnHeader colProtocol;
		private ColumnHeader colHost;
		private ColumnHeader colURLPath;
		private CheckBox cbShowDetails;
		private SaveFileDialog dlgSaveZip;
		private ToolStripMenuItem miHelpGetHelp;
		private Button btnAddScreenshot;
		private Button btnFlag;

		/// <summary>
		/// Set whenever a session row is added and cleared only after an archive is written
		/// successfully; FormClosing reads it to decide whether to offer saving.
		/// </summary>
		private bool isDirty;
		private bool isClosing;

		/// <summary>
		/// Records whether this run trusted the root certificate. Together with
		/// bCreatedRootCertificate it decides whether generated certificates are removed on close,
		/// so a certificate that already existed and was trusted before this run is left in place.
		/// </summary>
		private bool bTrustedRootCert;
		private bool bCreatedRootCertificate;

		/// <summary>
		/// Localized HTML returned as the body of any request whose URI contains the capture's own
		/// host name; loaded once in the constructor.
		/// </summary>
		private readonly string m_sFirstPageInstructions;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds every control, applies the localized resources and wires each event handler.
		/// Layout stays suspended until all controls are in place. The defaults matter elsewhere:
		/// the minutes box accepts 1 to 6000 and starts at 10, personal data is stored by default,
		/// and the save dialog appends the saz extension.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
			this.mnusMain = new MenuStrip();
			this.fileToolStripMenuItem = new ToolStripMenuItem();
			this.miFileExit = new ToolStripMenuItem();
			this.toolsToolStripMenuItem = new ToolStripMenuItem();
			this.miToolsClearCookies = new ToolStripMenuItem();
			this.miToolsClearCache = new ToolStripMenuItem();
			this.toolStripMenuItem2 = new ToolStripSeparator();
			this.miToolsWinINETOptions = new ToolStripMenuItem();
			this.mnuHelp = new ToolStripMenuItem();
			this.miHelpGetHelp = new ToolStripMenuItem();
			this.miHelpFeedback = new ToolStripMenuItem();
			this.toolStripMenuItem1 = new ToolStripSeparator();
			this.miHelpAbout = new ToolStripMenuItem();
			this.sbMain = new StatusStrip();
			this.sblStatus = new ToolStripStatusLabel();
			this.gbCapture = new GroupBox();
			this.btnStartCapture = new Button();
			this.btnStopCapture = new Button();
			this.btnSave = new Button();
			this.gbTools = new GroupBox();
			this.btnFlag = new Button();
			this.btnAddScreenshot = new Button();
			this.btnClearCapture = new Button();
			this.btnClearCookies = new Button();
			this.btnClearCache = new Button();
			this.gbCaptureOptions = new GroupBox();
			this.lblMinutes = new Label();
			this.lblDiscard = new Label();
			this.txtMinutes = new NumericUpDown();
			this.cbStorePII = new CheckBox();
			this.cbStoreBinaries = new CheckBox();
			this.cbDecryptHTTPS = new CheckBox();
			this.lblCapCount = new Label();
			this.pnlControls = new Panel();
			this.cbShowDetails = new CheckBox();
			this.lvSessions = new ListView();
			this.colID = new ColumnHeader();
			this.colResult = new ColumnHeader();
			this.colProtocol = new ColumnHeader();
			this.colHost = new ColumnHeader();
			this.colURLPath = new ColumnHeader();
			this.dlgSaveZip = new SaveFileDialog();
			this.mnusMain.SuspendLayout();
			this.sbMain.SuspendLayout();
			this.gbCapture.SuspendLayout();
			this.gbTools.SuspendLayout();
			this.gbCaptureOptions.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.txtMinutes)).BeginInit();
			this.pnlControls.SuspendLayout();
			this.SuspendLayout();

			this.mnusMain.Items.AddRange(new ToolStripItem[] {
				this.fileToolStripMenuItem,
				this.toolsToolStripMenuItem,
				this.mnuHelp});
			resources.ApplyResources(this.mnusMain, "mnusMain");
			this.mnusMain.Name = "mnusMain";
			this.mnusMain.RenderMode = ToolStripRenderMode.System;

			this.fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				this.miFileExit});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			resources.ApplyResources(this.fileToolStripMenuItem, "fileToolStripMenuItem");

			this.miFileExit.Name = "miFileExit";
			resources.ApplyResources(this.miFileExit, "miFileExit");
			this.miFileExit.Click += new EventHandler(this.miFileExit_Click);

			this.toolsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				this.miToolsClearCookies,
				this.miToolsClearCache,
				this.toolStripMenuItem2,
				this.miToolsWinINETOptions});
			this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
			resources.ApplyResources(this.toolsToolStripMenuItem, "toolsToolStripMenuItem");

			this.miToolsClearCookies.Name = "miToolsClearCookies";
			resources.ApplyResources(this.miToolsClearCookies, "miToolsClearCookies");
			this.miToolsClearCookies.Click += new EventHandler(this.miToolsClearCookies_Click);

			this.miToolsClearCache.Name = "miToolsClearCache";
			resources.ApplyResources(this.miToolsClearCache, "miToolsClearCache");
			this.miToolsClearCache.Click += new EventHandler(this.miToolsClearCache_Click);

			this.toolStripMenuItem2.Name = "toolStripMenuItem2";
			resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");

			this.miToolsWinINETOptions.Name = "miToolsWinINETOptions";
			resources.ApplyResources(this.miToolsWinINETOptions, "miToolsWinINETOptions");
			this.miToolsWinINETOptions.Click += new EventHandler(this.miToolsWinINETOptions_Click);

			this.mnuHelp.DropDownItems.AddRange(new ToolStripItem[] {
				this.miHelpGetHelp,
				this.miHelpFeedback,
				this.toolStripMenuItem1,
				this.miHelpAbout});
			this.mnuHelp.Name = "mnuHelp";
			resources.ApplyResources(this.mnuHelp, "mnuHelp");

			this.miHelpGetHelp.Name = "miHelpGetHelp";
			resources.ApplyResources(this.miHelpGetHelp, "miHelpGetHelp");
			this.miHelpGetHelp.Click += new EventHandler(this.miHelpGetHelp_Click);

			this.miHelpFeedback.Name = "miHelpFeedback";
			resources.ApplyResources(this.miHelpFeedback, "miHelpFeedback");
			this.miHelpFeedback.Click += new EventHandler(this.miHelpFeedback_Click);

			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");

			this.miHelpAbout.Name = "miHelpAbout";
			resources.ApplyResources(this.miHelpAbout, "miHelpAbout");
			this.miHelpAbout.Click += new EventHandler(this.miHelpAbout_Click);

			this.sbMain.Items.AddRange(new ToolStripItem[] {
				this.sblStatus});
			resources.ApplyResources(this.sbMain, "sbMain");
			this.sbMain.Name = "sbMain";
			this.sbMain.SizingGrip = false;

			this.sblStatus.Name = "sblStatus";
			resources.ApplyResources(this.sblStatus, "sblStatus");

			this.gbCapture.Controls.Add(this.btnStartCapture);
			this.gbCapture.Controls.Add(this.btnStopCapture);
			this.gbCapture.Controls.Add(this.btnSave);
			resources.ApplyResources(this.gbCapture, "gbCapture");
			this.gbCapture.Name = "gbCapture";
			this.gbCapture.TabStop = false;

			resources.ApplyResources(this.btnStartCapture, "btnStartCapture");
			this.btnStartCapture.Name = "btnStartCapture";
			this.btnStartCapture.UseVisualStyleBackColor = true;
			this.btnStartCapture.Click += new EventHandler(this.btnStartCapture_Click);

			resources.ApplyResources(this.btnStopCapture, "btnStopCapture");
			this.btnStopCapture.Name = "btnStopCapture";
			this.btnStopCapture.UseVisualStyleBackColor = true;
			this.btnStopCapture.Click += new EventHandler(this.btnStopCapture_Click);

			resources.ApplyResources(this.btnSave, "btnSave");
			this.btnSave.Name = "btnSave";
			this.btnSave.UseVisualStyleBackColor = true;
			this.btnSave.Click += new EventHandler(this.btnSave_Click);

			this.gbTools.Controls.Add(this.btnFlag);
			this.gbTools.Controls.Add(this.btnAddScreenshot);
			this.gbTools.Controls.Add(this.btnClearCapture);
			this.gbTools.Controls.Add(this.btnClearCookies);
			this.gbTools.Controls.Add(this.btnClearCache);
			resources.ApplyResources(this.gbTools, "gbTools");
			this.gbTools.Name = "gbTools";
			this.gbTools.TabStop = false;

			resources.ApplyResources(this.btnFlag, "btnFlag");
			this.btnFlag.Name = "btnFlag";
			this.btnFlag.UseVisualStyleBackColor = true;
			this.btnFlag.Click += new EventHandler(this.btnFlag_Click);

			resources.ApplyResources(this.btnAddScreenshot, "btnAddScreenshot");
			this.btnAddScreenshot.Name = "btnAddScreenshot";
			this.btnAddScreenshot.UseVisualStyleBackColor = true;
			this.btnAddScreenshot.Click += new EventHandler(this.btnAddScreenshot_Click);

			resources.ApplyResources(this.btnClearCapture, "btnClearCapture");
			this.btnClearCapture.Name = "btnClearCapture";
			this.btnClearCapture.UseVisualStyleBackColor = true;
			this.btnClearCapture.Click += new EventHandler(this.btnClearCapture_Click);

			resources.ApplyResources(this.btnClearCookies, "btnClearCookies");
			this.btnClearCookies.Name = "btnClearCookies";
			this.btnClearCookies.UseVisualStyleBackColor = true;
			this.btnClearCookies.Click += new EventHandler(this.btnClearCookies_Click);

			resources.ApplyResources(this.btnClearCache, "btnClearCache");
			this.btnClearCache.Name = "btnClearCache";
			this.btnClearCache.UseVisualStyleBackColor = true;
			this.btnClearCache.Click += new EventHandler(this.btnClearCache_Click);

			this.gbCaptureOptions.Controls.Add(this.lblMinutes);
			this.gbCaptureOptions.Controls.Add(this.lblDiscard);
			this.gbCaptureOptions.Controls.Add(this.txtMinutes);
			this.gbCaptureOptions.Controls.Add(this.cbStorePII);
			this.gbCaptureOptions.Controls.Add(this.cbStoreBinaries);
			this.gbCaptureOptions.Controls.Add(this.cbDecryptHTTPS);
			resources.ApplyResources(this.gbCaptureOptions, "gbCaptureOptions");
			this.gbCaptureOptions.Name = "gbCaptureOptions";
			this.gbCaptureOptions.TabStop = false;

			resources.ApplyResources(this.lblMinutes, "lblMinutes");
			this.lblMinutes.Name = "lblMinutes";

			resources.ApplyResources(this.lblDiscard, "lblDiscard");
			this.lblDiscard.Name = "lblDiscard";

			resources.ApplyResources(this.txtMinutes, "txtMinutes");
			this.txtMinutes.Maximum = new decimal(new int[] { 6000, 0, 0, 0 });
			this.txtMinutes.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.txtMinutes.Name = "txtMinutes";
			this.txtMinutes.Value = new decimal(new int[] { 10, 0, 0, 0 });
			this.txtMinutes.ValueChanged += new EventHandler(this.txtMinutes_ValueChanged);

			resources.ApplyResources(this.cbStorePII, "cbStorePII");
			this.cbStorePII.Checked = true;
			this.cbStorePII.CheckState = CheckState.Checked;
			this.cbStorePII.Name = "cbStorePII";
			this.cbStorePII.UseVisualStyleBackColor = true;

			resources.ApplyResources(this.cbStoreBinaries, "cbStoreBinaries");
			this.cbStoreBinaries.Name = "cbStoreBinaries";
			this.cbStoreBinaries.UseVisualStyleBackColor = true;

			resources.ApplyResources(this.cbDecryptHTTPS, "cbDecryptHTTPS");
			this.cbDecryptHTTPS.Name = "cbDecryptHTTPS";
			this.cbDecryptHTTPS.UseVisualStyleBackColor = true;
			this.cbDecryptHTTPS.CheckedChanged += new EventHandler(this.cbDecryptHTTPS_CheckedChanged);

			resources.ApplyResources(this.lblCapCount, "lblCapCount");
			this.lblCapCount.Name = "lblCapCount";

			this.pnlControls.Controls.Add(this.cbShowDetails);
			this.pnlControls.Controls.Add(this.gbCaptureOptions);
			this.pnlControls.Controls.Add(this.lblCapCount);
			this.pnlControls.Controls.Add(this.gbCapture);
			this.pnlControls.Controls.Add(this.gbTools);
			resources.ApplyResources(this.pnlControls, "pnlControls");
			this.pnlControls.Name = "pnlControls";

			resources.ApplyResources(this.cbShowDetails, "cbShowDetails");
			this.cbShowDetails.Name = "cbShowDetails";
			this.cbShowDetails.UseVisualStyleBackColor = true;
			this.cbShowDetails.CheckedChanged += new EventHandler(this.cbShowDetails_CheckedChanged);

			this.lvSessions.AllowColumnReorder = true;
			this.lvSessions.AutoArrange = false;
			this.lvSessions.Columns.AddRange(new ColumnHeader[] {
				this.colID,
				this.colResult,
				this.colProtocol,
				this.colHost,
				this.colURLPath});
			resources.ApplyResources(this.lvSessions, "lvSessions");
			this.lvSessions.FullRowSelect = true;
			this.lvSessions.Name = "lvSessions";
			this.lvSessions.ShowGroups = false;
			this.lvSessions.UseCompatibleStateImageBehavior = false;
			this.lvSessions.View = View.Details;
			this.lvSessions.KeyDown += new KeyEventHandler(this.lvSessions_KeyDown);

			resources.ApplyResources(this.colID, "colID");
			resources.ApplyResources(this.colResult, "colResult");
			resources.ApplyResources(this.colProtocol, "colProtocol");
			resources.ApplyResources(this.colHost, "colHost");
			resources.ApplyResources(this.colURLPath, "colURLPath");

			this.dlgSaveZip.DefaultExt = "saz";
			resources.ApplyResources(this.dlgSaveZip, "dlgSaveZip");

			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.lvSessions);
			this.Controls.Add(this.pnlControls);
			this.Controls.Add(this.sbMain);
			this.Controls.Add(this.mnusMain);
			this.DoubleBuffered = true;
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MainMenuStrip = this.mnusMain;
			this.MaximizeBox = false;
			this.Name = "frmMain";
			this.SizeGripStyle = SizeGripStyle.Hide;
			this.FormClosing += new FormClosingEventHandler(this.frmMain_FormClosing);
			this.mnusMain.ResumeLayout(false);
			this.mnusMain.PerformLayout();
			this.sbMain.ResumeLayout(false);
			this.sbMain.PerformLayout();
			this.gbCapture.ResumeLayout(false);
			this.gbTools.ResumeLayout(false);
			this.gbCaptureOptions.ResumeLayout(false);
			this.gbCaptureOptions.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.txtMinutes)).EndInit();
			this.pnlControls.ResumeLayout(false);
			this.pnlControls.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Builds the form, hooks the cleanup tick and enables AES for session archives, so that
		/// password-protected saves are encrypted with AES.
		/// </summary>
		public frmMain()
		{
			InitializeComponent();
			oCleanupTimer.Tick += new EventHandler(oCleanupTimer_Tick);

            m_sFirstPageInstructions = LOCSTRINGS.Resources.HTML_FIRSTPAGE_INSTRUCTIONS;
            Fiddler.CONFIG.bUseAESForSAZ = true;
        }

        /// <summary>
        /// Prunes completed sessions older than the minutes setting. For example, with 10 minutes
        /// at 12:30 the cutoff is 12:20: a session whose server response finished at 12:15 is
        /// removed, while a session still in progress is kept whatever its age.
        /// </summary>
        private void oCleanupTimer_Tick(object sender, EventArgs e)
        {
            sblStatus.Text = "Expiring sessions at: " + DateTime.Now.ToString();
            // Minutes are converted to seconds, so 10 becomes 600 seconds subtracted from now.
            DateTime dtExpiry = DateTime.Now.Subtract(new TimeSpan(0, 0, 60 * (int)txtMinutes.Value));
            // Suppresses redrawing while possibly many rows are removed; paired with EndUpdate
            // below.
            lvSessions.BeginUpdate();
            foreach (ListViewItem li in lvSessions.Items)
            {
                var oSess = (Session)li.Tag;
                // If the session is completed, and the DoneResponse was before our cutoff, discard
                if ((oSess.state >= SessionStates.Done) && (oSess.Timers.ServerDoneResponse < dtExpiry))
                {
                    li.Remove();
                }
            }
            lvSessions.EndUpdate();
            // Refreshes the visible count after pruning.
            lblCapCount.Text = String.Format(LOCSTRINGS.Resources.MAIN_CAPTURECOUNT, lvSessions.Items.Count);
        }

        private void miHelpGetHelp_Click(object sender, EventArgs e)
        {
            Utilities.LaunchHyperlink("http://www.webrecorder.example/");
        }

        private void miHelpAbout_Click(object sender, EventArgs e)
        {
            // Collects garbage first so that the memory figures shown reflect memory still in use.
            GC.Collect();
            // Memory figures use integer division by 1048576, so 157286400 bytes shows as 150.00;
            // a pointer size of 8 bytes reports 64-bit.
            MessageBox.Show(String.Format(@"FiddlerCap Web Recorder ({0})
{1}

{2}, VM: {3:N2}mb, WS: {4:N2}mb

{5}
©2003-2011 Jordan Blake. All rights reserved.
See https://www.webrecorder.example/r/?id=credits for more information.",
string.Format("v{0}", Application.ProductVersion),
FiddlerApplication.GetVersionString(),
System.IntPtr.Size == 8 ? "64-bit" : "32-bit",
Process.GetCurrentProcess().PagedMemorySize64 / 1048576,
Process.GetCurrentProcess().WorkingSet64 / 1048576,
LOCSTRINGS.Resources.ABOUTBOX_TRANSLATORNAME), "About FiddlerCap", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void miFileExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Starts the proxy on port 8889, registered as the system proxy, with HTTPS decryption
        /// taken from the checkbox at this moment. The decrypt box is disabled while capturing
        /// because the choice is fixed at startup. The cleanup timer then fires every N minutes.
        /// </summary>
        private void btnStartCapture_Click(object sender, EventArgs e)
        {
            // Server certificate errors are not ignored during this capture.
            CONFIG.IgnoreServerCertErrors = false;
            FiddlerApplication.Startup(8889, true, cbDecryptHTTPS.Checked);

            FiddlerApplication.BeforeRequest += new SessionStateHandler(FiddlerApplication_BeforeRequest);
            FiddlerApplication.BeforeResponse += new SessionStateHandler(FiddlerApplication_BeforeResponse);

            btnStopCapture.Enabled = btnClearCapture.Enabled = true;
            btnStartCapture.Enabled = cbDecryptHTTPS.Enabled = false;

            // The welcome page's host is answered locally by FiddlerApplication_BeforeRequest with
            // the instructions HTML, so no real server is contacted.
            Utilities.LaunchHyperlink("http://fiddlercap.fiddler:8889/WelcomePage.htm");
            sblStatus.Text = LOCSTRINGS.Resources.STATUS_MODE_CAPTURE;
            lblCapCount.Visible = true;
            oCleanupTimer.Interval = MS_PER_MIN * (int)txtMinutes.Value;
            oCleanupTimer.Start();
        }

        /// <summary>
        /// Runs on the UI thread. Adds one row with ID, a " - " result placeholder, the upper-cased
        /// scheme, host and path plus query. The row is stored on the session so finishUISession
        /// can fill in the result, and the session is stored in the row's Tag for pruning, deletion
        /// and saving.
        /// </summary>
        private void addUISession(Session oSession)
        {
            isDirty = true;
            String sScheme;
            // A session without request headers shows "?" as its protocol.
            if ((null != oSession.oRequest) && (null != oSession.oRequest.headers))
            {
                sScheme = oSession.oRequest.headers.UriScheme.ToUpper();
            }
            else
            {
                sScheme = "?";
            }

            var oLVI = new ListViewItem(oSession.id.ToString());
            oSession.ViewItem = oLVI;
            oLVI.SubItems.AddRange(new string[] { " - ", sScheme, oSession.host, oSession.PathAndQuery });
            // Tunnel rows show CONNECT in place of the host, which is column 3 after ID, result
            // and protocol, and show an empty result.
            if (oSession.isTunnel) { oLVI.SubItems[3].Text = "CONNECT"; oLVI.SubItems[1].Text = String.Empty; };
            lvSessions.Items.Add(oLVI);
            oLVI.Tag = oSession;

            lblCapCount.Text = String.Format(LOCSTRINGS.Resources.MAIN_CAPTURECOUNT, lvSessions.Items.Count);

        }

        /// <summary>
        /// Writes the response code into the result column; a session that never received a row is
        /// ignored.
        /// </summary>
        private void finishUISession(Session oSession)
        {
            if (null == oSession.ViewItem) { return; }
            oSession.ViewItem.SubItems[1].Text = oSession.responseCode.ToString();
        }

        /// <summary>
        /// Runs on a proxy thread. Requests to the capture's own host are answered directly with
        /// the instructions page, marked not to be cached and to close the connection. Every
        /// request, including those, is then posted to addUISession. BeginInvoke does not wait for
        /// the UI, so the proxy thread is not blocked.
        /// </summary>
        private void FiddlerApplication_BeforeRequest(Session oSession)
        {
            if (oSession.uriContains("fiddlercap.fiddler"))
            {
                oSession.utilCreateResponseAndBypassServer();
                oSession.oResponse.headers.Add("Content-Type", "text/html; charset=UTF-8");
                oSession.oResponse.headers.Add("Expires", "-1");
                oSession.oResponse.headers.Add("Connection", "close");
                oSession.utilSetResponseBody(m_sFirstPageInstructions);
            }
            updateUIDelegate d = new updateUIDelegate(addUISession);
            this.BeginInvoke(d, new object[] { oSession });
        }

        /// <summary>
        /// Posts the response update to the UI thread. The request handler posts its own update
        /// through the same form first, so the row normally exists by the time this runs.
        /// </summary>
        private void FiddlerApplication_BeforeResponse(Session oSession)
        {
            updateUIDelegate d = new updateUIDelegate(finishUISession);
            this.BeginInvoke(d, new object[] { oSession });
        }

        /// <summary>
        /// Stops pruning before shutting the proxy down, re-enables starting and the decrypt
        /// option, and enables Save only when at least one row is left.
        /// </summary>
        private void btnStopCapture_Click(object sender, EventArgs e)
        {
            oCleanupTimer.Stop();
            FiddlerApplication.Shutdown();
            btnStartCapture.Enabled = cbDecryptHTTPS.Enabled = true;
            FiddlerApplication.BeforeRequest -= new SessionStateHandler(FiddlerApplication_BeforeRequest);

            btnSave.Enabled = (lvSessions.Items.Count > 0);
            btnStopCapture.Enabled = false;

            sblStatus.Text = LOCSTRINGS.Resources.STATUS_MODE_CAPTURESTOPPED;
        }

        /// <summary>
        /// Returns the sessions held by the rows, in list order. An empty list gives an empty
        /// array.
        /// </summary>
        public Session[] GetAllSessions()
        {
            Session[] oAll = new Session[lvSessions.Items.Count];
            for (int i = 0; i < oAll.Length; i++)
            {
                oAll[i] = (Session)lvSessions.Items[i].Tag;
            }
            return oAll;
        }

        /// <summary>
        /// Asks for a file name on the desktop, defaulting to FiddlerCap_ followed by a
        /// yyMMdd-HH-mm timestamp. It then masks data in the captured sessions according to the
        /// option boxes and writes the archive. Cancelling the dialog returns before anything is
        /// changed.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            Session[] oAll = GetAllSessions();

            if (oAll.Length < 1) { MessageBox.Show(LOCSTRINGS.Resources.ERR_NOTHINGCAPTURED, LOCSTRINGS.Resources.ERR_NOTHINGCAPTURED_TITLE); return; }

            string strPassword = null;

            dlgSaveZip.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            dlgSaveZip.FileName = "FiddlerCap_" + DateTime.Now.ToString("yyMMdd-HH-mm") + ".saz";

            string strFilename;

            if (System.Windows.Forms.DialogResult.OK == dlgSaveZip.ShowDialog(this))
            {
                strFilename = dlgSaveZip.FileName;

                // FilterIndex is 1-based, so 2 is the second filter entry of the dialog's
                // localized filter. Only that entry prompts for a password, and a blank answer
                // becomes null so that the archive is written without one.
                if (dlgSaveZip.FilterIndex == 2)
                {
                    strPassword = frmPrompt.GetUserString("Password-Protect Session Capture", "Enter a password (case-sensitive) to encrypt this session capture file using AES encryption. Leave blank for no password.", String.Empty);
                    if (String.Empty == strPassword) { strPassword = null; }
                }
            }
            else { return; }



            // DoEvents lets the status text and cursor repaint before the long masking and writing
            // work blocks the UI thread.
            sblStatus.Text = LOCSTRINGS.Resources.STATUS_MODE_SAVING;
            this.Cursor = Cursors.WaitCursor;
            gbCapture.Enabled = false;
            Application.DoEvents();

            // Mask certain sensitive headers
            foreach (Session oS in oAll)
            {
                // Masking edits the same Session objects the list holds, so the masked values
                // remain in the capture after saving. Header names are kept and only their values
                // are replaced. A request body is replaced by a note with its length, so a
                // 512-byte body becomes "FiddlerCap removed body of length: 512".
                if (!cbStorePII.Checked)
                {
                    if (oS.oRequest.headers.Exists("Cookie"))
                    {
                        oS.oRequest.headers.Remove("Cookie");
                        oS.oRequest.headers.Add("Cookie", "<Removed by FiddlerCap>");
                    }
                    if (oS.oRequest.headers.Exists("Authorization"))
                    {
                        oS.oRequest.headers.Remove("Authorization");
                        oS.oRequest.headers.Add("Authorization", "<Removed by FiddlerCap>");
                    }
                    if (oS.oRequest.headers.Exists("Proxy-Authorization"))
                    {
                        oS.oRequest.headers.Remove("Proxy-Authorization");
                        oS.oRequest.headers.Add("Proxy-Authorization", "<Removed by FiddlerCap>");
                    }
                    if (oS.requestBodyBytes != null && oS.requestBodyBytes.Length > 0)
                    {
                        oS.requestBodyBytes = System.Text.Encoding.UTF8.GetBytes("FiddlerCap removed body of length: " + oS.requestBodyBytes.Length.ToString());
                    }


                    if (null != oS.oResponse.headers)
                    {
                        if (oS.oResponse.headers.Exists("Set-Cookie"))
                        {
                            oS.oResponse.headers.Remove("Set-Cookie");
                            oS.oResponse.headers.Add("Set-Cookie", "<Removed by FiddlerCap>");
                        }
                        if (oS.oResponse.headers.Exists("Set-Cookie2"))
                        {
                            oS.oResponse.headers.Remove("Set-Cookie2");
                            oS.oResponse.headers.Add("Set-Cookie2", "<Removed by FiddlerCap>");
                        }
                    }
                }

                // Responses generated by Fiddler are exempt, which keeps the JPEG bodies of added
                // screenshots. Other bodies whose Content-Type contains octet-stream, image/,
                // audio/ or video/ are dropped, and their original length is kept in the
                // x-ResponseBodyLength flag.
                if (
                    !cbStoreBinaries.Checked
                    && !(oS.isFlagSet(SessionFlags.ResponseGeneratedByFiddler))
                    && (null != oS.oResponse)
                    && (null != oS.oResponse.headers)
                    && (null != oS.responseBodyBytes)
                    && oS.responseBodyBytes.Length > 0)
                {
                    if (oS.oResponse.headers.ExistsAndContains("Content-Type", "application/octet-stream")
                    || oS.oResponse.headers.ExistsAndContains("Content-Type", "image/")
                    || oS.oResponse.headers.ExistsAndContains("Content-Type", "audio/")
                    || oS.oResponse.headers.ExistsAndContains("Content-Type", "video/")
                    )
                    {
                        oS.oFlags["x-ResponseBodyLength"] = oS.responseBodyBytes.Length.ToString();
                        oS.responseBodyBytes = null;
                        oS.oFlags["log-drop-response-body"] = "FiddlerCapUI";
                    }
                }
            }

            // A null password writes an unencrypted archive. Unsaved changes are cleared only when
            // the write reports success.
            if (Utilities.WriteSessionArchive(strFilename, oAll, strPassword, true))
            {
                isDirty = false;
                sblStatus.Text = String.Format(LOCSTRINGS.Resources.MSG_SAVED_P1, strFilename);

                MessageBox.Show(String.Format(LOCSTRINGS.Resources.MSG_SAVED_P1, "\n" + strFilename), LOCSTRINGS.Resources.MSG_SAVED_TITLE);
            }
            else
            {
                sblStatus.Text = "Unable to write traffic to file.";
            }

            // Cursor and capture buttons are restored whether or not the write succeeded.
            this.Cursor = Cursors.Default;
            gbCapture.Enabled = true;
        }

        private void btnClearCookies_Click(object sender, EventArgs e)
        {
            actClearCookies();
        }

        /// <summary>
        /// Shared by the button and the menu item. DoEvents paints the status text before the
        /// blocking cookie deletion, and the wait cursor shows while it runs.
        /// </summary>
        private void actClearCookies()
        {
            sblStatus.Text =
            "Clearing WININET cookies...";
            Application.DoEvents();
            Cursor.Current = Cursors.WaitCursor;
            WinINETCache.ClearCookies();
            Cursor.Current = Cursors.Default;
            sblStatus.Text = LOCSTRINGS.Resources.STATUS_CLEAR_COOKIES;
        }

        private void btnClearCache_Click(object sender, EventArgs e)
        {
            actClearCache();
        }

        /// <summary>
        /// Same pattern as actClearCookies, applied to WinINET cache files.
        /// </summary>
        private void actClearCache()
        {
            sblStatus.Text =
            "Clearing WININET cache files...";
            Application.DoEvents();
            Cursor.Current = Cursors.WaitCursor;
            WinINETCache.ClearFiles();
            Cursor.Current = Cursors.Default;
            sblStatus.Text = LOCSTRINGS.Resources.STATUS_CLEAR_CACHE;
        }

        /// <summary>
        /// Dropping the rows also drops the only references used for saving; isDirty is left as it
        /// is.
        /// </summary>
        private void btnClearCapture_Click(object sender, EventArgs e)
        {
            lvSessions.Items.Clear();
            lblCapCount.Text = String.Format(LOCSTRINGS.Resources.MAIN_CAPTURECOUNT, 0);
            sblStatus.Text = "Capture cleared.";
        }

        /// <summary>
        /// Removes the selected rows and then reselects the focused row, if any, so that repeated
        /// Delete presses keep working from the keyboard.
        /// </summary>
        public void actRemoveSelectedSessions()
        {
            if (lvSessions.SelectedItems.Count < 1) { return; }

            lvSessions.BeginUpdate();
            foreach (ListViewItem oLVI in lvSessions.SelectedItems) { lvSessions.Items.Remove(oLVI); };
            sblStatus.Text = string.Empty;

            lblCapCount.Text = String.Format(LOCSTRINGS.Resources.MAIN_CAPTURECOUNT, lvSessions.Items.Count);
            if (null != lvSessions.FocusedItem)
            {
                lvSessions.FocusedItem.Selected = true;
            }
            lvSessions.EndUpdate();
        }

        private void miToolsWinINETOptions_Click(object sender, EventArgs e)
        {
            // Opens the Internet Options control panel; the trailing argument selects the tab
            // index. The using block only releases the process handle and does not wait.
            using (Process.Start("rundll32.exe", @"shell32.dll,Control_RunDLL inetcpl.cpl,,4")) { }
        }

        /// <summary>
        /// Stops a running capture first. If unsaved rows exist and the user answers Yes, the close
        /// is cancelled and Save runs, so the user closes again afterwards. Generated certificates
        /// are removed only when this run both created and trusted the root.
        /// </summary>
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (btnStopCapture.Enabled) { btnStopCapture_Click(this, null); }

            if (isDirty && (lvSessions.Items.Count > 0) && (DialogResult.Yes == MessageBox.Show(LOCSTRINGS.Resources.PROMPT_SAVEFIRST_P1, LOCSTRINGS.Resources.PROMPT_SAVEFIRST_TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1)))
            {
                e.Cancel = true;
                this.btnSave_Click(null, null);
                return;
            }

            isClosing = true;
            if (bCreatedRootCertificate && bTrustedRootCert)
            {
                CertMaker.removeFiddlerGeneratedCerts();
            };
        }

        /// <summary>
        /// Opens the default mail handler; if starting it throws, a message box shows the error
        /// text instead.
        /// </summary>
        private void miHelpFeedback_Click(object sender, EventArgs e)
        {
            try
            {
                using (Process.Start("mailto:feedback@webrecorder.example?Subject=FiddlerCap%20" + Application.ProductVersion)) { }
            }
            catch (Exception oEX)
            {
                MessageBox.Show("Looks like you don't have a mailto: handler installed.\nJust send an email to feedback@webrecorder.example\n" + oEX.Message, "Oops");
            }
        }

        private void miToolsClearCookies_Click(object sender, EventArgs e)
        {
            actClearCookies();
        }

        private void miToolsClearCache_Click(object sender, EventArgs e)
        {
            actClearCache();
        }

        /// <summary>
        /// Applies the decryption setting to the engine. Turning it on explains the certificate
        /// warning, creates a root certificate when none exists and trusts it when it is not
        /// trusted. If creation fails, unchecking the box re-enters this handler with the box
        /// unchecked, which turns decryption off again.
        /// </summary>
        private void cbDecryptHTTPS_CheckedChanged(object sender, EventArgs e)
        {
            CONFIG.bMITM_HTTPS = cbDecryptHTTPS.Checked;
            if (cbDecryptHTTPS.Checked)
            {
                MessageBox.Show(String.Format("{0}\n\n{1}\n\n{2}", LOCSTRINGS.Resources.MSG_HTTPSMismatch_Explain_P1, LOCSTRINGS.Resources.MSG_HTTPSMismatch_Explain_P2, LOCSTRINGS.Resources.MSG_HTTPSMismatch_Explain_P3), LOCSTRINGS.Resources.MSG_HTTPSMismatch_TITLE);

                if (!CertMaker.rootCertExists())
                {
                    bCreatedRootCertificate = CertMaker.createRootCert();
                    if (!bCreatedRootCertificate)
                    {
                        cbDecryptHTTPS.Checked = false;
                        return;
                    }
                }

                if (!CertMaker.rootCertIsTrusted())
                {
                    bTrustedRootCert = CertMaker.trustRootCert();
                }
            }
        }

        /// <summary>
        /// Collapsing shrinks the form by the list's current height. Expanding sets the list to 250
        /// and grows the form by 250, so a collapse followed by an expand restores the size when
        /// the list was 250 high.
        /// </summary>
        private void cbShowDetails_CheckedChanged(object sender, EventArgs e)
        {
            if (!cbShowDetails.Checked)
            {
                this.Height -= lvSessions.Height;
                lvSessions.Height = 0;
            }
            else
            {
                lvSessions.Height = 250;
                this.Height += 250;
            }
        }

        /// <summary>
        /// Cleanup timer; its interval always comes from the minutes box, in minutes times
        /// MS_PER_MIN.
        /// </summary>
        private static Timer oCleanupTimer = new Timer();

        /// <summary>
        /// Applies a new interval and prunes at once with the new cutoff, so lowering 10 to 5
        /// immediately removes sessions that finished more than 5 minutes ago. This also runs when
        /// no capture is active.
        /// </summary>
        private void txtMinutes_ValueChanged(object sender, EventArgs e)
        {
            oCleanupTimer.Interval = MS_PER_MIN * (int)txtMinutes.Value;
            this.oCleanupTimer_Tick(this, null);
        }

        private void lvSessions_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete Sessions
            if (e.KeyCode == Keys.Delete) { actRemoveSelectedSessions(); }
        }

        /// <summary>
        /// Captures the full monitor under the mouse cursor into a 32-bit bitmap. The source origin
        /// is that monitor's bounds, which can be negative on multi-monitor setups, and the copy
        /// lands at 0,0. The caller owns the returned bitmap.
        /// </summary>
        public Bitmap ScreenShot()
        {
            var screen = Screen.FromPoint(Cursor.Position);

            var sc = new Bitmap(screen.Bounds.Width, screen.Bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var scGraph = Graphics.FromImage(sc);
            scGraph.CopyFromScreen(screen.Bounds.X, screen.Bounds.Y, 0, 0,
                screen.Bounds.Size, CopyPixelOperation.SourceCopy);
            scGraph.Dispose();

            return sc;
        }

        /// <summary>
        /// Wraps a JPEG of the screen in a synthetic GET to localhost named by the time of day. The
        /// response is flagged as generated by Fiddler so that Save's media stripping keeps it. The
        /// session is added and finished through the normal UI path; any exception ends the method
        /// silently.
        /// </summary>
        private void btnAddScreenshot_Click(object sender, EventArgs e)
        {
            try
            {
                var oReqHeaders = new HTTPRequestHeaders
                {
                    HTTPMethod = "GET"
                };
                oReqHeaders.Add("Host", "localhost");
                oReqHeaders.RequestPath = "/Screenshot_" + DateTime.Now.ToString("h-mm-ss") + ".jpg";

                var arrRequest = oReqHeaders.ToByteArray(true, true /* UTF8 */, false);

                var arrResponseHeaders = System.Text.Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: image/jpeg\r\nConnection: close\r\n\r\n");

                var oResponseMemory = new System.IO.MemoryStream();
                oResponseMemory.Write(arrResponseHeaders, 0, arrResponseHeaders.Length);
                ScreenShot().Save(oResponseMemory, System.Drawing.Imaging.ImageFormat.Jpeg); // we could set quality too

                var oSession =
                    new Session(arrRequest, oResponseMemory.ToArray(), SessionFlags.RequestGeneratedByFiddler | SessionFlags.ResponseGeneratedByFiddler | SessionFlags.ImportedFromOtherTool | SessionFlags.ServedFromCache)
                    {
                        state = SessionStates.Done
                    };

                addUISession(oSession);
                finishUISession(oSession);

                MessageBox.Show("A screenshot has been added to the capture.", "Screenshot");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds a user comment as a synthetic session to host USERCOMMENT with a plain-text body
        /// holding the comment. The comment and a yellow background are also stored in session
        /// flags that are written with the archive. A blank or cancelled prompt adds nothing.
        /// </summary>
        private void btnFlag_Click(object sender, EventArgs e)
        {
            try
            {
                string comment = frmPrompt.GetUserString("Add Comment", "Enter a comment to add to the capture", String.Empty, true);
                if (String.IsNullOrEmpty(comment)) { return; }

                var oReqHeaders = new HTTPRequestHeaders
                {
                    HTTPMethod = "GET"
                };
                oReqHeaders.Add("Host", "USERCOMMENT");
                oReqHeaders.RequestPath = "/MARKER";

                var arrRequest = oReqHeaders.ToByteArray(true, true /* UTF8 */, false);

                var arrResponseHeaders = System.Text.Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nConnection: close\r\n\r\n");

                var oResponseMemory = new System.IO.MemoryStream();
                oResponseMemory.Write(arrResponseHeaders, 0, arrResponseHeaders.Length);
                var arrComment = System.Text.Encoding.UTF8.GetBytes(comment);
                oResponseMemory.Write(arrComment, 0, arrComment.Length);

                var oSession =
                    new Session(arrRequest, oResponseMemory.ToArray(), SessionFlags.RequestGeneratedByFiddler | SessionFlags.ResponseGeneratedByFiddler | SessionFlags.ImportedFromOtherTool | SessionFlags.ServedFromCache);

                oSession.oFlags["ui-comments"] = comment;
                oSession.oFlags["ui-backcolor"] = "yellow";
                oSession.state = SessionStates.Done;
                addUISession(oSession);
                finishUISession(oSession);

                MessageBox.Show("A comment has been added to the capture.", "Done");
            }
            catch (Exception)
            {
            }
        }
    }
}
