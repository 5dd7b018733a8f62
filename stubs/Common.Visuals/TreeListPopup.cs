// Stand-in of the host program's tree list popup: only the members the plug-ins call,
// as a plain borderless WinForms window holding a TreeList.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZoneFiveSoftware.Common.Visuals
{
    /// <summary>
    /// A drop-down list: shown under a control by Popup, it closes when a row is clicked
    /// (raising ItemSelected with that row's element) or when it loses the focus.
    /// </summary>
    public class TreeListPopup : Form
    {
        public class ItemSelectedEventArgs : EventArgs
        {
            private object item;

            public ItemSelectedEventArgs(object item)
            {
                this.item = item;
            }

            public object Item
            {
                get { return item; }
            }
        }

        public delegate void ItemSelectedEventHandler(object sender, ItemSelectedEventArgs e);

        public event ItemSelectedEventHandler ItemSelected;

        private const int maxVisibleRows = 10;
        private TreeList tree = new TreeList();

        public TreeListPopup()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            Padding = new Padding(1);
            BackColor = SystemColors.ControlDark;

            tree.Dock = DockStyle.Fill;
            tree.NumHeaderRows = TreeList.HeaderRows.None;
            tree.RowHotlightMouse = true;
            tree.MouseClick += OnTreeMouseClick;
            Controls.Add(tree);
        }

        public TreeList Tree
        {
            get { return tree; }
        }

        public void ThemeChanged(ITheme visualTheme)
        {
            if (visualTheme != null)
                BackColor = visualTheme.Border;
            tree.ThemeChanged(visualTheme);
        }

        /// <summary>
        /// Shows the list under a rectangle given in screen coordinates.
        /// </summary>
        public void Popup(Rectangle screenRect)
        {
            int rowCount = Math.Max(1, Math.Min(tree.RowCount, maxVisibleRows));
            Size size = new Size(Math.Max(screenRect.Width, 100), rowCount * tree.DefaultRowHeight + Padding.Vertical);
            if (tree.Columns.Count == 1)
                tree.Columns[0].Width = size.Width - Padding.Horizontal - (tree.RowCount > maxVisibleRows ? SystemInformation.VerticalScrollBarWidth : 0);

            Location = new Point(screenRect.Left, screenRect.Bottom);
            Size = size;
            Show();
            Activate();
        }

        private void OnTreeMouseClick(object sender, MouseEventArgs e)
        {
            TreeList.RowHitState hitState;
            object element = tree.RowHitTest(e.Location, out hitState);
            if (hitState != TreeList.RowHitState.Cell)
                return;

            if (ItemSelected != null)
                ItemSelected(this, new ItemSelectedEventArgs(element));
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
                Close();
            base.OnKeyDown(e);
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            Close();
        }
    }
}
