// Stand-in for the DevExpress WinForms suite's tree list blending component. The main form only
// creates one, so it does nothing.
using System.ComponentModel;

namespace DevExpress.XtraTreeList.Blending
{
    public class XtraTreeListBlending : Component
    {
    }
}
