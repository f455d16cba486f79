using MelreRen.InstrumentUpdateModel.ApexUpdateModel;
using Xunit;

namespace MelreRen.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void ApexDetects()
		{
			TestSetup.LoadSettings("smoke");
			using (Instrument pump = new Instrument("apex", "serial=1A2B3C4", "model=501"))
			{
				ApexUpdateControl page = new ApexUpdateControl();
				page.CommunicationSettings = new[] { pump.Port, "N" };
				object result = TestSetup.Call(page, "DetectInstrument");
				Assert.Equal("FOUND_DIFFERENT", result.ToString());
				Assert.Equal("1A2B3C4", TestSetup.Get(page, "lastSerialNumberDetected"));
				Assert.Equal("501", TestSetup.Get(page, "lastModelDetected"));
			}
		}
	}
}
