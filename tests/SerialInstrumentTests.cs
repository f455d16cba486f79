/*
 * Tests the Apex and CEL-35X pages against simulated serial instruments, each started by
 * Instrument, which reports the port it serves. The page is pointed at that port through
 * CommunicationSettings. Detection calls the worker's non-public DetectInstrument and passes its
 * result to the page's progress handler, and writes call the worker's update methods by
 * reflection. Results are checked by detecting again, either through Redetect on the same page or
 * on a fresh page.
 */
using System;
using System.Windows.Forms;
using MelreRen.InstrumentUpdateModel.ApexUpdateModel;
using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;
using MelreRen.InstrumentUpdateModel.Cel35xUpdateModel;
using Xunit;

namespace MelreRen.Tests
{
	/// <summary>
	/// The Apex and CEL-35X pages against simulated instruments on a serial line.
	/// </summary>
	public class SerialInstrumentTests
	{
		private static BaseInstrumentUpdateControl Page(string kind, string port)
		{
			// Every page shares the settings file of the serial environment.
			TestSetup.LoadSettings("serial");
			BaseInstrumentUpdateControl page = (kind == "apex") ? (BaseInstrumentUpdateControl)new ApexUpdateControl() : new Cel35xUpdateControl();
			page.CommunicationSettings = new[] { port, "N" };
			return page;
		}

		/// <summary>
		/// One detection pass of the page's worker, its result shown on the page as the worker reports it.
		/// </summary>
		private static string Detect(BaseInstrumentUpdateControl page)
		{
			string result = TestSetup.Call(page, "DetectInstrument").ToString();
			// Reporting the result is what fills or clears the serial and model boxes.
			TestSetup.Report(page, result);
			return result;
		}

		/// <summary>
		/// Detects again, as the worker does after an update, which forgets the serial number.
		/// </summary>
		private static void Redetect(BaseInstrumentUpdateControl page)
		{
			// Clearing the remembered serial makes the next detection report FOUND_DIFFERENT
			// rather than FOUND_SAME, so the page shows what the instrument now holds.
			TestSetup.Set(page, "lastSerialNumberDetected", null);
			Assert.Equal("FOUND_DIFFERENT", Detect(page));
		}

		private static Control Control(BaseInstrumentUpdateControl page, string name)
		{
			return (Control)TestSetup.Get(page, name);
		}

		[Theory]
		[InlineData("apex", "501", "541 Apex")]
		[InlineData("cel35x", "352", "CEL-352")]
		public void DetectShowsEachInstrumentAndClearsWhenDetached(string kind, string model, string modelText)
		{
			BaseInstrumentUpdateControl page;
			string port;
			using (Instrument first = new Instrument(kind, "serial=1A2B3C4", "model=" + model))
			{
				// The port is kept so that a second instrument can be attached to the same port
				// after this one is disposed.
				port = first.Port;
				page = Page(kind, port);
				Assert.Equal("FOUND_DIFFERENT", Detect(page));
				Assert.Equal("1A2B3C4", Control(page, "serialNumber").Text);
				Assert.Equal(modelText, Control(page, "model").Text);
			}

			// After the instrument is disposed, detection finds nothing and the report clears both
			// boxes.
			Assert.Equal("FOUND_NO", Detect(page));
			Assert.Equal(string.Empty, Control(page, "serialNumber").Text);
			Assert.Equal(string.Empty, Control(page, "model").Text);

			// A new instrument on the same port with another serial is found again as different.
			using (new Instrument(kind, "port=" + port, "serial=7654321"))
			{
				Assert.Equal("FOUND_DIFFERENT", Detect(page));
				Assert.Equal("7654321", Control(page, "serialNumber").Text);
			}
		}

		[Theory]
		[InlineData("apex")]
		[InlineData("cel35x")]
		public void AuthorisationCodeIsRefused(string kind)
		{
			using (Instrument meter = new Instrument(kind, "serial=1A2B3C4"))
			{
				BaseInstrumentUpdateControl page = Page(kind, meter.Port);
				Detect(page);
				// OnIdle sets which groups are enabled from the detection state.
				page.OnIdle();
				Assert.True(Control(page, "passwordGroup").Enabled);

				Control(page, "password").Text = "123456";
				page.OnIdle();
				// 123456 is not an accepted code, so no upgrade is allowed and the upgrade group
				// stays disabled.
				Assert.Null(TestSetup.Get(page, "newModelAllowed"));
				Assert.False(Control(page, "upgradeGroup").Enabled);

				// A shorter code is not checked, and drops an upgrade found before
				TestSetup.Set(page, "newModelAllowed", "511");
				Control(page, "password").Text = "12345";
				// Shortening the code to five digits clears an upgrade allowed before and empties
				// the shown path.
				Assert.Null(TestSetup.Get(page, "newModelAllowed"));
				Assert.Equal(string.Empty, Control(page, "upgradePath").Text);
			}
		}

		[Theory]
		[InlineData("apex", "501", "511", "541 Apex to 510 Apex")]
		[InlineData("cel35x", "350", "350L", "CEL-350 to CEL-350 Lite")]
		[InlineData("cel35x", "350", "4448-B-002", "CEL-350 to 4448-B-002")]
		public void UpgradeBehindTheCodeCheckWritesTheNewModel(string kind, string model, string newModel, string path)
		{
			using (Instrument meter = new Instrument(kind, "serial=1A2B3C4", "model=" + model))
			{
				BaseInstrumentUpdateControl page = Page(kind, meter.Port);
				Detect(page);
				// Set directly, as a passed code check would set it.
				TestSetup.Set(page, "newModelAllowed", newModel);

				Assert.Equal("SUCCESS", TestSetup.Call(page, "UpgradeInstrument").ToString());
				// The property getter is called by its method name, get_UpgradePath. For example,
				// CEL-350 upgraded to 350L reads "CEL-350 to CEL-350 Lite".
				Assert.Equal(path, TestSetup.Call(page, "get_UpgradePath"));
				// Left open, the port would keep its old name and never see another instrument
				Assert.False(((SerialPortModel.SerialPort)TestSetup.Get(page, "port")).IsOpen);

				Redetect(page);
				// Detecting again shows that the instrument now reports the new model.
				Assert.Equal(newModel, TestSetup.Get(page, "lastModelDetected"));
			}
		}

		[Theory]
		[InlineData("apex")]
		[InlineData("cel35x")]
		public void SetSerialNumberBehindTheGateWritesIt(string kind)
		{
			using (Instrument meter = new Instrument(kind, "serial=1A2B3C4"))
			{
				BaseInstrumentUpdateControl page = Page(kind, meter.Port);
				Detect(page);
				Control(page, "setSerialNumber").Text = "7654321";

				Assert.Equal("SUCCESS", TestSetup.Call(page, "SerialNumberUpdate").ToString());

				Redetect(page);
				Assert.Equal("7654321", Control(page, "serialNumber").Text);
			}
		}

		[Fact]
		public void ApexSerialNumberRefusedByThePumpFails()
		{
			// With locked=1 the simulated pump refuses the serial write, and the page must report
			// that as FAILURE.
			using (Instrument meter = new Instrument("apex", "serial=1A2B3C4", "locked=1"))
			{
				BaseInstrumentUpdateControl page = Page("apex", meter.Port);
				Detect(page);
				Control(page, "setSerialNumber").Text = "7654321";

				Assert.Equal("FAILURE", TestSetup.Call(page, "SerialNumberUpdate").ToString());
			}
		}

		[Fact]
		public void ApexWithoutAModelReplyIsNotFound()
		{
			// With nomodel=1 the pump is not found, even though it has a serial, and the serial
			// box stays empty.
			using (Instrument meter = new Instrument("apex", "serial=1A2B3C4", "nomodel=1"))
			{
				BaseInstrumentUpdateControl page = Page("apex", meter.Port);
				Assert.Equal("FOUND_NO", Detect(page));
				Assert.Equal(string.Empty, Control(page, "serialNumber").Text);
			}
		}

		[Fact]
		public void Cel35xLcdAndBatteryBehindTheGateAreWritten()
		{
			using (Instrument meter = new Instrument("cel35x", "serial=1A2B3C4", "lcd=9626", "battery=250"))
			{
				BaseInstrumentUpdateControl page = Page("cel35x", meter.Port);
				Detect(page);
				((ComboBox)TestSetup.Get(page, "lcdSelection")).SelectedIndex = 1;
				((ComboBox)TestSetup.Get(page, "batterySelection")).SelectedIndex = 1;

				// Index 1 of each list is written to the instrument.
				Assert.Equal("SUCCESS", TestSetup.Call(page, "LcdUpdate").ToString());
				Assert.Equal("SUCCESS", TestSetup.Call(page, "BatteryUpdate").ToString());

				// A fresh page shows what the header now holds
				page = Page("cel35x", meter.Port);
				Detect(page);
				page.OnIdle();
				// The fresh page has made no selection of its own, so index 1 must come from the
				// values read back from the instrument and applied by OnIdle.
				Assert.Equal(1, ((ComboBox)TestSetup.Get(page, "lcdSelection")).SelectedIndex);
				Assert.Equal(1, ((ComboBox)TestSetup.Get(page, "batterySelection")).SelectedIndex);
			}
		}

		[Theory]
		[InlineData("apex", "cel35x")]
		[InlineData("cel35x", "apex")]
		public void NoReplyOrABadCheckFindsNothing(string kind, string otherKind)
		{
			// Three instruments run at once: one the page talks to, one of the other kind that
			// gives it no reply, and one of the same kind with corrupt=1.
			using (Instrument meter = new Instrument(kind, "serial=1A2B3C4"))
			using (Instrument silent = new Instrument(otherKind))
			using (Instrument spoilt = new Instrument(kind, "serial=1A2B3C4", "corrupt=1"))
			{
				BaseInstrumentUpdateControl page = Page(kind, meter.Port);
				// A good instrument is found first, so each FOUND_NO that follows must also clear
				// the remembered serial.
				Assert.Equal("FOUND_DIFFERENT", Detect(page));

				page.CommunicationSettings = new[] { silent.Port, "N" };
				Assert.Equal("FOUND_NO", Detect(page));
				Assert.Null(TestSetup.Get(page, "lastSerialNumberDetected"));

				page.CommunicationSettings = new[] { spoilt.Port, "N" };
				Assert.Equal("FOUND_NO", Detect(page));
				Assert.Null(TestSetup.Get(page, "lastSerialNumberDetected"));
			}
		}

		[Theory]
		[InlineData("apex", "501", "511")]
		[InlineData("cel35x", "350", "352")]
		public void AnotherInstrumentAtWriteTimeIsNotWritten(string kind, string model, string newModel)
		{
			using (Instrument meter = new Instrument(kind, "serial=1A2B3C4", "model=" + model))
			{
				BaseInstrumentUpdateControl page = Page(kind, meter.Port);
				Detect(page);
				TestSetup.Set(page, "newModelAllowed", newModel);
				Control(page, "setSerialNumber").Text = "7654321";
				// The code was checked, and the serial number typed, for another instrument
				TestSetup.Set(page, "lastSerialNumberDetected", "1A2B3C5");

				// Both writes fail, because the remembered serial 1A2B3C5 is not the attached
				// instrument's 1A2B3C4.
				Assert.Equal("FAILURE", TestSetup.Call(page, "UpgradeInstrument").ToString());
				Assert.Equal("FAILURE", TestSetup.Call(page, "SerialNumberUpdate").ToString());

				Redetect(page);
				// Detecting again shows the instrument unchanged, with its old serial and model.
				Assert.Equal("1A2B3C4", TestSetup.Get(page, "lastSerialNumberDetected"));
				Assert.Equal(model, TestSetup.Get(page, "lastModelDetected"));
			}
		}
	}
}
