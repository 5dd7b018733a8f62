// Stand-in of the host program: its settings window, one tab per plug-in settings page.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZoneFiveSoftware.Common.Visuals;
using Button = ZoneFiveSoftware.Common.Visuals.Button;

namespace BrareTia
{
    public class SettingsDialog : Form
    {
        public SettingsDialog(IList<ISettingsPage> pages, ITheme theme)
        {
            Text = "Settings";
            Size = new Size(640, 480);
            StartPosition = FormStartPosition.CenterParent;

            if (pages.Count == 0)
                Controls.Add(new Label { Text = "No plug-in has settings.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            else
            {
                TabControl tabs = new TabControl();
                tabs.Dock = DockStyle.Fill;
                foreach (ISettingsPage page in pages)
                {
                    TabPage tab = new TabPage(page.Title);
                    Control control = page.CreatePageControl();
                    control.Dock = DockStyle.Fill;
                    tab.Controls.Add(control);
                    page.ThemeChanged(theme);
                    tabs.TabPages.Add(tab);
                }
                Controls.Add(tabs);
            }

            Button close = new Button();
            close.Text = "Close";
            close.Click += delegate { Close(); };
            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Bottom;
            bar.Height = 34;
            bar.FlowDirection = FlowDirection.RightToLeft;
            bar.Controls.Add(close);
            Controls.Add(bar);
        }
    }
}
