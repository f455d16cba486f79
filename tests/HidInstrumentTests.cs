/*
 * Exercises the three HID meter pages against a simulated meter whose presence, identity and
 * checksum behaviour are set through SIM_HID_ environment variables. Each test plugs in a meter
 * with Plug, builds the page with Page, and calls the page's non-public detection and write
 * methods through TestSetup's reflection helpers. Detection results are fed back with
 * TestSetup.Report, as the page's worker would feed them. Writes are checked by reading the meter
 * back through the same page.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using MelreRen.InstrumentUpdateModel;
using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;
using MelreRen.InstrumentUpdateModel.Cel24xUpdateModel;
using MelreRen.InstrumentUpdateModel.Cel62xUpdateModel;
using MelreRen.InstrumentUpdateModel.Cel63xUpdateModel;
using MelreRen.UsbModel;
using Xunit;

namespace MelreRen.Tests
{
	/// <summary>
	/// The CEL-24X, CEL-62X and CEL-63X pages through Hid against the simulated HID meter.
	/// </summary>
	public class HidInstrumentTests
	{
		private const string SERIAL = "1A2B3C4";

		/// <summary>
		/// Unplugs the simulated meter and plugs in a fresh one (none when pid is null).
		/// </summary>
		private static void Plug(string pid, string model, string serial = SERIAL)
		{
			// Every variable is cleared first, including the bad-checksum flag, so no setting
			// leaks from a previous test.
			foreach (string name in new[] { "SIM_HID_VID", "SIM_HID_PID", "SIM_HID_SERIAL", "SIM_HID_MODEL", "SIM_HID_BADSUM" })
			{
				Environment.SetEnvironmentVariable(name, null);
			}
			// The stand-in reads the variables at each enumeration.
			new Hid().LocateHID(IntPtr.Zero, false);
			// With a null pid the variables stay cleared, so the next enumeration finds no meter.
			if (pid != null)
			{
				Environment.SetEnvironmentVariable("SIM_HID_VID", "1781");
				Environment.SetEnvironmentVariable("SIM_HID_PID", pid);
				Environment.SetEnvironmentVariable("SIM_HID_SERIAL", serial);
				Environment.SetEnvironmentVariable("SIM_HID_MODEL", model);
			}
		}

		private static BaseInstrumentUpdateControl Page(string page)
		{
			switch (page)
			{
				case "CEL-24X": return new Cel24xUpdateControl();
				case "CEL-62X": return new Cel62xUpdateControl();
				// Any name other than the first two gives the CEL-63X page.
				default: return new Cel63xUpdateControl();
			}
		}

		private static string Detect(BaseInstrumentUpdateControl page)
		{
			// DetectInstrument returns an enum value, and its name is compared as text.
			return TestSetup.Call(page, "DetectInstrument").ToString();
		}

		private static string Text(BaseInstrumentUpdateControl page, string field)
		{
			return ((Control)TestSetup.Get(page, field)).Text;
		}

		private static string Send(BaseInstrumentUpdateControl page, string method)
		{
			return (string)TestSetup.Call(page, method);
		}

		[Theory]
		[InlineData("CEL-24X", "0F1C", "CEL-242")]
		[InlineData("CEL-62X", "0F15", "CEL-620B")]
		[InlineData("CEL-63X", "0F1E", "CEL-631C")]
		public void DetectShowsSerialAndModel(string name, string pid, string model)
		{
			Plug(pid, model);
			BaseInstrumentUpdateControl page = Page(name);
			// The first detection of a meter gives FOUND_DIFFERENT. Reporting it fills the page's
			// serial and model boxes, and a second detection of the same meter then gives
			// FOUND_SAME.
			Assert.Equal("FOUND_DIFFERENT", Detect(page));
			TestSetup.Report(page, "FOUND_DIFFERENT");
			Assert.Equal(SERIAL, Text(page, "serialNumber"));
			Assert.Equal(model, Text(page, "model"));
			Assert.Equal("FOUND_SAME", Detect(page));
		}

		[Theory]
		[InlineData("CEL-24X", "0F1C", "CEL-240")]
		[InlineData("CEL-62X", "0F15", "CEL-62X")]
		[InlineData("CEL-63X", "0F1E", "CEL-63X")]
		public void AuthorisationCodeIsCheckedAtSixDigits(string name, string pid, string model)
		{
			Plug(pid, model);
			BaseInstrumentUpdateControl page = Page(name);
			Detect(page);
			Control password = (Control)TestSetup.Get(page, "password");
			// A six-digit code is checked at once. 123456 does not unlock an upgrade, so
			// newModelAllowed stays null, no upgrade path is shown and the subtitle still asks for
			// the code.
			password.Text = "123456";
			Assert.Null(TestSetup.Get(page, "newModelAllowed"));
			Assert.Equal(string.Empty, Text(page, "upgradePath"));
			Assert.Equal("Enter the upgrade authorisation code.", Text(page, "instrumentSubTitle"));
			// A shorter code drops an earlier unlock instead of keeping it.
			TestSetup.Set(page, "newModelAllowed", model);
			password.Text = "12345";
			Assert.Null(TestSetup.Get(page, "newModelAllowed"));
		}

		[Theory]
		[InlineData("CEL-24X", "0F1C", "CEL-240", "CEL-244")]
		[InlineData("CEL-62X", "0F15", "CEL-620A", "CEL-621C")]
		[InlineData("CEL-63X", "0F1E", "CEL-630B", "CEL-633A")]
		public void UpgradeWritesTheNewModel(string name, string pid, string model, string newModel)
		{
			Plug(pid, model);
			BaseInstrumentUpdateControl page = Page(name);
			Detect(page);
			// Behind the check: what a passed check sets.
			TestSetup.Set(page, "newModelAllowed", newModel);
			Assert.Equal("SUCCESS", TestSetup.Call(page, "UpgradeInstrument").ToString());
			Assert.Equal(newModel, Send(page, "ReadModel"));
			// UpgradePath is a non-public property on InstrumentUpdateControl and is read by
			// reflection. For CEL-240 upgraded to CEL-244, it must read "CEL-240 to CEL-244".
			PropertyInfo path = typeof(InstrumentUpdateControl).GetProperty("UpgradePath", BindingFlags.Instance | BindingFlags.NonPublic);
			Assert.Equal(model + " to " + newModel, path.GetValue(page));
		}

		[Theory]
		[InlineData("CEL-24X", "0F1C", "CEL-246")]
		[InlineData("CEL-62X", "0F15", "CEL-621A")]
		[InlineData("CEL-63X", "0F1E", "CEL-632B")]
		public void SetSerialNumberWritesIt(string name, string pid, string model)
		{
			Plug(pid, model);
			BaseInstrumentUpdateControl page = Page(name);
			Detect(page);
			// Behind the engineering/distributor gate: the set-serial box and the worker's method.
			((Control)TestSetup.Get(page, "setSerialNumber")).Text = "7654321";
			Assert.Equal("SUCCESS", TestSetup.Call(page, "SerialNumberUpdate").ToString());
			// Reading back through the page confirms that the meter itself now holds the new
			// serial.
			Assert.Equal("7654321", Send(page, "ReadSerialNumber"));
		}

		/// <summary>
		/// Each page with its meter and a model it may hold.
		/// </summary>
		public static readonly TheoryData<string, string, string> Meters = new TheoryData<string, string, string>
		{
			{ "CEL-24X", "0F1C", "CEL-240" },
			{ "CEL-62X", "0F15", "CEL-62X" },
			{ "CEL-63X", "0F1E", "CEL-63X" },
		};

		[Theory]
		[InlineData("CEL-24X", "CEL-240")]
		[InlineData("CEL-62X", "CEL-62X")]
		[InlineData("CEL-63X", "CEL-63X")]
		public void NoMeterLeavesThePageEmpty(string name, string model)
		{
			// Plug with a null pid removes the meter. Both writes must then fail, even with an
			// upgrade already allowed.
			Plug(null, null);
			BaseInstrumentUpdateControl page = Page(name);
			Assert.Equal("FOUND_NO", Detect(page));
			TestSetup.Report(page, "FOUND_NO");
			Assert.Equal(string.Empty, Text(page, "serialNumber"));
			Assert.Equal(string.Empty, Text(page, "model"));
			TestSetup.Set(page, "newModelAllowed", model);
			Assert.Equal("FAILURE", TestSetup.Call(page, "UpgradeInstrument").ToString());
			Assert.Equal("FAILURE", TestSetup.Call(page, "SerialNumberUpdate").ToString());
		}

		[Theory]
		[MemberData(nameof(Meters))]
		public void ReplyThatIsNotOkFailsTheWrite(string name, string pid, string model)
		{
			Plug(pid, model);
			BaseInstrumentUpdateControl page = Page(name);
			Detect(page);
			// The meter answers ERR to a serial that breaks its command frame.
			((Control)TestSetup.Get(page, "setSerialNumber")).Text = "76)4321";
			Assert.Equal("FAILURE", TestSetup.Call(page, "SerialNumberUpdate").ToString());
			// The failed write leaves the original serial in the meter.
			Assert.Equal(SERIAL, Send(page, "ReadSerialNumber"));
		}

		[Theory]
		[MemberData(nameof(Meters))]
		public void BadCheckSumGivesNoSerial(string name, string pid, string model)
		{
			Plug(pid, model);
			// This is set after Plug, because Plug clears this variable.
			Environment.SetEnvironmentVariable("SIM_HID_BADSUM", "1");
			BaseInstrumentUpdateControl page = Page(name);
			Detect(page);
			TestSetup.Report(page, "FOUND_DIFFERENT");
			// With a bad checksum the serial reply is discarded, so the box stays empty even after
			// FOUND_DIFFERENT is reported.
			Assert.Equal(string.Empty, Text(page, "serialNumber"));
		}

		[Theory]
		[MemberData(nameof(Meters))]
		public void DifferentMeterAtWriteTimeIsNotWritten(string name, string pid, string model)
		{
			int timeout = Hid.swapReportTimeoutMs;
			// The swap timeout is static, so it is shortened to 100 ms for this test and restored
			// in the finally block.
			Hid.swapReportTimeoutMs = 100;
			try
			{
				Plug(pid, model);
				BaseInstrumentUpdateControl page = Page(name);
				Detect(page);
				TestSetup.Set(page, "newModelAllowed", "CEL-XXXX");
				((Control)TestSetup.Get(page, "setSerialNumber")).Text = "1111111";
				// Replugging with the same pid and model but another serial simulates a different
				// meter of the same kind.
				Plug(pid, model, "7654321");
				// The first swap finds the old meter gone; the next finds the new one.
				Assert.Equal("FAILURE", TestSetup.Call(page, "UpgradeInstrument").ToString());
				Assert.Equal("FAILURE", TestSetup.Call(page, "UpgradeInstrument").ToString());
				Assert.Equal("FAILURE", TestSetup.Call(page, "SerialNumberUpdate").ToString());
				// Neither write reached the new meter: its model is unchanged and its serial is
				// still 7654321, not 1111111.
				Assert.Equal(model, Send(page, "ReadModel"));
				Assert.Equal("7654321", Send(page, "ReadSerialNumber"));
			}
			finally
			{
				Hid.swapReportTimeoutMs = timeout;
			}
		}
	}
}
