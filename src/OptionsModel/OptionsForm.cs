using System;
using System.Drawing;
using System.Windows.Forms;
using MelreRen.Strings;

namespace MelreRen.OptionsModel
{
	/// <summary>
	/// Edits the main form's options. Changes are applied only when OK is clicked.
	/// </summary>
	public class OptionsForm : Form
	{
		private MainForm mainForm;
		private CheckBox rememberLastTabUsed;
		private Button okButton;
		private Button cancelButton;

		public OptionsForm(MainForm mainFormIn)
		{
			mainForm = mainFormIn;

			InitializeComponent();

			Text = SRApplication.AppPrettyName;
			rememberLastTabUsed.Checked = mainForm.RememberLastTabUsed;
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			mainForm.RememberLastTabUsed = rememberLastTabUsed.Checked;
		}

		private void InitializeComponent()
		{
			this.rememberLastTabUsed = new CheckBox();
			this.okButton = new Button();
			this.cancelButton = new Button();
			this.SuspendLayout();
			// 
			// rememberLastTabUsed
			// 
			this.rememberLastTabUsed.AutoSize = true;
			this.rememberLastTabUsed.Location = new Point(12, 12);
			this.rememberLastTabUsed.Name = "rememberLastTabUsed";
			this.rememberLastTabUsed.Text = "Remember last tab used";
			// 
			// okButton
			// 
			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(136, 48);
			this.okButton.Name = "okButton";
			this.okButton.Size = new Size(75, 23);
			this.okButton.Text = SRGeneral.Ok;
			this.okButton.Click += new EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(217, 48);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.Text = "Cancel";
			// 
			// OptionsForm
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(304, 83);
			this.Controls.Add(this.rememberLastTabUsed);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OptionsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
