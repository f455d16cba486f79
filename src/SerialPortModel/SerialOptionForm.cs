using System;
using System.Drawing;
using System.Windows.Forms;
using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;
using MelreRen.Strings;

namespace MelreRen.SerialPortModel
{
	/// <summary>
	/// Edits the communication settings of one instrument control: its port name and its USB
	/// auto-detect flag ("Y" or "N"). Changes are applied only when OK is clicked.
	/// </summary>
	public class SerialOptionForm : Form
	{
		private BaseInstrumentUpdateControl instrumentControl;
		private Label portNameLabel;
		private ComboBox portName;
		private CheckBox autoDetectUsb;
		private Button okButton;
		private Button cancelButton;

		public SerialOptionForm(BaseInstrumentUpdateControl instrumentControlIn)
		{
			instrumentControl = instrumentControlIn;

			InitializeComponent();

			Text = SRApplication.AppPrettyName;
			portName.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames());

			string[] settings = instrumentControl.CommunicationSettings;
			portName.Text = settings[0];
			autoDetectUsb.Checked = settings[1] == "Y";
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			instrumentControl.CommunicationSettings = new string[] { portName.Text, autoDetectUsb.Checked ? "Y" : "N" };
		}

		private void InitializeComponent()
		{
			this.portNameLabel = new Label();
			this.portName = new ComboBox();
			this.autoDetectUsb = new CheckBox();
			this.okButton = new Button();
			this.cancelButton = new Button();
			this.SuspendLayout();
			// 
			// portNameLabel
			// 
			this.portNameLabel.AutoSize = true;
			this.portNameLabel.Location = new Point(12, 15);
			this.portNameLabel.Name = "portNameLabel";
			this.portNameLabel.Text = "Serial port";
			// 
			// portName
			// 
			this.portName.Location = new Point(92, 12);
			this.portName.Name = "portName";
			this.portName.Size = new Size(200, 21);
			// 
			// autoDetectUsb
			// 
			this.autoDetectUsb.AutoSize = true;
			this.autoDetectUsb.Location = new Point(12, 44);
			this.autoDetectUsb.Name = "autoDetectUsb";
			this.autoDetectUsb.Text = "Auto-detect USB";
			// 
			// okButton
			// 
			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(136, 76);
			this.okButton.Name = "okButton";
			this.okButton.Size = new Size(75, 23);
			this.okButton.Text = SRGeneral.Ok;
			this.okButton.Click += new EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(217, 76);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.Text = "Cancel";
			// 
			// SerialOptionForm
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(304, 111);
			this.Controls.Add(this.portNameLabel);
			this.Controls.Add(this.portName);
			this.Controls.Add(this.autoDetectUsb);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SerialOptionForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
