namespace MelreRen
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.mainRibbon = new DevExpress.XtraBars.Ribbon.RibbonControl();
            this.exitItem = new DevExpress.XtraBars.BarButtonItem();
            this.aboutItem = new DevExpress.XtraBars.BarButtonItem();
            this.cel24xItem1 = new DevExpress.XtraBars.BarButtonItem();
            this.cel62xItem1 = new DevExpress.XtraBars.BarButtonItem();
            this.tuffPumpItem1 = new DevExpress.XtraBars.BarButtonItem();
            this.cel35xItem1 = new DevExpress.XtraBars.BarButtonItem();
            this.apexPumpItem = new DevExpress.XtraBars.BarCheckItem();
            this.tuffPumpItem = new DevExpress.XtraBars.BarCheckItem();
            this.cel24xItem = new DevExpress.XtraBars.BarCheckItem();
            this.cel62xItem = new DevExpress.XtraBars.BarCheckItem();
            this.cel35xItem = new DevExpress.XtraBars.BarCheckItem();
            this.serialCommunicationItem = new DevExpress.XtraBars.BarButtonItem();
            this.MainFormConfigurationItem = new DevExpress.XtraBars.BarButtonItem();
            this.cel63xItem = new DevExpress.XtraBars.BarCheckItem();
            this.apex2Item = new DevExpress.XtraBars.BarButtonItem();
            this.dBadge2Item = new DevExpress.XtraBars.BarButtonItem();
            this.vortex3PumpItem = new DevExpress.XtraBars.BarButtonItem();
            this.vapexItem = new DevExpress.XtraBars.BarButtonItem();
            this.applicationPage = new DevExpress.XtraBars.Ribbon.RibbonPage();
            this.fileGroup = new DevExpress.XtraBars.Ribbon.RibbonPageGroup();
            this.helpGroup = new DevExpress.XtraBars.Ribbon.RibbonPageGroup();
            this.instrumentPage = new DevExpress.XtraBars.Ribbon.RibbonPage();
            this.pumpGroup = new DevExpress.XtraBars.Ribbon.RibbonPageGroup();
            this.slmGroup = new DevExpress.XtraBars.Ribbon.RibbonPageGroup();
            this.doseMeterGroup = new DevExpress.XtraBars.Ribbon.RibbonPageGroup();
            this.optionPage = new DevExpress.XtraBars.Ribbon.RibbonPage();
            this.communicationGroup = new DevExpress.XtraBars.Ribbon.RibbonPageGroup();
            this.environmentGroup = new DevExpress.XtraBars.Ribbon.RibbonPageGroup();
            this.serialPortItemComboBox = new DevExpress.XtraEditors.Repository.RepositoryItemComboBox();
            this.repositoryItemRadioGroup1 = new DevExpress.XtraEditors.Repository.RepositoryItemRadioGroup();
            this.repositoryItemCheckEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            this.repositoryItemCheckEdit2 = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            this.repositoryItemCheckEdit3 = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            this.repositoryItemComboBox2 = new DevExpress.XtraEditors.Repository.RepositoryItemComboBox();
            this.repositoryItemComboBox3 = new DevExpress.XtraEditors.Repository.RepositoryItemComboBox();
            this.mainStatusBar = new DevExpress.XtraBars.Ribbon.RibbonStatusBar();
            this.clientPanel = new DevExpress.XtraEditors.PanelControl();
            this.instrumentTabs = new DevExpress.XtraTab.XtraTabControl();
            this.apexTab = new DevExpress.XtraTab.XtraTabPage();
            this.apexUpdateControl = new MelreRen.InstrumentUpdateModel.ApexUpdateModel.ApexUpdateControl();
            this.noInstrumentTab = new DevExpress.XtraTab.XtraTabPage();
            this.noInstrumentUpdateControl = new MelreRen.InstrumentUpdateModel.InstrumentUpdateControl();
            this.tuffTab = new DevExpress.XtraTab.XtraTabPage();
            this.tuffUpdateControl = new MelreRen.InstrumentUpdateModel.TuffUpdateModel.TuffUpdateControl();
            this.vapexTab = new DevExpress.XtraTab.XtraTabPage();
            this.apex2Tab = new DevExpress.XtraTab.XtraTabPage();
            this.apex2UpdateControl = new MelreRen.InstrumentUpdateModel.Apex2UpdateModel.Apex2UpdateControl();
            this.vortex3Tab = new DevExpress.XtraTab.XtraTabPage();
            this.vortex3UpdateControl = new MelreRen.InstrumentUpdateModel.Vortex3UpdateModel.Vortex3UpdateControl();
            this.cel24xTab = new DevExpress.XtraTab.XtraTabPage();
            this.cel24xUpdateControl = new MelreRen.InstrumentUpdateModel.Cel24xUpdateModel.Cel24xUpdateControl();
            this.cel62xTab = new DevExpress.XtraTab.XtraTabPage();
            this.cel62xUpdateControl = new MelreRen.InstrumentUpdateModel.Cel62xUpdateModel.Cel62xUpdateControl();
            this.cel63xTab = new DevExpress.XtraTab.XtraTabPage();
            this.cel63xUpdateControl = new MelreRen.InstrumentUpdateModel.Cel63xUpdateModel.Cel63xUpdateControl();
            this.cel35xTab = new DevExpress.XtraTab.XtraTabPage();
            this.cel35xUpdateControl = new MelreRen.InstrumentUpdateModel.Cel35xUpdateModel.Cel35xUpdateControl();
            this.dBadge2Tab = new DevExpress.XtraTab.XtraTabPage();
            this.dBadge2UpdateControl = new MelreRen.InstrumentUpdateModel.dBadge2UpdateModel.dBadge2UpdateControl();
            this.xtraTreeListBlending1 = new DevExpress.XtraTreeList.Blending.XtraTreeListBlending();
            this.vapexUpdateControl = new MelreRen.InstrumentUpdateModel.VapexUpdateModel.VapexUpdateControl();
            ((System.ComponentModel.ISupportInitialize)(this.mainRibbon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.serialPortItemComboBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemRadioGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemComboBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemComboBox3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.clientPanel)).BeginInit();
            this.clientPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.instrumentTabs)).BeginInit();
            this.instrumentTabs.SuspendLayout();
            this.apexTab.SuspendLayout();
            this.noInstrumentTab.SuspendLayout();
            this.tuffTab.SuspendLayout();
            this.vapexTab.SuspendLayout();
            this.apex2Tab.SuspendLayout();
            this.vortex3Tab.SuspendLayout();
            this.cel24xTab.SuspendLayout();
            this.cel62xTab.SuspendLayout();
            this.cel63xTab.SuspendLayout();
            this.cel35xTab.SuspendLayout();
            this.dBadge2Tab.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainRibbon
            // 
            this.mainRibbon.ApplicationIcon = global::MelreRen.Properties.Resources.upgrade_icon_16x16;
            this.mainRibbon.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
            this.exitItem,
            this.aboutItem,
            this.cel24xItem1,
            this.cel62xItem1,
            this.tuffPumpItem1,
            this.cel35xItem1,
            this.apexPumpItem,
            this.tuffPumpItem,
            this.cel24xItem,
            this.cel62xItem,
            this.cel35xItem,
            this.serialCommunicationItem,
            this.MainFormConfigurationItem,
            this.cel63xItem,
            this.apex2Item,
            this.dBadge2Item,
            this.vortex3PumpItem,
            this.vapexItem});
            this.mainRibbon.Location = new System.Drawing.Point(0, 0);
            this.mainRibbon.MaxItemId = 45;
            this.mainRibbon.Name = "mainRibbon";
            this.mainRibbon.Pages.AddRange(new DevExpress.XtraBars.Ribbon.RibbonPage[] {
            this.applicationPage,
            this.instrumentPage,
            this.optionPage});
            this.mainRibbon.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.serialPortItemComboBox,
            this.repositoryItemRadioGroup1,
            this.repositoryItemCheckEdit1,
            this.repositoryItemCheckEdit2,
            this.repositoryItemCheckEdit3,
            this.repositoryItemComboBox2,
            this.repositoryItemComboBox3});
            this.mainRibbon.SelectedPage = this.instrumentPage;
            this.mainRibbon.Size = new System.Drawing.Size(565, 143);
            this.mainRibbon.StatusBar = this.mainStatusBar;
            // 
            // exitItem
            // 
            this.exitItem.Caption = "Exit";
            this.exitItem.Id = 4;
            this.exitItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("exitItem.LargeGlyph")));
            this.exitItem.Name = "exitItem";
            this.exitItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.exitItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.exitItem_ItemClick);
            // 
            // aboutItem
            // 
            this.aboutItem.Caption = "About...";
            this.aboutItem.Id = 5;
            this.aboutItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("aboutItem.LargeGlyph")));
            this.aboutItem.Name = "aboutItem";
            this.aboutItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.aboutItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.aboutItem_ItemClick);
            // 
            // cel24xItem1
            // 
            this.cel24xItem1.Caption = "CEL-24X";
            this.cel24xItem1.GroupIndex = 2;
            this.cel24xItem1.Id = 6;
            this.cel24xItem1.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("cel24xItem1.LargeGlyph")));
            this.cel24xItem1.Name = "cel24xItem1";
            this.cel24xItem1.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.cel24xItem1.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.cel24xItem_ItemClick);
            // 
            // cel62xItem1
            // 
            this.cel62xItem1.Caption = "CEL-62X";
            this.cel62xItem1.GroupIndex = 2;
            this.cel62xItem1.Id = 7;
            this.cel62xItem1.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("cel62xItem1.LargeGlyph")));
            this.cel62xItem1.Name = "cel62xItem1";
            this.cel62xItem1.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.cel62xItem1.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.cel62xItem_ItemClick);
            // 
            // tuffPumpItem1
            // 
            this.tuffPumpItem1.Caption = "Tuff pump";
            this.tuffPumpItem1.GroupIndex = 2;
            this.tuffPumpItem1.Id = 9;
            this.tuffPumpItem1.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("tuffPumpItem1.LargeGlyph")));
            this.tuffPumpItem1.Name = "tuffPumpItem1";
            this.tuffPumpItem1.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.tuffPumpItem1.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.tuffPumpItem_ItemClick);
            // 
            // cel35xItem1
            // 
            this.cel35xItem1.Caption = "CEL-35X";
            this.cel35xItem1.GroupIndex = 2;
            this.cel35xItem1.Id = 10;
            this.cel35xItem1.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("cel35xItem1.LargeGlyph")));
            this.cel35xItem1.Name = "cel35xItem1";
            this.cel35xItem1.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.cel35xItem1.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.cel35xItem_ItemClick);
            // 
            // apexPumpItem
            // 
            this.apexPumpItem.Caption = "Apex";
            this.apexPumpItem.Id = 28;
            this.apexPumpItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("apexPumpItem.LargeGlyph")));
            this.apexPumpItem.Name = "apexPumpItem";
            this.apexPumpItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.apexPumpItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.apexPumpItem_ItemClick);
            // 
            // tuffPumpItem
            // 
            this.tuffPumpItem.Caption = "TUFF";
            this.tuffPumpItem.GroupIndex = 1;
            this.tuffPumpItem.Id = 29;
            this.tuffPumpItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("tuffPumpItem.LargeGlyph")));
            this.tuffPumpItem.Name = "tuffPumpItem";
            this.tuffPumpItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.tuffPumpItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.tuffPumpItem_ItemClick);
            // 
            // cel24xItem
            // 
            this.cel24xItem.Caption = "CEL-24X";
            this.cel24xItem.GroupIndex = 2;
            this.cel24xItem.Id = 30;
            this.cel24xItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("cel24xItem.LargeGlyph")));
            this.cel24xItem.Name = "cel24xItem";
            this.cel24xItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.cel24xItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.cel24xItem_ItemClick);
            // 
            // cel62xItem
            // 
            this.cel62xItem.Caption = "CEL-62X";
            this.cel62xItem.GroupIndex = 2;
            this.cel62xItem.Id = 31;
            this.cel62xItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("cel62xItem.LargeGlyph")));
            this.cel62xItem.Name = "cel62xItem";
            this.cel62xItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.cel62xItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.cel62xItem_ItemClick);
            // 
            // cel35xItem
            // 
            this.cel35xItem.Caption = "CEL-35X";
            this.cel35xItem.GroupIndex = 2;
            this.cel35xItem.Id = 32;
            this.cel35xItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("cel35xItem.LargeGlyph")));
            this.cel35xItem.Name = "cel35xItem";
            this.cel35xItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.cel35xItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.cel35xItem_ItemClick);
            // 
            // serialCommunicationItem
            // 
            this.serialCommunicationItem.Caption = "Serial configuration";
            this.serialCommunicationItem.Id = 36;
            this.serialCommunicationItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("serialCommunicationItem.LargeGlyph")));
            this.serialCommunicationItem.Name = "serialCommunicationItem";
            this.serialCommunicationItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.serialCommunicationItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.serialCommunicationItem_ItemClick);
            // 
            // MainFormConfigurationItem
            // 
            this.MainFormConfigurationItem.Caption = "Main Form";
            this.MainFormConfigurationItem.Id = 38;
            this.MainFormConfigurationItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("MainFormConfigurationItem.LargeGlyph")));
            this.MainFormConfigurationItem.Name = "MainFormConfigurationItem";
            this.MainFormConfigurationItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.MainFormConfigurationItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.MainFormConfigurationItem_ItemClick);
            // 
            // cel63xItem
            // 
            this.cel63xItem.Caption = "CEL-63X";
            this.cel63xItem.GroupIndex = 2;
            this.cel63xItem.Id = 40;
            this.cel63xItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("cel63xItem.LargeGlyph")));
            this.cel63xItem.Name = "cel63xItem";
            this.cel63xItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.cel63xItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.cel63xItem_ItemClick);
            // 
            // apex2Item
            // 
            this.apex2Item.Caption = "Apex2";
            this.apex2Item.GroupIndex = 3;
            this.apex2Item.Id = 41;
            this.apex2Item.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("apex2Item.LargeGlyph")));
            this.apex2Item.Name = "apex2Item";
            this.apex2Item.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.apex2Item.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.apex2Item_ItemClick);
            // 
            // dBadge2Item
            // 
            this.dBadge2Item.Caption = "dBadge2";
            this.dBadge2Item.Id = 42;
            this.dBadge2Item.LargeGlyph = global::MelreRen.Properties.Resources.dBadge2_32x32;
            this.dBadge2Item.Name = "dBadge2Item";
            this.dBadge2Item.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.dBadge2Item.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.dBadge2Item_ItemClick);
            // 
            // vortex3PumpItem
            // 
            this.vortex3PumpItem.Caption = "Vortex3";
            this.vortex3PumpItem.GroupIndex = 4;
            this.vortex3PumpItem.Id = 43;
            this.vortex3PumpItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("vortex3PumpItem.LargeGlyph")));
            this.vortex3PumpItem.Name = "vortex3PumpItem";
            this.vortex3PumpItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.vortex3PumpItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.vortex3PumpItem_ItemClick);
            // 
            // vapexItem
            // 
            this.vapexItem.Caption = "Vapex";
            this.vapexItem.GroupIndex = 2;
            this.vapexItem.Id = 44;
            this.vapexItem.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("vapexItem.LargeGlyph")));
            this.vapexItem.Name = "vapexItem";
            this.vapexItem.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            this.vapexItem.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.vapexItem_ItemClick);
            // 
            // applicationPage
            // 
            this.applicationPage.Groups.AddRange(new DevExpress.XtraBars.Ribbon.RibbonPageGroup[] {
            this.fileGroup,
            this.helpGroup});
            this.applicationPage.Name = "applicationPage";
            this.applicationPage.Text = "Application";
            // 
            // fileGroup
            // 
            this.fileGroup.ItemLinks.Add(this.exitItem);
            this.fileGroup.Name = "fileGroup";
            this.fileGroup.Text = "File";
            // 
            // helpGroup
            // 
            this.helpGroup.ItemLinks.Add(this.aboutItem);
            this.helpGroup.Name = "helpGroup";
            this.helpGroup.Text = "Help";
            // 
            // instrumentPage
            // 
            this.instrumentPage.Groups.AddRange(new DevExpress.XtraBars.Ribbon.RibbonPageGroup[] {
            this.pumpGroup,
            this.slmGroup,
            this.doseMeterGroup});
            this.instrumentPage.Name = "instrumentPage";
            this.instrumentPage.Text = "Instrument";
            // 
            // pumpGroup
            // 
            this.pumpGroup.AllowTextClipping = false;
            this.pumpGroup.ItemLinks.Add(this.apexPumpItem);
            this.pumpGroup.ItemLinks.Add(this.tuffPumpItem);
            this.pumpGroup.ItemLinks.Add(this.vapexItem);
            this.pumpGroup.ItemLinks.Add(this.apex2Item);
            this.pumpGroup.ItemLinks.Add(this.vortex3PumpItem);
            this.pumpGroup.Name = "pumpGroup";
            this.pumpGroup.Text = "Air Sampling Pumps";
            // 
            // slmGroup
            // 
            this.slmGroup.AllowTextClipping = false;
            this.slmGroup.ItemLinks.Add(this.cel24xItem);
            this.slmGroup.ItemLinks.Add(this.cel62xItem);
            this.slmGroup.ItemLinks.Add(this.cel63xItem);
            this.slmGroup.Name = "slmGroup";
            this.slmGroup.Text = "Sound Level Meters";
            // 
            // doseMeterGroup
            // 
            this.doseMeterGroup.AllowTextClipping = false;
            this.doseMeterGroup.ItemLinks.Add(this.cel35xItem);
            this.doseMeterGroup.ItemLinks.Add(this.dBadge2Item);
            this.doseMeterGroup.Name = "doseMeterGroup";
            this.doseMeterGroup.Text = "Personal Dose Meters";
            // 
            // optionPage
            // 
            this.optionPage.Groups.AddRange(new DevExpress.XtraBars.Ribbon.RibbonPageGroup[] {
            this.communicationGroup,
            this.environmentGroup});
            this.optionPage.Name = "optionPage";
            this.optionPage.Text = "Options";
            // 
            // communicationGroup
            // 
            this.communicationGroup.AllowTextClipping = false;
            this.communicationGroup.ItemLinks.Add(this.serialCommunicationItem);
            this.communicationGroup.Name = "communicationGroup";
            this.communicationGroup.Text = "Communications";
            // 
            // environmentGroup
            // 
            this.environmentGroup.AllowTextClipping = false;
            this.environmentGroup.ItemLinks.Add(this.MainFormConfigurationItem);
            this.environmentGroup.Name = "environmentGroup";
            this.environmentGroup.Text = "Environment";
            // 
            // serialPortItemComboBox
            // 
            this.serialPortItemComboBox.AutoHeight = false;
            this.serialPortItemComboBox.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.serialPortItemComboBox.Name = "serialPortItemComboBox";
            this.serialPortItemComboBox.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            // 
            // repositoryItemRadioGroup1
            // 
            this.repositoryItemRadioGroup1.Name = "repositoryItemRadioGroup1";
            // 
            // repositoryItemCheckEdit1
            // 
            this.repositoryItemCheckEdit1.AutoHeight = false;
            this.repositoryItemCheckEdit1.Name = "repositoryItemCheckEdit1";
            // 
            // repositoryItemCheckEdit2
            // 
            this.repositoryItemCheckEdit2.AutoHeight = false;
            this.repositoryItemCheckEdit2.GlyphAlignment = DevExpress.Utils.HorzAlignment.Default;
            this.repositoryItemCheckEdit2.Name = "repositoryItemCheckEdit2";
            // 
            // repositoryItemCheckEdit3
            // 
            this.repositoryItemCheckEdit3.AutoHeight = false;
            this.repositoryItemCheckEdit3.Name = "repositoryItemCheckEdit3";
            // 
            // repositoryItemComboBox2
            // 
            this.repositoryItemComboBox2.AutoHeight = false;
            this.repositoryItemComboBox2.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repositoryItemComboBox2.Name = "repositoryItemComboBox2";
            // 
            // repositoryItemComboBox3
            // 
            this.repositoryItemComboBox3.AutoHeight = false;
            this.repositoryItemComboBox3.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repositoryItemComboBox3.Name = "repositoryItemComboBox3";
            // 
            // mainStatusBar
            // 
            this.mainStatusBar.Location = new System.Drawing.Point(0, 564);
            this.mainStatusBar.Name = "mainStatusBar";
            this.mainStatusBar.Ribbon = this.mainRibbon;
            this.mainStatusBar.Size = new System.Drawing.Size(565, 25);
            // 
            // clientPanel
            // 
            this.clientPanel.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.clientPanel.Controls.Add(this.instrumentTabs);
            this.clientPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.clientPanel.Location = new System.Drawing.Point(0, 143);
            this.clientPanel.Name = "clientPanel";
            this.clientPanel.Size = new System.Drawing.Size(565, 421);
            this.clientPanel.TabIndex = 2;
            // 
            // instrumentTabs
            // 
            this.instrumentTabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.instrumentTabs.Location = new System.Drawing.Point(0, 0);
            this.instrumentTabs.Name = "instrumentTabs";
            this.instrumentTabs.SelectedTabPage = this.apexTab;
            this.instrumentTabs.Size = new System.Drawing.Size(565, 421);
            this.instrumentTabs.TabIndex = 0;
            this.instrumentTabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] {
            this.noInstrumentTab,
            this.apexTab,
            this.tuffTab,
            this.vapexTab,
            this.apex2Tab,
            this.vortex3Tab,
            this.cel24xTab,
            this.cel62xTab,
            this.cel63xTab,
            this.cel35xTab,
            this.dBadge2Tab});
            this.instrumentTabs.SelectedPageChanged += new DevExpress.XtraTab.TabPageChangedEventHandler(this.instrumentTabs_SelectedPageChanged);
            this.instrumentTabs.SelectedPageChanging += new DevExpress.XtraTab.TabPageChangingEventHandler(this.instrumentTabs_SelectedPageChanging);
            // 
            // apexTab
            // 
            this.apexTab.Controls.Add(apexUpdateControl);
            this.apexTab.Name = "apexTab";
            this.apexTab.Size = new System.Drawing.Size(558, 392);
            this.apexTab.Text = "Apex pump";
            // 
            // apexUpdateControl
            // 
            apexUpdateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            apexUpdateControl.Location = new System.Drawing.Point(0, 0);
            apexUpdateControl.Name = "apexUpdateControl";
            apexUpdateControl.Size = new System.Drawing.Size(558, 392);
            apexUpdateControl.TabIndex = 0;
            // 
            // noInstrumentTab
            // 
            this.noInstrumentTab.Controls.Add(noInstrumentUpdateControl);
            this.noInstrumentTab.Name = "noInstrumentTab";
            this.noInstrumentTab.Size = new System.Drawing.Size(558, 392);
            this.noInstrumentTab.Text = "Select a tab";
            // 
            // noInstrumentUpdateControl
            // 
            noInstrumentUpdateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            noInstrumentUpdateControl.Location = new System.Drawing.Point(0, 0);
            noInstrumentUpdateControl.Name = "noInstrumentUpdateControl";
            noInstrumentUpdateControl.Size = new System.Drawing.Size(558, 392);
            noInstrumentUpdateControl.TabIndex = 0;
            // 
            // tuffTab
            // 
            this.tuffTab.Controls.Add(tuffUpdateControl);
            this.tuffTab.Name = "tuffTab";
            this.tuffTab.Size = new System.Drawing.Size(558, 392);
            this.tuffTab.Text = "Tuff pump";
            // 
            // tuffUpdateControl
            // 
            tuffUpdateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            tuffUpdateControl.Location = new System.Drawing.Point(0, 0);
            tuffUpdateControl.Name = "tuffUpdateControl";
            tuffUpdateControl.Size = new System.Drawing.Size(558, 392);
            tuffUpdateControl.TabIndex = 0;
            // 
            // vapexTab
            // 
            this.vapexTab.Controls.Add(this.vapexUpdateControl);
            this.vapexTab.Name = "vapexTab";
            this.vapexTab.Size = new System.Drawing.Size(558, 392);
            this.vapexTab.Text = "Vapex";
            // 
            // apex2Tab
            // 
            this.apex2Tab.Controls.Add(this.apex2UpdateControl);
            this.apex2Tab.Name = "apex2Tab";
            this.apex2Tab.Size = new System.Drawing.Size(558, 392);
            this.apex2Tab.Text = "Apex2";
            // 
            // apex2UpdateControl
            // 
            this.apex2UpdateControl.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.apex2UpdateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.apex2UpdateControl.Location = new System.Drawing.Point(0, 0);
            this.apex2UpdateControl.Name = "apex2UpdateControl";
            this.apex2UpdateControl.Size = new System.Drawing.Size(558, 392);
            this.apex2UpdateControl.TabIndex = 0;
            // 
            // vortex3Tab
            // 
            this.vortex3Tab.Controls.Add(this.vortex3UpdateControl);
            this.vortex3Tab.Name = "vortex3Tab";
            this.vortex3Tab.Size = new System.Drawing.Size(558, 392);
            this.vortex3Tab.Text = "Vortex3";
            // 
            // vortex3UpdateControl
            // 
            this.vortex3UpdateControl.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.vortex3UpdateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.vortex3UpdateControl.Location = new System.Drawing.Point(0, 0);
            this.vortex3UpdateControl.Name = "vortex3UpdateControl";
            this.vortex3UpdateControl.Size = new System.Drawing.Size(558, 392);
            this.vortex3UpdateControl.TabIndex = 0;
            // 
            // cel24xTab
            // 
            this.cel24xTab.Controls.Add(cel24xUpdateControl);
            this.cel24xTab.Name = "cel24xTab";
            this.cel24xTab.Size = new System.Drawing.Size(558, 392);
            this.cel24xTab.Text = "CEL-240X";
            // 
            // cel24xUpdateControl
            // 
            cel24xUpdateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            cel24xUpdateControl.Location = new System.Drawing.Point(0, 0);
            cel24xUpdateControl.Name = "cel24xUpdateControl";
            cel24xUpdateControl.Size = new System.Drawing.Size(558, 392);
            cel24xUpdateControl.TabIndex = 0;
            // 
            // cel62xTab
            // 
            this.cel62xTab.Controls.Add(cel62xUpdateControl);
            this.cel62xTab.Name = "cel62xTab";
            this.cel62xTab.Size = new System.Drawing.Size(558, 392);
            this.cel62xTab.Text = "CEL-62X";
            // 
            // cel62xUpdateControl
            // 
            cel62xUpdateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            cel62xUpdateControl.Location = new System.Drawing.Point(0, 0);
            cel62xUpdateControl.Name = "cel62xUpdateControl";
            cel62xUpdateControl.Size = new System.Drawing.Size(558, 392);
            cel62xUpdateControl.TabIndex = 0;
            // 
            // cel63xTab
            // 
            this.cel63xTab.Controls.Add(this.cel63xUpdateControl);
            this.cel63xTab.Name = "cel63xTab";
            this.cel63xTab.Size = new System.Drawing.Size(558, 392);
            this.cel63xTab.Text = "CEL-63X";
            // 
            // cel63xUpdateControl
            // 
            this.cel63xUpdateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cel63xUpdateControl.Location = new System.Drawing.Point(0, 0);
            this.cel63xUpdateControl.Name = "cel63xUpdateControl";
            this.cel63xUpdateControl.Size = new System.Drawing.Size(558, 392);
            this.cel63xUpdateControl.TabIndex = 0;
            // 
            // cel35xTab
            // 
            this.cel35xTab.Controls.Add(cel35xUpdateControl);
            this.cel35xTab.Name = "cel35xTab";
            this.cel35xTab.Size = new System.Drawing.Size(558, 392);
            this.cel35xTab.Text = "CEL-35X";
            // 
            // cel35xUpdateControl
            // 
            cel35xUpdateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            cel35xUpdateControl.Location = new System.Drawing.Point(0, 0);
            cel35xUpdateControl.Name = "cel35xUpdateControl";
            cel35xUpdateControl.Size = new System.Drawing.Size(558, 392);
            cel35xUpdateControl.TabIndex = 0;
            // 
            // dBadge2Tab
            // 
            this.dBadge2Tab.Controls.Add(this.dBadge2UpdateControl);
            this.dBadge2Tab.Name = "dBadge2Tab";
            this.dBadge2Tab.Size = new System.Drawing.Size(558, 392);
            this.dBadge2Tab.Text = "dBadge2";
            // 
            // dBadge2UpdateControl
            // 
            this.dBadge2UpdateControl.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.dBadge2UpdateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dBadge2UpdateControl.Location = new System.Drawing.Point(0, 0);
            this.dBadge2UpdateControl.Name = "dBadge2UpdateControl";
            this.dBadge2UpdateControl.Size = new System.Drawing.Size(558, 392);
            this.dBadge2UpdateControl.TabIndex = 0;
            // 
            // vapexUpdateControl
            // 
            this.vapexUpdateControl.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.vapexUpdateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.vapexUpdateControl.Location = new System.Drawing.Point(0, 0);
            this.vapexUpdateControl.Name = "vapexUpdateControl";
            this.vapexUpdateControl.Size = new System.Drawing.Size(558, 392);
            this.vapexUpdateControl.TabIndex = 0;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(565, 589);
            this.Controls.Add(this.clientPanel);
            this.Controls.Add(this.mainStatusBar);
            this.Controls.Add(this.mainRibbon);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Ribbon = this.mainRibbon;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.StatusBar = this.mainStatusBar;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.mainRibbon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.serialPortItemComboBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemRadioGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemComboBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemComboBox3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.clientPanel)).EndInit();
            this.clientPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.instrumentTabs)).EndInit();
            this.instrumentTabs.ResumeLayout(false);
            this.apexTab.ResumeLayout(false);
            this.noInstrumentTab.ResumeLayout(false);
            this.tuffTab.ResumeLayout(false);
            this.vapexTab.ResumeLayout(false);
            this.apex2Tab.ResumeLayout(false);
            this.vortex3Tab.ResumeLayout(false);
            this.cel24xTab.ResumeLayout(false);
            this.cel62xTab.ResumeLayout(false);
            this.cel63xTab.ResumeLayout(false);
            this.cel35xTab.ResumeLayout(false);
            this.dBadge2Tab.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private DevExpress.XtraBars.Ribbon.RibbonControl mainRibbon;
        private DevExpress.XtraBars.Ribbon.RibbonStatusBar mainStatusBar;
        private DevExpress.XtraEditors.PanelControl clientPanel;
        private DevExpress.XtraBars.Ribbon.RibbonPage applicationPage;
        private DevExpress.XtraBars.BarButtonItem exitItem;
        private DevExpress.XtraBars.Ribbon.RibbonPageGroup fileGroup;
        private DevExpress.XtraBars.BarButtonItem aboutItem;
        private DevExpress.XtraBars.Ribbon.RibbonPageGroup helpGroup;
        private DevExpress.XtraBars.Ribbon.RibbonPage instrumentPage;
        private DevExpress.XtraBars.BarButtonItem cel24xItem1;
        private DevExpress.XtraBars.BarButtonItem cel62xItem1;
        private DevExpress.XtraBars.BarButtonItem tuffPumpItem1;
        private DevExpress.XtraBars.Ribbon.RibbonPageGroup slmGroup;
        private DevExpress.XtraBars.Ribbon.RibbonPageGroup pumpGroup;
        private DevExpress.XtraBars.Ribbon.RibbonPageGroup doseMeterGroup;
        private DevExpress.XtraBars.BarButtonItem cel35xItem1;
        private DevExpress.XtraTab.XtraTabControl instrumentTabs;
        private DevExpress.XtraTab.XtraTabPage apexTab;
        private DevExpress.XtraTab.XtraTabPage tuffTab;
        private DevExpress.XtraTab.XtraTabPage cel24xTab;
        private DevExpress.XtraTab.XtraTabPage cel62xTab;
        private DevExpress.XtraTab.XtraTabPage cel35xTab;
        private MelreRen.InstrumentUpdateModel.ApexUpdateModel.ApexUpdateControl apexUpdateControl;
        private DevExpress.XtraTab.XtraTabPage noInstrumentTab;
        private MelreRen.InstrumentUpdateModel.InstrumentUpdateControl noInstrumentUpdateControl;
        private MelreRen.InstrumentUpdateModel.TuffUpdateModel.TuffUpdateControl tuffUpdateControl;
        private MelreRen.InstrumentUpdateModel.Cel24xUpdateModel.Cel24xUpdateControl cel24xUpdateControl;
        private MelreRen.InstrumentUpdateModel.Cel35xUpdateModel.Cel35xUpdateControl cel35xUpdateControl;
        private MelreRen.InstrumentUpdateModel.Cel62xUpdateModel.Cel62xUpdateControl cel62xUpdateControl;
        private MelreRen.InstrumentUpdateModel.Cel63xUpdateModel.Cel63xUpdateControl cel63xUpdateControl;
        private DevExpress.XtraBars.Ribbon.RibbonPage optionPage;
        private DevExpress.XtraBars.Ribbon.RibbonPageGroup communicationGroup;
        private DevExpress.XtraEditors.Repository.RepositoryItemComboBox serialPortItemComboBox;
        private DevExpress.XtraEditors.Repository.RepositoryItemRadioGroup repositoryItemRadioGroup1;
        private DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit repositoryItemCheckEdit1;
        private DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit repositoryItemCheckEdit2;
        private DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit repositoryItemCheckEdit3;
        private DevExpress.XtraEditors.Repository.RepositoryItemComboBox repositoryItemComboBox2;
        private DevExpress.XtraEditors.Repository.RepositoryItemComboBox repositoryItemComboBox3;
        private DevExpress.XtraBars.BarCheckItem apexPumpItem;
        private DevExpress.XtraBars.BarCheckItem tuffPumpItem;
        private DevExpress.XtraBars.BarCheckItem cel24xItem;
        private DevExpress.XtraBars.BarCheckItem cel62xItem;
        private DevExpress.XtraBars.BarCheckItem cel35xItem;
        private DevExpress.XtraBars.BarButtonItem serialCommunicationItem;
        private DevExpress.XtraBars.Ribbon.RibbonPageGroup environmentGroup;
        private DevExpress.XtraBars.BarButtonItem MainFormConfigurationItem;
        private DevExpress.XtraBars.BarCheckItem cel63xItem;
        private DevExpress.XtraTab.XtraTabPage cel63xTab;
        private DevExpress.XtraBars.BarButtonItem apex2Item;
        private DevExpress.XtraTreeList.Blending.XtraTreeListBlending xtraTreeListBlending1;
        private DevExpress.XtraTab.XtraTabPage apex2Tab;
        private MelreRen.InstrumentUpdateModel.Apex2UpdateModel.Apex2UpdateControl apex2UpdateControl;
        private DevExpress.XtraBars.BarButtonItem dBadge2Item;
        private DevExpress.XtraTab.XtraTabPage dBadge2Tab;
        private MelreRen.InstrumentUpdateModel.dBadge2UpdateModel.dBadge2UpdateControl dBadge2UpdateControl;
        private DevExpress.XtraBars.BarButtonItem vortex3PumpItem;
        private DevExpress.XtraTab.XtraTabPage vortex3Tab;
        private MelreRen.InstrumentUpdateModel.Vortex3UpdateModel.Vortex3UpdateControl vortex3UpdateControl;
        private DevExpress.XtraBars.BarButtonItem vapexItem;
        private DevExpress.XtraTab.XtraTabPage vapexTab;
        private MelreRen.InstrumentUpdateModel.VapexUpdateModel.VapexUpdateControl vapexUpdateControl;

    }
}
