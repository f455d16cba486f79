/*
 * Tests each USB CDC update page against a simulated instrument, reaching the page's private
 * fields and methods by name through TestSetup. Attach starts a simulator from key=value settings
 * and waits until it answers. Detected and Redetect run the page's DetectInstrument directly,
 * without its worker. Most tests then set private fields such as newModelAllowed or
 * lastSerialNumberDetected to get past or break a check before running an update method and
 * reading the result back. Each Instrument is disposed by a using block, which detaches it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using MelreRen.InstrumentUpdateModel.Apex2UpdateModel;
using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;
using MelreRen.InstrumentUpdateModel.dBadge2UpdateModel;
using MelreRen.InstrumentUpdateModel.VapexUpdateModel;
using MelreRen.InstrumentUpdateModel.Vortex3UpdateModel;
using MelreRen.Strings;
using Xunit;

namespace MelreRen.Tests
{
	/// <summary>
	/// The USB CDC pages (Apex2, Vapex, Vortex3, dBadge2) against simulated instruments, which the
	/// pages find by VID/PID in the registry.
	/// </summary>
	public class CdcInstrumentTests
	{
		/// <summary>
		/// The four keys of Pages; each theory that uses it runs once per key.
		/// </summary>
		public static readonly TheoryData<string> Kinds = new TheoryData<string> { "apex2", "vapex", "vortex3", "dbadge2" };

		/// <summary>
		/// What one page kind is expected to show and write.
		/// </summary>
		private sealed class Cdc
		{
			public Type Page;
			public string Model;		// as the instrument starts
			public string NewModel;		// as a passed code allows
			public string Path;			// as the upgrade success message shows it
		}

		/// <summary>
		/// Model is written to the simulator with underscores for spaces (see Attach). NewModel is
		/// put into newModelAllowed to pass the code check without a code.
		/// </summary>
		private static readonly Dictionary<string, Cdc> Pages = new Dictionary<string, Cdc>
		{
			{ "apex2", new Cdc { Page = typeof(Apex2UpdateControl), Model = "Apex2 Std", NewModel = "Apex2 Pro", Path = "Apex2 Std to Apex2 Pro" } },
			{ "vapex", new Cdc { Page = typeof(VapexUpdateControl), Model = "Vapex Std", NewModel = "Vapex Pro", Path = "Vapex Std to Vapex Pro" } },
			{ "vortex3", new Cdc { Page = typeof(Vortex3UpdateControl), Model = "Vortex3 Std", NewModel = "Vortex3 Pro", Path = "Vortex3 Std to Vortex3 Pro" } },
			{ "dbadge2", new Cdc { Page = typeof(dBadge2UpdateControl), Model = "dBadge2", NewModel = "dBadge2 Pro", Path = "dBadge2 to dBadge2 Pro" } },
		};

		/// <summary>
		/// Loads the "cdc" settings again before every page is created, then builds the page type
		/// for this kind by reflection.
		/// </summary>
		private static BaseInstrumentUpdateControl NewPage(string kind)
		{
			TestSetup.LoadSettings("cdc");
			return (BaseInstrumentUpdateControl)Activator.CreateInstance(Pages[kind].Page);
		}

		/// <summary>
		/// Serial and model come first and the extra settings follow, so Attach("vapex",
		/// "nomodel=1") gives serial=1A2B3C4, model=Vapex_Std, nomodel=1.
		/// </summary>
		private static Instrument Attach(string kind, params string[] more)
		{
			string[] settings = new string[more.Length + 2];
			settings[0] = "serial=1A2B3C4";
			settings[1] = "model=" + Pages[kind].Model.Replace(' ', '_');
			more.CopyTo(settings, 2);
			Instrument instrument = new Instrument(kind, settings);
			// The simulator starts a moment after its port appears: wait for its first answer
			try
			{
				using (System.IO.Ports.SerialPort probe = new System.IO.Ports.SerialPort(instrument.Port))
				{
					// ReadTo throws a TimeoutException if no ">" arrives within 5 s.
					probe.ReadTimeout = 5000;
					probe.Open();
					probe.Write("<3()>");
					probe.ReadTo(">");
				}
			}
			catch (Exception)
			{
				// Detaches the simulator before the exception goes on, so a failed attach leaves
				// nothing registered for the next test.
				instrument.Dispose();
				throw;
			}
			return instrument;
		}

		/// <summary>
		/// Attaches the instrument and lets the page detect it, as its worker does.
		/// </summary>
		private static Instrument Detected(BaseInstrumentUpdateControl page, string kind, params string[] more)
		{
			// The caller owns and disposes the returned instrument; it is disposed here only when
			// detection fails, just before the assertion throws.
			Instrument instrument = Attach(kind, more);
			string found = Detect(page);
			if (found != "FOUND_DIFFERENT")
			{
				instrument.Dispose();
			}
			Assert.Equal("FOUND_DIFFERENT", found);
			return instrument;
		}

		/// <summary>
		/// Detects afresh, as the worker does after each update, so the page reads the instrument again.
		/// </summary>
		private static void Redetect(BaseInstrumentUpdateControl page)
		{
			// With no serial number remembered, the same instrument counts as different, so
			// DetectInstrument reads its values again.
			TestSetup.Set(page, "lastSerialNumberDetected", null);
			Assert.Equal("FOUND_DIFFERENT", Detect(page));
		}

		private static string Detect(BaseInstrumentUpdateControl page)
		{
			// The result is compared by its text, such as "FOUND_NO" or "FOUND_DIFFERENT".
			return TestSetup.Call(page, "DetectInstrument").ToString();
		}

		/// <summary>
		/// update names a private method of the page, such as "UpgradeInstrument"; its result reads
		/// "SUCCESS" or "FAILURE".
		/// </summary>
		private static string Run(BaseInstrumentUpdateControl page, string update)
		{
			return TestSetup.Call(page, update).ToString();
		}

		/// <summary>
		/// field names a private control of the page.
		/// </summary>
		private static string Text(BaseInstrumentUpdateControl page, string field)
		{
			return ((Control)TestSetup.Get(page, field)).Text;
		}

		private static void SetText(BaseInstrumentUpdateControl page, string field, string text)
		{
			((Control)TestSetup.Get(page, field)).Text = text;
		}

		/// <summary>
		/// Checks about every 20 ms for up to 5 s, then checks once more, so a condition met just
		/// as time runs out still passes.
		/// </summary>
		private static bool WaitFor(Func<bool> condition)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition() && watch.ElapsedMilliseconds < 5000)
			{
				// The worker reports to this thread, as to the program's window thread
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return condition();
		}

		/// <summary>
		/// Unlike the other tests, this one lets the page's own worker detect the instrument, so it
		/// waits for the fields instead of calling DetectInstrument.
		/// </summary>
		[Theory]
		[MemberData(nameof(Kinds))]
		public void DetectsWithinSecondsAndClearsOnDetach(string kind)
		{
			BaseInstrumentUpdateControl page = NewPage(kind);
			page.StartInstrumentCommunicationThread();
			try
			{
				using (Attach(kind))
				{
					Assert.True(WaitFor(() => Text(page, "serialNumber") == "1A2B3C4"));
					Assert.Equal(Pages[kind].Model, Text(page, "model"));
				}
				Assert.True(WaitFor(() => Text(page, "serialNumber") == string.Empty));
				Assert.Equal(string.Empty, Text(page, "model"));

				// Attached again, it is found again
				using (Attach(kind))
				{
					Assert.True(WaitFor(() => Text(page, "serialNumber") == "1A2B3C4"));
				}
			}
			finally
			{
				// Stops the worker and waits until it is idle, so it cannot poll ports during a
				// later test; a timeout here is not asserted.
				page.KillInstrumentCommunicationThread();
				BackgroundWorker worker = (BackgroundWorker)TestSetup.Get(page, "communicationThread");
				WaitFor(() => !worker.IsBusy);
			}
		}

		/// <summary>
		/// Only the pumps are tried; the simulator's nomodel=1 leaves the model read unanswered.
		/// </summary>
		[Theory]
		[InlineData("vapex")]
		[InlineData("vortex3")]
		public void PumpWithoutAModelReplyIsNotFound(string kind)
		{
			BaseInstrumentUpdateControl page = NewPage(kind);
			using (Attach(kind, "nomodel=1"))
			{
				Assert.Equal("FOUND_NO", Detect(page));
				Assert.Null(TestSetup.Get(page, "lastSerialNumberDetected"));
			}
		}

		/// <summary>
		/// Setting password runs the page's text-change handling, which is where the code is
		/// checked.
		/// </summary>
		[Theory]
		[MemberData(nameof(Kinds))]
		public void CodeIsCheckedOnlyAtSixDigitsAndRefused(string kind)
		{
			BaseInstrumentUpdateControl page = NewPage(kind);
			using (Detected(page, kind))
			{
				// A short code allows nothing; a 6-digit one goes to the code stand-in, which
				// refuses it
				TestSetup.Set(page, "newModelAllowed", Pages[kind].NewModel);
				// newModelAllowed was set beforehand, so this shows a short code clears it and
				// does not just leave it unset.
				SetText(page, "password", "12345");
				Assert.Null(TestSetup.Get(page, "newModelAllowed"));

				SetText(page, "password", "123456");
				Assert.Null(TestSetup.Get(page, "newModelAllowed"));
				Assert.Equal(string.Empty, Text(page, "upgradePath"));
				Assert.Equal(SRGeneral.EnterAuthorisationCode, Text(page, "instrumentSubTitle"));
				// OnIdle refreshes which controls are enabled; with no model allowed the upgrade
				// group is off.
				page.OnIdle();
				Assert.False(((Control)TestSetup.Get(page, "upgradeGroup")).Enabled);
			}
		}

		/// <summary>
		/// Setting newModelAllowed stands in for a passed code, which the code generator here never
		/// gives.
		/// </summary>
		[Theory]
		[MemberData(nameof(Kinds))]
		public void UpgradeBehindTheCheckWritesTheModel(string kind)
		{
			BaseInstrumentUpdateControl page = NewPage(kind);
			using (Detected(page, kind))
			{
				TestSetup.Set(page, "newModelAllowed", Pages[kind].NewModel);
				Assert.Equal("SUCCESS", Run(page, "UpgradeInstrument"));
				// get_UpgradePath calls the UpgradePath property's getter by its accessor name.
				Assert.Equal(Pages[kind].Path, TestSetup.Call(page, "get_UpgradePath"));

				// Reading the instrument again confirms the simulator now holds the new model.
				Redetect(page);
				Assert.Equal(Pages[kind].NewModel, TestSetup.Get(page, "lastModelDetected"));
			}
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void SerialNumberBehindTheGateIsWritten(string kind)
		{
			BaseInstrumentUpdateControl page = NewPage(kind);
			using (Detected(page, kind))
			{
				// A 7-character serial number, like the one the simulator starts with.
				SetText(page, "setSerialNumber", "7654321");
				Assert.Equal("SUCCESS", Run(page, "SerialNumberUpdate"));

				Redetect(page);
				Assert.Equal("7654321", TestSetup.Get(page, "lastSerialNumberDetected"));
			}
		}

		/// <summary>
		/// Each pass writes both settings and reads them back: on = true selects Bluetooth index 1
		/// and audio index 0, then expects BLUETOOTH_ENABLED and AUDIO_DISABLED; the second pass
		/// expects the reverse.
		/// </summary>
		[Fact]
		public void DBadge2BluetoothAndAudioBehindTheGateAreWritten()
		{
			BaseInstrumentUpdateControl page = NewPage("dbadge2");
			// The badge holds audio inverted: 0 is on
			using (Detected(page, "dbadge2", "bluetooth=0", "audio=0"))
			{
				// audio=0 is read as AUDIO_ENABLED, as the comment above says.
				Assert.Equal("AUDIO_ENABLED", TestSetup.Get(page, "lastAudio").ToString());
				foreach (bool on in new[] { true, false })
				{
					((ComboBoxEdit)TestSetup.Get(page, "bluetoothSelection")).SelectedIndex = on ? 1 : 0;
					((ComboBoxEdit)TestSetup.Get(page, "audioSelection")).SelectedIndex = on ? 0 : 1;
					Assert.Equal("SUCCESS", Run(page, "BluetoothUpdate"));
					Assert.Equal("SUCCESS", Run(page, "AudioUpdate"));

					Redetect(page);
					Assert.Equal(on ? "BLUETOOTH_ENABLED" : "BLUETOOTH_DISABLED", TestSetup.Get(page, "lastBluetooth").ToString());
					Assert.Equal(on ? "AUDIO_DISABLED" : "AUDIO_ENABLED", TestSetup.Get(page, "lastAudio").ToString());
				}
			}
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void RefusedRepliesAndOtherInstrumentsChangeNothing(string kind)
		{
			BaseInstrumentUpdateControl page = NewPage(kind);
			// dBadge2 pages have Bluetooth and audio writes as well; the pumps have only upgrade
			// and serial number.
			string[] updates = page is dBadge2UpdateControl
				? new[] { "UpgradeInstrument", "SerialNumberUpdate", "BluetoothUpdate", "AudioUpdate" }
				: new[] { "UpgradeInstrument", "SerialNumberUpdate" };

			// Writes answered ERR,Locked, not OK, fail
			using (Detected(page, kind, "locked=1"))
			{
				// Both values are set so the other checks pass and only the locked reply is left
				// to cause the failure.
				TestSetup.Set(page, "newModelAllowed", Pages[kind].NewModel);
				SetText(page, "setSerialNumber", "7654321");
				foreach (string update in updates)
				{
					Assert.Equal("FAILURE", Run(page, update));
				}
			}

			// No instrument registered: nothing found, and the last one is forgotten
			Assert.Equal("FOUND_NO", Detect(page));
			Assert.Null(TestSetup.Get(page, "lastSerialNumberDetected"));

			// An ERR, reply to the serial number read is no instrument
			using (Attach(kind, "busy=1"))
			{
				Assert.Equal("FOUND_NO", Detect(page));
			}

			// Another instrument at write time is not written
			using (Detected(page, kind))
			{
				// The remembered serial number no longer matches the attached instrument, so every
				// write must fail.
				TestSetup.Set(page, "lastSerialNumberDetected", "7654321");
				foreach (string update in updates)
				{
					Assert.Equal("FAILURE", Run(page, update));
				}
				// Reading again shows that serial number and model are unchanged.
				Redetect(page);
				Assert.Equal("1A2B3C4", TestSetup.Get(page, "lastSerialNumberDetected"));
				Assert.Equal(Pages[kind].Model, TestSetup.Get(page, "lastModelDetected"));
			}
		}
	}
}
