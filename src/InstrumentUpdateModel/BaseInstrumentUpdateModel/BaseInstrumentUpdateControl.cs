/*
 * A WinForms user control built on DevExpress editors that lays out read-only serial number, model
 * and permitted upgrade fields, an authorisation code entry and an Upgrade button. The constructor
 * builds the layout first and then sets initial state. Derived controls can fill the protected
 * editors and override the empty virtual hooks.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using DevExpress.XtraEditors;
namespace MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel
{
    public class BaseInstrumentUpdateControl : InstrumentUpdateControl
    {
        private System.ComponentModel.IContainer components;

        #region Nested Types

        /// <summary>
        /// An immutable record of one model entry: description, text, id and level number. The
        /// constructor overwrites every field default.
        /// </summary>
        protected class Model
		{
            string description = string.Empty;
            string modelText = string.Empty;
            string modelId = string.Empty;
            int levelNumber = -1;

			public Model( string descriptionIn, string modelTextIn, string modelIdIn, int levelNumberIn )
			{
                description = descriptionIn;
                modelText = modelTextIn;
                modelId = modelIdIn;
                levelNumber = levelNumberIn;
			}

			public string Description
			{
				get
				{
					return description;
				}
			}

			public string ModelText
			{
				get
				{
					return modelText;
				}
			}
			
			public string ModelId
			{
				get
				{
					return modelId;
				}
			}
			public int LevelNumber
			{
				get
				{
					return levelNumber;
				}
			}

			/// <summary>
			/// Any control that displays items through ToString shows the description rather than
			/// the type name.
			/// </summary>
			public override string ToString()
			{
				return description;
			}
		}

        #endregion Nested Types

        #region Windows Form Designer generated code
        
        protected DevExpress.XtraEditors.GroupControl serialNumberGroup;
        protected DevExpress.XtraEditors.TextEdit serialNumber;
        protected DevExpress.XtraEditors.GroupControl passwordGroup;
        protected DevExpress.XtraEditors.TextEdit password;
        protected DevExpress.XtraEditors.GroupControl upgradeGroup;
        protected DevExpress.XtraEditors.SimpleButton performUpgrade;
        protected DevExpress.XtraEditors.TextEdit upgradePath;
        protected DevExpress.XtraEditors.GroupControl modelGroup;
        protected DevExpress.XtraEditors.TextEdit model;

        #endregion Windows Form Designer generated code
        
        #region Public Members

        #region Constructors

        /// <summary>
        /// InitializeComponent must run first, because the two lines after it use editors it
        /// creates.
        /// </summary>
        public BaseInstrumentUpdateControl()
        {
            InitializeComponent();

            serialNumber.Text = string.Empty;
            // The authorisation code group starts disabled, and nothing in this class enables it
            // again.
            passwordGroup.Enabled = false;
        }

        #endregion Constructors

        #region Virtual Methods

        /// <summary>
        /// Empty virtual hook; derived controls supply the idle-time work.
        /// </summary>
        public virtual void OnIdle()
        {
        }

        public virtual void WriteIniFile()
        { }

        #endregion Virtual Methods

        #region Properties

        /// <summary>
        /// The base control reports false.
        /// </summary>
        public virtual bool IsSerial
        {
            get { return false; }
        }

        /// <summary>
        /// These attributes hide the property from the designer's property grid and keep it out of
        /// generated designer code.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual string[] CommunicationSettings
        {
            // The base returns null, and its setter discards any value assigned.
            get { return null; }
            set { }
        }
        #endregion Properties
        #endregion Public Members

        #region Private Members

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit dispose, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serialNumberGroup = new DevExpress.XtraEditors.GroupControl();
            this.serialNumber = new DevExpress.XtraEditors.TextEdit();
            this.passwordGroup = new DevExpress.XtraEditors.GroupControl();
            this.password = new DevExpress.XtraEditors.TextEdit();
            this.upgradeGroup = new DevExpress.XtraEditors.GroupControl();
            this.upgradePath = new DevExpress.XtraEditors.TextEdit();
            this.performUpgrade = new DevExpress.XtraEditors.SimpleButton();
            this.modelGroup = new DevExpress.XtraEditors.GroupControl();
            this.model = new DevExpress.XtraEditors.TextEdit();
            ((System.ComponentModel.ISupportInitialize)(this.instrumentImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.serialNumberGroup)).BeginInit();
            this.serialNumberGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.serialNumber.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.passwordGroup)).BeginInit();
            this.passwordGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.password.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.upgradeGroup)).BeginInit();
            this.upgradeGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.upgradePath.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modelGroup)).BeginInit();
            this.modelGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.model.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // instrumentSubTitle
            // 
            this.instrumentSubTitle.Size = new System.Drawing.Size(438, 26);
            // 
            // serialNumberGroup
            // 
            this.serialNumberGroup.Controls.Add(this.serialNumber);
            this.serialNumberGroup.Location = new System.Drawing.Point(3, 73);
            this.serialNumberGroup.Name = "serialNumberGroup";
            this.serialNumberGroup.Size = new System.Drawing.Size(138, 57);
            this.serialNumberGroup.TabIndex = 2;
            this.serialNumberGroup.Text = "Serial number";
            // 
            // serialNumber
            // 
            this.serialNumber.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.serialNumber.Location = new System.Drawing.Point(5, 30);
            this.serialNumber.Name = "serialNumber";
            this.serialNumber.Properties.ReadOnly = true;
            this.serialNumber.Size = new System.Drawing.Size(128, 20);
            this.serialNumber.TabIndex = 0;
            // 
            // passwordGroup
            // 
            this.passwordGroup.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.passwordGroup.Controls.Add(this.password);
            this.passwordGroup.Location = new System.Drawing.Point(3, 136);
            this.passwordGroup.Name = "passwordGroup";
            this.passwordGroup.Size = new System.Drawing.Size(506, 57);
            this.passwordGroup.TabIndex = 4;
            this.passwordGroup.Text = "Enter upgrade authorisation code";
            // 
            // password
            // 
            this.password.Location = new System.Drawing.Point(5, 30);
            this.password.Name = "password";
            this.password.Size = new System.Drawing.Size(161, 20);
            this.password.TabIndex = 1;
            // 
            // upgradeGroup
            // 
            this.upgradeGroup.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.upgradeGroup.Controls.Add(this.upgradePath);
            this.upgradeGroup.Controls.Add(this.performUpgrade);
            this.upgradeGroup.Location = new System.Drawing.Point(3, 199);
            this.upgradeGroup.Name = "upgradeGroup";
            this.upgradeGroup.Size = new System.Drawing.Size(506, 57);
            this.upgradeGroup.TabIndex = 5;
            this.upgradeGroup.Text = "Permitted upgrade";
            // 
            // upgradePath
            // 
            this.upgradePath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.upgradePath.Location = new System.Drawing.Point(5, 30);
            this.upgradePath.Name = "upgradePath";
            this.upgradePath.Properties.ReadOnly = true;
            this.upgradePath.Size = new System.Drawing.Size(291, 20);
            this.upgradePath.TabIndex = 1;
            // 
            // performUpgrade
            // 
            this.performUpgrade.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.performUpgrade.Location = new System.Drawing.Point(302, 29);
            this.performUpgrade.Name = "performUpgrade";
            this.performUpgrade.Size = new System.Drawing.Size(75, 23);
            this.performUpgrade.TabIndex = 0;
            this.performUpgrade.Text = "Upgrade";
            // 
            // modelGroup
            // 
            this.modelGroup.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.modelGroup.Appearance.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(247)))), ((int)(((byte)(245)))), ((int)(((byte)(241)))));
            this.modelGroup.Appearance.Options.UseBackColor = true;
            this.modelGroup.Controls.Add(this.model);
            this.modelGroup.Location = new System.Drawing.Point(147, 73);
            this.modelGroup.Name = "modelGroup";
            this.modelGroup.Size = new System.Drawing.Size(362, 57);
            this.modelGroup.TabIndex = 3;
            this.modelGroup.Text = "Model";
            // 
            // model
            // 
            this.model.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.model.Location = new System.Drawing.Point(5, 30);
            this.model.Name = "model";
            this.model.Properties.ReadOnly = true;
            this.model.Size = new System.Drawing.Size(352, 20);
            this.model.TabIndex = 0;
            // 
            // BaseInstrumentUpdateControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.modelGroup);
            this.Controls.Add(this.serialNumberGroup);
            this.Controls.Add(this.passwordGroup);
            this.Controls.Add(this.upgradeGroup);
            this.Name = "BaseInstrumentUpdateControl";
            this.Size = new System.Drawing.Size(518, 260);
            this.Controls.SetChildIndex(this.upgradeGroup, 0);
            this.Controls.SetChildIndex(this.passwordGroup, 0);
            this.Controls.SetChildIndex(this.instrumentSubTitle, 0);
            this.Controls.SetChildIndex(this.serialNumberGroup, 0);
            this.Controls.SetChildIndex(this.modelGroup, 0);
            this.Controls.SetChildIndex(this.instrumentImage, 0);
            this.Controls.SetChildIndex(this.instrumentTitle, 0);
            ((System.ComponentModel.ISupportInitialize)(this.instrumentImage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.serialNumberGroup)).EndInit();
            this.serialNumberGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.serialNumber.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.passwordGroup)).EndInit();
            this.passwordGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.password.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.upgradeGroup)).EndInit();
            this.upgradeGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.upgradePath.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modelGroup)).EndInit();
            this.modelGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.model.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion Private Members
    }
}
