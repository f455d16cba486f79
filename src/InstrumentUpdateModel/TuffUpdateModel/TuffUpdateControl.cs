using MelreRen.InstrumentUpdateModel.BaseInstrumentUpdateModel;

namespace MelreRen.InstrumentUpdateModel.TuffUpdateModel
{
    /// <summary>
    /// Page of the TUFF pump. Nothing says how a TUFF pump communicates, so the page keeps the
    /// base behaviour: it never finds an instrument.
    /// </summary>
    public class TuffUpdateControl : BaseInstrumentUpdateControl
    {
        public TuffUpdateControl()
        {
            instrumentType = EInstrument.TUFF_PUMP;
            instrumentTitle.Text = "TUFF";
            instrumentSubTitle.Text = "This program cannot identify or upgrade a TUFF pump.";
        }
    }
}
