// Stand-in of the host program: its one colour theme, the system colours.
using System.Drawing;
using ZoneFiveSoftware.Common.Visuals;

namespace BrareTia
{
    public class VisualTheme : ITheme
    {
        public Color Window { get { return SystemColors.Window; } }
        public Color WindowText { get { return SystemColors.WindowText; } }
        public Color Control { get { return SystemColors.Control; } }
        public Color ControlText { get { return SystemColors.ControlText; } }
        public Color Border { get { return SystemColors.ControlDark; } }
        public Color Selected { get { return SystemColors.Highlight; } }
    }
}
