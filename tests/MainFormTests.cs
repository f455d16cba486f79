/*
 * Drives the real MainForm through its ribbon buttons on the test thread, pumping the message
 * queue with Application.DoEvents between steps. Start loads settings for an environment name and
 * shows a new form. Click selects the ribbon tab that holds a button before clicking it.
 * ClickToDialog drives modal dialogs from a timer that runs inside the dialog's own message loop.
 * The persistence tests exit through the exit button and start a new form on the same environment
 * to see what the settings file kept.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MelreRen.AboutModel;
using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;
using MelreRen.OptionsModel;
using MelreRen.SerialPortModel;
using Xunit;

namespace MelreRen.Tests
{
	/// <summary>
	/// The main window as Program starts it, driven through the ribbon's buttons.
	/// </summary>
	public class MainFormTests
	{
		private static MainForm Start(string environment)
		{
			TestSetup.LoadSettings(environment);
			MainForm form = new MainForm();
			form.Show();
			// Pumps pending messages so the form finishes loading before the test inspects it.
			Application.DoEvents();
			return form;
		}

		private static T Find<T>(Control parent, string name) where T : Control
		{
			// Searches all descendants. Single throws when the name is missing or matches more
			// than one control.
			return (T)parent.Controls.Find(name, true).Single();
		}

		/// <summary>
		/// Opens the ribbon tab holding the item's button and clicks it.
		/// </summary>
		private static void Click(MainForm form, string item)
		{
			Button button = Find<Button>(form, item);
			Control tab = button;
			// Walks up from the button to its TabPage. A button outside any TabPage would walk off
			// to a null parent.
			while (!(tab is TabPage))
			{
				tab = tab.Parent;
			}
			((TabControl)tab.Parent).SelectedTab = (TabPage)tab;
			Application.DoEvents();
			button.PerformClick();
			Application.DoEvents();
		}

		/// <summary>
		/// Clicks an item that opens a modal dialog, and drives the dialog once it shows.
		/// </summary>
		private static void ClickToDialog<T>(MainForm form, string item, Action<T> drive) where T : Form
		{
			bool driven = false;
			Exception error = null;
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
			{
				timer.Interval = 100;
				// ShowDialog inside Click blocks this thread, but its modal loop still dispatches
				// WinForms timer ticks, so the dialog is found and driven from here.
				timer.Tick += delegate
				{
					T dialog = Application.OpenForms.OfType<T>().FirstOrDefault();
					if (dialog != null && dialog.Visible)
					{
						// The timer is stopped first so that a later tick cannot drive the dialog
						// a second time.
						timer.Stop();
						driven = true;
						try
						{
							drive(dialog);
						}
						catch (Exception e)
						{
							error = e;
							// Closing the dialog lets ShowDialog return. The exception is then
							// rethrown after Click instead of being lost inside the modal loop.
							dialog.Close();
						}
					}
				};
				timer.Start();
				Click(form, item);
			}
			if (error != null)
			{
				throw error;
			}
			// Fails the test if the dialog never appeared.
			Assert.True(driven);
		}

		private static BaseInstrumentUpdateControl Page(MainForm form)
		{
			// Each instrument tab holds its page as its first control.
			return (BaseInstrumentUpdateControl)SelectedTab(form).Controls[0];
		}

		private static BaseInstrumentUpdateControl[] Pages(MainForm form)
		{
			// Tabs whose first control is not a BaseInstrumentUpdateControl are filtered out by
			// OfType.
			return ((DevExpress.XtraTab.XtraTabControl)TestSetup.Get(form, "instrumentTabs")).TabPages.Cast<Control>()
				.Select(tab => tab.Controls[0]).OfType<BaseInstrumentUpdateControl>().ToArray();
		}

		private static Control SelectedTab(MainForm form)
		{
			return ((DevExpress.XtraTab.XtraTabControl)TestSetup.Get(form, "instrumentTabs")).SelectedTabPage;
		}

		private static BackgroundWorker Worker(Control page)
		{
			return (BackgroundWorker)TestSetup.Get(page, "communicationThread");
		}

		/// <summary>
		/// Whether the page's worker ends within a few seconds; its end reaches the page through
		/// the message queue.
		/// </summary>
		private static bool Stops(Control page)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// Gives up after 5000 ms and returns false if the worker is still busy.
			while (Worker(page).IsBusy && watch.ElapsedMilliseconds < 5000)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return !Worker(page).IsBusy;
		}

		[Fact]
		public void StartsOnTheSelectATabPage()
		{
			MainForm form = Start("start");
			try
			{
				Assert.Equal(Strings.SRApplication.AppPrettyName, form.Text);
				TabControl ribbon = Find<Control>(form, "mainRibbon").Controls.OfType<TabControl>().Single();
				// The ribbon has exactly these three tabs in this order.
				Assert.Equal(new[] { "Application", "Instrument", "Options" }, ribbon.TabPages.Cast<TabPage>().Select(t => t.Text));
				Assert.Equal("noInstrumentTab", SelectedTab(form).Name);
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void RibbonButtonsSelectTheirPages()
		{
			MainForm form = Start("buttons");
			try
			{
				// Each row gives the ribbon button, the InstrumentType the shown page must have,
				// and whether the serial configuration button is enabled. That flag is true only
				// for the Apex pump and CEL-35X pages.
				object[][] items =
				{
					new object[] { "apexPumpItem", "APEX_PUMP", true }, new object[] { "tuffPumpItem", "TUFF_PUMP", false },
					new object[] { "vapexItem", "VAPEX", false }, new object[] { "apex2Item", "APEX2", false },
					new object[] { "vortex3PumpItem", "VORTEX3", false }, new object[] { "cel24xItem", "CEL_24X", false },
					new object[] { "cel62xItem", "CEL_62X", false }, new object[] { "cel63xItem", "CEL_63X", false },
					new object[] { "cel35xItem", "CEL_35X", true }, new object[] { "dBadge2Item", "DBADGE2", false }
				};
				Button serialConfiguration = Find<Button>(form, "serialCommunicationItem");
				BaseInstrumentUpdateControl previous = null;

				foreach (object[] item in items)
				{
					Click(form, (string)item[0]);
					BaseInstrumentUpdateControl page = Page(form);
					Assert.Equal(item[1], page.InstrumentType.ToString());
					Assert.Equal(item[2], serialConfiguration.Enabled);
					// Opening a page starts its worker, and the worker of the page left behind
					// must then end.
					Assert.True(Worker(page).IsBusy && !Worker(page).CancellationPending);
					if (previous != null)
					{
						Assert.True(Stops(previous));
					}
					previous = page;
				}
			}
			finally
			{
				form.Close();
			}
		}

		[Fact]
		public void AboutShowsNameAndVersion()
		{
			MainForm form = Start("about");
			try
			{
				string name = null, version = null;
				ClickToDialog<AboutForm>(form, "aboutItem", about =>
				{
					name = Find<Label>(about, "nameLabel").Text;
					version = Find<Label>(about, "versionLabel").Text;
					Find<Button>(about, "okButton").PerformClick();
				});
				Assert.Equal(Strings.SRApplication.AppPrettyName, name);
				// The version label need only contain the assembly version.
				Assert.Contains(typeof(MainForm).Assembly.GetName().Version.ToString(), version);
			}
			finally
			{
				form.Close();
			}
		}

		private static void RememberLastTab(MainForm form, bool remember)
		{
			ClickToDialog<OptionsForm>(form, "MainFormConfigurationItem", options =>
			{
				Find<CheckBox>(options, "rememberLastTabUsed").Checked = remember;
				Find<Button>(options, "okButton").PerformClick();
			});
		}

		[Fact]
		public void TheLastPageIsRestoredOnlyWhenRemembered()
		{
			MainForm form = Start("remember");
			RememberLastTab(form, true);
			Click(form, "vapexItem");
			// Exit closes the form and saves the settings, so the next Start in the same
			// environment reads the saved choice.
			Click(form, "exitItem");

			form = Start("remember");
			Assert.Equal("vapexTab", SelectedTab(form).Name);
			RememberLastTab(form, false);
			Click(form, "exitItem");

			form = Start("remember");
			Assert.Equal("noInstrumentTab", SelectedTab(form).Name);
			form.Close();
		}

		[Fact]
		public void SerialConfigurationIsKeptPerPage()
		{
			string[,] pages = { { "apexPumpItem", "/dev/ttyS5" }, { "cel35xItem", "/dev/ttyS6" } };
			MainForm form = Start("serial");
			for (int i = 0; i < pages.GetLength(0); i++)
			{
				string shown = null;
				Click(form, pages[i, 0]);
				ClickToDialog<SerialOptionForm>(form, "serialCommunicationItem", dialog =>
				{
					shown = Find<ComboBox>(dialog, "portName").Text + "," + Find<CheckBox>(dialog, "autoDetectUsb").Checked;
					Find<ComboBox>(dialog, "portName").Text = pages[i, 1];
					Find<CheckBox>(dialog, "autoDetectUsb").Checked = false;
					Find<Button>(dialog, "okButton").PerformClick();
				});
				// Both pages first show the default COM1 with USB auto-detection on, so the first
				// page's choice did not carry over to the second.
				Assert.Equal("COM1,True", shown);
			}
			Click(form, "exitItem");

			form = Start("serial");
			for (int i = 0; i < pages.GetLength(0); i++)
			{
				Click(form, pages[i, 0]);
				// After a restart each page gets back its own port, with N as the second setting.
				Assert.Equal(new[] { pages[i, 1], "N" }, Page(form).CommunicationSettings);
			}
			form.Close();
		}

		[Fact]
		public void ExitStopsEveryWorkerAndSavesTheSettings()
		{
			MainForm form = Start("exit");
			Click(form, "cel62xItem");
			BaseInstrumentUpdateControl[] pages = Pages(form);
			foreach (BaseInstrumentUpdateControl page in pages)
			{
				// Every page's worker is started, not just the shown one's, so exit must stop all
				// ten.
				page.StartInstrumentCommunicationThread();
			}
			form.RememberLastTabUsed = true;

			Click(form, "exitItem");

			Assert.True(form.IsDisposed);
			Assert.Equal(10, pages.Length);
			Assert.All(pages, page => Assert.True(Stops(page)));
			// Exit left nothing unsaved. Initialise rereads the file for the same environment,
			// where the CEL-62X choice is stored as lastTab 7.
			Assert.False(IniFileModel.IniFile.IsDirty);
			IniFileModel.IniFile.Initialise();
			Assert.Equal(7, IniFileModel.IniFile.ReadInt("settings", "lastTab", 0));
		}

		[Fact]
		public void EachEnvironmentKeepsItsOwnSettings()
		{
			MainForm form = Start("alpha");
			form.RememberLastTabUsed = true;
			Click(form, "apexPumpItem");
			Click(form, "exitItem");

			form = Start("beta");
			// Settings saved under alpha are not seen under beta, which starts on the empty tab,
			// but they are still there when alpha starts again.
			Assert.Equal("noInstrumentTab", SelectedTab(form).Name);
			form.Close();

			form = Start("alpha");
			Assert.Equal("apexTab", SelectedTab(form).Name);
			form.Close();
			Assert.True(File.Exists(Path.Combine(TestSetup.ConfigHome, "MelreRen", "MelreRen", "alpha", "MelreRen.xml")));
		}
	}
}
