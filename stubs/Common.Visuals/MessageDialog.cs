// Stand-in of the host program's plug-in API: only the members the plug-ins call.
using System.Windows.Forms;

namespace ZoneFiveSoftware.Common.Visuals
{
    public static class MessageDialog
    {
        public static DialogResult Show(string text)
        {
            return MessageBox.Show(text);
        }
    }
}
