/*
 * Tests of the worker loop that a page inherits, using a subclass that counts upgrades, fixes the
 * detection result and records each reported progress state. Each test starts the loop through
 * Run, pumps the message queue so progress reaches the page, then checks counts, mode, serial and
 * reports before stopping the worker.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using MelreRen.InstrumentUpdateModel;
using Xunit;

namespace MelreRen.Tests
{
	/// <summary>
	/// The rules of the worker loop every page runs on, seen through a page that counts what the
	/// loop asks of it.
	/// </summary>
	public class WorkerTests
	{
		private sealed class CountingPage : InstrumentUpdateControl
		{
			public int Upgrades;
			public readonly List<string> Reports = new List<string>();

			/// <summary>
			/// The serial and upgrade flag are set before the thread starts, so its first pass
			/// already sees them.
			/// </summary>
			public void Run(bool upgrade, bool upgradePerformedIn)
			{
				lastSerialNumberDetected = "1A2B3C4";
				upgradePerformed = upgradePerformedIn;
				CommunicationMode = upgrade ? ECommunicationMode.UPGRADE : ECommunicationMode.DETECT;
				StartInstrumentCommunicationThread();
			}

			public bool Detecting
			{
				get { return CommunicationMode == ECommunicationMode.DETECT; }
			}

			public string Serial
			{
				get { return lastSerialNumberDetected; }
			}

			/// <summary>
			/// Exposes the page's worker type and its delay, so a test can use them without
			/// starting the loop.
			/// </summary>
			public BackgroundWorker NewThread()
			{
				return new CommunicationThread(this);
			}

			public static bool DelayFor(BackgroundWorker thread, int waitMS)
			{
				return ((CommunicationThread)thread).DelayFor(waitMS);
			}

			protected override EUpgrade UpgradeInstrument()
			{
				Upgrades++;
				return EUpgrade.SUCCESS;
			}

			protected override EDetection DetectInstrument()
			{
				lastSerialNumberDetected = "1A2B3C4";
				return EDetection.FOUND_DIFFERENT;
			}

			protected override void CommunicationProgressChanged(ProgressChangedEventArgs e)
			{
				// Each progress state is expected to carry the result's name as its text.
				Reports.Add(e.UserState.ToString());
			}
		}

		/// <summary>
		/// Progress reaches the page through the thread's message queue, as in the program.
		/// </summary>
		private static void Pump(int ms)
		{
			System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
			while (watch.ElapsedMilliseconds < ms)
			{
				// Progress callbacks queued for this thread run only here; without pumping,
				// Reports would stay empty.
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		[Fact]
		public void AnUpdateRunsOnceThenDetectionResumes()
		{
			CountingPage page = new CountingPage();
			page.Run(true, false);
			Pump(300);
			Assert.Equal(1, page.Upgrades);
			Assert.True(page.Detecting);
			// A single upgrade pass is expected to clear the serial and switch the page back to
			// detection.
			Assert.Null(page.Serial);

			Pump(1200);
			page.KillInstrumentCommunicationThread();
			Assert.Equal(1, page.Upgrades);
			// With no upgrade flagged, detection reports its own result, and no second upgrade
			// happens.
			Assert.Equal(new[] { "UPGRADE_SUCCEEDED", "FOUND_DIFFERENT" }, page.Reports);
		}

		[Fact]
		public void AfterAnUpgradeDetectionReportsNothingAndForgetsTheSerial()
		{
			CountingPage page = new CountingPage();
			page.Run(false, true);
			Pump(1500);
			page.KillInstrumentCommunicationThread();

			Assert.Null(page.Serial);
			// With the upgrade flag set, the page is expected to report FOUND_NO and clear the
			// serial, although detection returns FOUND_DIFFERENT.
			Assert.Equal(new[] { "FOUND_NO" }, page.Reports);
		}

		[Fact]
		public void DisposingThePageStopsItsWorker()
		{
			CountingPage page = new CountingPage();
			page.Run(false, false);
			// The worker is read from the private field before disposal, so it can still be
			// checked afterwards.
			BackgroundWorker worker = (BackgroundWorker)TestSetup.Get(page, "communicationThread");
			page.Dispose();
			Pump(300);

			Assert.False(worker.IsBusy);
		}

		[Fact]
		public void DelayStopsEarlyOnCancel()
		{
			CountingPage page = new CountingPage();
			BackgroundWorker thread = page.NewThread();
			Assert.True(CountingPage.DelayFor(thread, 30));

			thread.CancelAsync();
			System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
			// After cancellation, a 5000 ms delay must return false in under a second.
			Assert.False(CountingPage.DelayFor(thread, 5000));
			Assert.True(watch.ElapsedMilliseconds < 1000);
		}
	}
}
