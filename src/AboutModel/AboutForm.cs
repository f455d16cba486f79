using System.Drawing;
using System.Windows.Forms;
using MelreRen.Strings;

namespace MelreRen.AboutModel
{
	/// <summary>
	/// Shows the application's name and version.
	/// </summary>
	public class AboutForm : Form
	{
		private Label nameLabel;
		private Label versionLabel;
		private Button okButton;

		public AboutForm()
		{
			InitializeComponent();

			Text = SRApplication.AppPrettyName;
			nameLabel.Text = SRApplication.AppPrettyName;
			versionLabel.Text = SRGeneral.Version + " " + typeof(AboutForm).Assembly.GetName().Version;
		}

		private void InitializeComponent()
		{
			this.nameLabel = new Label();
			this.versionLabel = new Label();
			this.okButton = new Button();
			this.SuspendLayout();
			// 
			// nameLabel
			// 
			this.nameLabel.AutoSize = true;
			this.nameLabel.Font = new Font("Microsoft Sans Serif", 12F);
			this.nameLabel.Location = new Point(12, 12);
			this.nameLabel.Name = "nameLabel";
			// 
			// versionLabel
			// 
			this.versionLabel.AutoSize = true;
			this.versionLabel.Location = new Point(12, 44);
			this.versionLabel.Name = "versionLabel";
			// 
			// okButton
			// 
			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(217, 76);
			this.okButton.Name = "okButton";
			this.okButton.Size = new Size(75, 23);
			this.okButton.Text = SRGeneral.Ok;
			// 
			// AboutForm
			// 
			this.AcceptButton = this.okButton;
			this.ClientSize = new Size(304, 111);
			this.Controls.Add(this.nameLabel);
			this.Controls.Add(this.versionLabel);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
