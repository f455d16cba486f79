using System;
using System.ComponentModel;
using System.Windows.Forms;
using MelreRen.InstrumentUpdateModel;
using MelreRen.InstrumentUpdateModel.ApexUpdateModel;
using Xunit;

namespace MelreRen.Tests
{
	public class PageTests
	{
		[Theory]
		[InlineData(typeof(ApexUpdateControl), "Apex", "APEX_PUMP")]
		[InlineData(typeof(InstrumentUpdateModel.Apex2UpdateModel.Apex2UpdateControl), "Apex2", "APEX2")]
		[InlineData(typeof(InstrumentUpdateModel.VapexUpdateModel.VapexUpdateControl), "Vapex", "VAPEX")]
		[InlineData(typeof(InstrumentUpdateModel.Vortex3UpdateModel.Vortex3UpdateControl), "Vortex3", "VORTEX3")]
		[InlineData(typeof(InstrumentUpdateModel.Cel24xUpdateModel.Cel24xUpdateControl), "CEL-24X", "CEL_24X")]
		[InlineData(typeof(InstrumentUpdateModel.Cel62xUpdateModel.Cel62xUpdateControl), "CEL-62X", "CEL_62X")]
		[InlineData(typeof(InstrumentUpdateModel.Cel63xUpdateModel.Cel63xUpdateControl), "CEL-63X", "CEL_63X")]
		[InlineData(typeof(InstrumentUpdateModel.Cel35xUpdateModel.Cel35xUpdateControl), "CEL-35X", "CEL_35X")]
		[InlineData(typeof(InstrumentUpdateModel.dBadge2UpdateModel.dBadge2UpdateControl), "dBadge2", "DBADGE2")]
		public void EachPageNamesItsOwnInstrument(Type pageType, string title, string instrument)
		{
			TestSetup.LoadSettings("pages");
			using (InstrumentUpdateControl page = (InstrumentUpdateControl)Activator.CreateInstance(pageType))
			{
				Assert.Equal(title, ((Control)TestSetup.Get(page, "instrumentTitle")).Text);
				Assert.Contains(" " + title + " ", ((Control)TestSetup.Get(page, "instrumentSubTitle")).Text);
				Assert.Equal(instrument, page.InstrumentType.ToString());
			}
		}

		/// <summary>
		/// The Apex page as the program runs it, counting the code checks it makes.
		/// </summary>
		private sealed class CheckedApexPage : ApexUpdateControl
		{
			public int Checks;

			public void Detected(string serial, string model)
			{
				lastSerialNumberDetected = serial;
				lastModelDetected = model;
				CommunicationProgressChanged(new ProgressChangedEventArgs(0, ECommunicationProgress.FOUND_DIFFERENT));
			}

			protected override string DetermineNewModel()
			{
				Checks++;
				return base.DetermineNewModel();
			}
		}

		[Fact]
		public void OnlyASixDigitCodeIsCheckedAndAWrongOneIsRefused()
		{
			TestSetup.LoadSettings("codes");
			using (CheckedApexPage page = new CheckedApexPage())
			{
				page.Detected("1A2B3C4", "500");
				Control password = (Control)TestSetup.Get(page, "password");

				password.Text = "12345";
				Assert.Equal(0, page.Checks);

				password.Text = "123456";
				page.OnIdle();
				Assert.Equal(1, page.Checks);
				Assert.Equal("1A2B3C4", ((Control)TestSetup.Get(page, "serialNumber")).Text);
				Assert.Equal(string.Empty, ((Control)TestSetup.Get(page, "upgradePath")).Text);
				Assert.True(((Control)TestSetup.Get(page, "passwordGroup")).Enabled);
				Assert.False(((Control)TestSetup.Get(page, "upgradeGroup")).Enabled);
			}
		}
	}
}
