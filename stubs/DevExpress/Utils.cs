// Stand-in for the DevExpress WinForms suite's DevExpress.Utils namespace: the enums and the
// appearance settings MelreRen uses.
using System.Drawing;

namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        False
    }

    public enum HorzAlignment
    {
        Default
    }

    /// <summary>
    /// Colours a control applies only while their Use flags are set.
    /// </summary>
    public class AppearanceObject
    {
        private readonly AppearanceOptions options = new AppearanceOptions();

        public Color BackColor { get; set; }

        public AppearanceOptions Options
        {
            get { return options; }
        }
    }

    public class AppearanceOptions
    {
        public bool UseBackColor { get; set; }
    }
}
