/*
 * Hosts one firmware-update control per instrument on tab pages whose headers are hidden, and
 * switches between them from the ribbon items. Switching pages stops the communication thread of
 * the page being left and starts the one on the page being entered. Application idle time is
 * forwarded only to the selected page's control. Startup key files in the executable folder set
 * static flags for distributor, engineering and ignore-security modes. The last selected page, and
 * each control's own settings, are saved to the INI file when the form closes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using MelreRen.AboutModel;
using MelreRen.ResourceModel;
using MelreRen.InstrumentUpdateModel;
using MelreRen.IniFileModel;
using MelreRen.OptionsModel;
using MelreRen.SerialPortModel;
using BaseInstrumentUpdateModel = MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;

namespace MelreRen
{
    public partial class MainForm : DevExpress.XtraBars.Ribbon.RibbonForm
    {
        /// <summary>
        /// Filled lazily by Instance; once set, the same form is returned on every later access.
        /// </summary>
        private static MainForm instance = null;
        /// <summary>
        /// Kept in a field so that FormClosed can remove the same delegate it added to
        /// Application.Idle in MainForm_Load.
        /// </summary>
        private EventHandler idleEventHandler;

        /// <summary>
        /// Each field holds the first line of its key file, or stays empty if the file is missing,
        /// empty or unreadable; the static mode properties compare these to the constants below.
        /// </summary>
        private static string distributor_key = string.Empty;
        private static string engineering_key = string.Empty;
        private static string ignore_security_key = string.Empty;

        private const string DISTRIBUTOR_KEY_FILE = "distributor.key";
        private const string ENGINEERING_KEY_FILE = "engineering.key";
        private const string IGNORE_SECURITY_KEY_FILE = "ignoresecurity.key";

        private const string DISTRIBUTOR_KEY = "<DISTRIBUTOR_KEY>";
        private const string ENGINEERING_KEY = "<ENGINEERING_KEY>";
        private const string IGNORE_SECURITY_KEY = "<IGNORE_SECURITY_KEY>";

        /// <summary>
        /// Key files are read before InitializeComponent, so the mode flags are already set before
        /// any control on the form is built.
        /// </summary>
        public MainForm()
        {
            Read_Key_Files();

            InitializeComponent();

            mainRibbon.Minimized = true;

            // The designer selects the Apex page, but index 0 in TabPages is the "Select a tab"
            // page, so a new form starts there until MainForm_Load restores the saved page.
            this.instrumentTabs.SelectedTabPageIndex = 0;
        }

        public static MainForm Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MainForm();
                }

                return instance;
            }
        }

        #region Main Form Events

        private void exitItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            // Close runs MainForm_FormClosing and MainForm_FormClosed, so leaving through the
            // ribbon saves state the same way as closing the window.
            Close();
        }

        private void aboutItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            AboutForm aboutForm = new AboutForm();

            aboutForm.ShowDialog();
        }

        private void apexPumpItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            SelectInstrumentTab(InstrumentUpdateControl.EInstrument.APEX_PUMP);
        }

        private void tuffPumpItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            SelectInstrumentTab(InstrumentUpdateControl.EInstrument.TUFF_PUMP);
        }

        private void vapexItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            SelectInstrumentTab(InstrumentUpdateControl.EInstrument.VAPEX);
        }

        private void apex2Item_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            SelectInstrumentTab(InstrumentUpdateControl.EInstrument.APEX2);
        }
        private void vortex3PumpItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            SelectInstrumentTab(InstrumentUpdateControl.EInstrument.VORTEX3);
        }

        private void cel24xItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            SelectInstrumentTab(InstrumentUpdateControl.EInstrument.CEL_24X);
        }

        private void cel35xItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            SelectInstrumentTab(InstrumentUpdateControl.EInstrument.CEL_35X);
        }

        private void dBadge2Item_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            SelectInstrumentTab(InstrumentUpdateControl.EInstrument.DBADGE2);
        }
        
        private void cel62xItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            SelectInstrumentTab(InstrumentUpdateControl.EInstrument.CEL_62X);
        }

        private void cel63xItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            SelectInstrumentTab(InstrumentUpdateControl.EInstrument.CEL_63X);
        }
        
        /// <summary>
        /// Scans the pages in order and checks only the first child control of each one. The first
        /// page whose base-class control reports the requested type is selected, which raises the
        /// page-change events below. If no page matches, the selection stays as it is. For example,
        /// if the control on the page at index 6 reports CEL_24X, index 6 is selected.
        /// </summary>
        private void SelectInstrumentTab(InstrumentUpdateControl.EInstrument instrumentType)
        {
            for (int i = 0; i < this.instrumentTabs.TabPages.Count; ++i)
            {
                DevExpress.XtraTab.XtraTabPage tabPage = this.instrumentTabs.TabPages[i];

                if (tabPage.Controls.Count > 0)
                {
                    BaseInstrumentUpdateModel.BaseInstrumentUpdateControl instrumentControl = tabPage.Controls[0] as BaseInstrumentUpdateModel.BaseInstrumentUpdateControl;

                    if (instrumentControl != null && instrumentControl.InstrumentType == instrumentType)
                    {
                        this.instrumentTabs.SelectedTabPageIndex = i;

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs before the switch and stops the thread of the page being left, so its control is
        /// not still talking to an instrument when the next page's thread starts in
        /// SelectedPageChanged.
        /// </summary>
        private void instrumentTabs_SelectedPageChanging(object sender, DevExpress.XtraTab.TabPageChangingEventArgs e)
        {
            DevExpress.XtraTab.XtraTabPage tabPage = e.PrevPage;

            if (tabPage != null && tabPage.Controls.Count > 0)
            {
                BaseInstrumentUpdateModel.BaseInstrumentUpdateControl instrumentControl = tabPage.Controls[0] as BaseInstrumentUpdateModel.BaseInstrumentUpdateControl;

                if (instrumentControl != null)
                {
                    instrumentControl.KillInstrumentCommunicationThread();
                }
            }
        }
        
        /// <summary>
        /// The serial configuration item follows the new page: it is enabled only if that page's
        /// control reports IsSerial, and disabled for a page whose first control is not an
        /// instrument control. A page with no controls leaves the item unchanged.
        /// </summary>
        private void instrumentTabs_SelectedPageChanged(object sender, DevExpress.XtraTab.TabPageChangedEventArgs e)
        {
            DevExpress.XtraTab.XtraTabPage tabPage = e.Page;

            if (tabPage != null && tabPage.Controls.Count > 0)
            {
                BaseInstrumentUpdateModel.BaseInstrumentUpdateControl instrumentControl = tabPage.Controls[0] as BaseInstrumentUpdateModel.BaseInstrumentUpdateControl;

                if (instrumentControl != null)
                {
                    this.serialCommunicationItem.Enabled = instrumentControl.IsSerial;
                    instrumentControl.StartInstrumentCommunicationThread();
                }
                else
                {
                    this.serialCommunicationItem.Enabled = false;
                }
            }
        }

        private void OnIdle(object sender, EventArgs e)
        {
            // Only process the idle event for the current instrument...
            DevExpress.XtraTab.XtraTabPage tabPage = this.instrumentTabs.SelectedTabPage;

            if (tabPage != null && tabPage.Controls.Count > 0)
            {
                BaseInstrumentUpdateModel.BaseInstrumentUpdateControl instrumentControl = tabPage.Controls[0] as BaseInstrumentUpdateModel.BaseInstrumentUpdateControl;

                if (instrumentControl != null)
                {
                    instrumentControl.OnIdle();
                }
            }
        }

        /// <summary>
        /// Engineering mode is tested first, so when both key files match, the title shows
        /// engineering mode only; this agrees with Distributor_Mode_Active, which is false whenever
        /// engineering mode is active.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            Text = Strings.SRApplication.AppPrettyName;
            if (Engineering_Mode_Active)
            {
                Text += " - " + Strings.SRGeneral.EngineeringMode;
            }
            else if (Distributor_Mode_Active)
            {
                Text += " - " + Strings.SRGeneral.DistributorMode;
            }

            // The embedded icon replaces the designer icon only when the resource is found;
            // otherwise the designer icon stays.
            System.Drawing.Icon icon = Resource.GetIcon(@"Icons.ApplicationIcon.ico");

            if (icon != null)
            {
                this.Icon = icon;
            }

            // With headers hidden, the ribbon items, through SelectInstrumentTab, are the only way
            // to change pages.
            this.instrumentTabs.ShowTabHeader = DevExpress.Utils.DefaultBoolean.False;

            this.idleEventHandler = new EventHandler(OnIdle);
            Application.Idle += idleEventHandler;

            // An out-of-range saved index falls back to the first page. For example, with 11 pages
            // a stored value of 11 or -1 becomes 0.
            int lastTab = IniFile.ReadInt("settings", "lastTab", 0);

            if (lastTab < 0 || lastTab >= instrumentTabs.TabPages.Count)
            {
                lastTab = 0;
            }

            instrumentTabs.SelectedTabPageIndex = lastTab;
        }

        /// <summary>
        /// When the option is off, 0 is written instead of the current page, so the next launch
        /// opens on the first page.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            int lastTab = 0;
            if (RememberLastTabUsed)
            {
                lastTab = instrumentTabs.SelectedTabPageIndex;
            }

            IniFile.WriteInt("settings", "lastTab", lastTab);
        }

        /// <summary>
        /// Every page's control is stopped and asked to write its settings, not just the selected
        /// one. These writes happen before the single IniFile.Write, so their changes are included.
        /// The file is written only when IniFile reports it dirty.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Application.Idle -= idleEventHandler;
            foreach (DevExpress.XtraTab.XtraTabPage tabPage in this.instrumentTabs.TabPages)
            {
                if (tabPage.Controls.Count > 0)
                {
                    BaseInstrumentUpdateModel.BaseInstrumentUpdateControl instrumentControl = tabPage.Controls[0] as BaseInstrumentUpdateModel.BaseInstrumentUpdateControl;

                    if (instrumentControl != null)
                    {
                        instrumentControl.KillInstrumentCommunicationThread();

                        instrumentControl.WriteIniFile();
                    }
                }
            }

            if (MelreRen.IniFileModel.IniFile.IsDirty)
            {
                MelreRen.IniFileModel.IniFile.Write();
            }
        }

        #endregion

        #region Key Files

        /// <summary>
        /// True only when the distributor key matches and the engineering key does not, so
        /// engineering mode takes precedence.
        /// </summary>
        public static bool Distributor_Mode_Active
        {
            get { return (distributor_key == DISTRIBUTOR_KEY && engineering_key != ENGINEERING_KEY); }
        }

        public static bool Engineering_Mode_Active
        {
            get { return (engineering_key == ENGINEERING_KEY); }
        }

        /// <summary>
        /// Requires both the ignore-security key and the engineering key to match; the
        /// ignore-security file alone has no effect.
        /// </summary>
        public static bool Ignore_Security_Mode_Active
        {
            get { return (ignore_security_key == IGNORE_SECURITY_KEY && engineering_key == ENGINEERING_KEY); }
        }

        /// <summary>
        /// Each key file is looked up in the folder of the running executable, and only its first
        /// line is kept. Comparison with the constants is an exact, case-sensitive string match, so
        /// extra characters on that line stop a mode from turning on. Any exception is swallowed:
        /// fields already read keep their values, and files not yet reached leave their fields
        /// empty.
        /// </summary>
        private static void Read_Key_Files()
        {
            try
            {
                string executableFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                string distributorKeyFile;
                string engineeringKeyFile;
                string ignoreSecurityKeyFile;
                // The paths are joined from the folder, this one-character separator and the file
                // name.
                string pathSeparator = new string(Path.DirectorySeparatorChar, 1);

                distributorKeyFile = string.Format("{0}{1}{2}", executableFolder, pathSeparator, DISTRIBUTOR_KEY_FILE);
                engineeringKeyFile = string.Format("{0}{1}{2}", executableFolder, pathSeparator, ENGINEERING_KEY_FILE);
                ignoreSecurityKeyFile = string.Format("{0}{1}{2}", executableFolder, pathSeparator, IGNORE_SECURITY_KEY_FILE);

                if (File.Exists(distributorKeyFile) == true)
                {
                    StreamReader streamReader = new StreamReader(distributorKeyFile);

                    if (streamReader != null)
                    {
                        // An empty file is skipped, leaving the field at its previous value.
                        if (streamReader.EndOfStream == false)
                        {
                            distributor_key = streamReader.ReadLine();
                        }

                        streamReader.Close();
                    }
                }

                if (File.Exists(engineeringKeyFile) == true)
                {
                    StreamReader streamReader = new StreamReader(engineeringKeyFile);

                    if (streamReader != null)
                    {
                        if (streamReader.EndOfStream == false)
                        {
                            engineering_key = streamReader.ReadLine();
                        }

                        streamReader.Close();
                    }
                }

                if (File.Exists(ignoreSecurityKeyFile) == true)
                {
                    StreamReader streamReader = new StreamReader(ignoreSecurityKeyFile);

                    if (streamReader != null)
                    {
                        if (streamReader.EndOfStream == false)
                        {
                            ignore_security_key = streamReader.ReadLine();
                        }

                        streamReader.Close();
                    }
                }
            }
            catch
            {
            }
        }

        #endregion

        private void UpdateSerialMenuOptions(string[] newSettings)
        {
        }

        private void UpdateSerialSettingsFromMenu()
        {
        }

        private void autoDetectUSBItem_CheckedChanged(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
        }

        private void useSerialPortItem_CheckedChanged(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
        }

        private void serialPortItem_EditValueChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Opens the serial settings dialog, modally, for the selected page's control; nothing
        /// happens when that page has no instrument control.
        /// </summary>
        private void serialCommunicationItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            DevExpress.XtraTab.XtraTabPage tabPage = this.instrumentTabs.SelectedTabPage;

            if (tabPage != null && tabPage.Controls.Count > 0)
            {
                BaseInstrumentUpdateModel.BaseInstrumentUpdateControl instrumentControl = tabPage.Controls[0] as BaseInstrumentUpdateModel.BaseInstrumentUpdateControl;

                if (instrumentControl != null)
                {
                    SerialOptionForm serialOptionForm = new SerialOptionForm(instrumentControl);

                    serialOptionForm.ShowDialog();
                }
            }
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
        }

        private void MainFormConfigurationItem_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            // The dialog is given this form and runs modally, so it can read and set members such
            // as RememberLastTabUsed before control returns.
            OptionsForm optionsForm = new OptionsForm(this);
            optionsForm.ShowDialog();
        }

        /// <summary>
        /// Not cached: every get reads the INI setting, default false, and every set writes it at
        /// once, so FormClosing sees the latest value set through the options dialog.
        /// </summary>
        public bool RememberLastTabUsed
        {
            get
            {
                return IniFile.ReadBool("settings", "rememberLastTabUsed", false);
            }
            set
            {
                IniFile.WriteBool("settings", "rememberLastTabUsed", value);
            }
        }
    }
}
