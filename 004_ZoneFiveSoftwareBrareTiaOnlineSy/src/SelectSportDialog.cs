/*
 * A fixed-size dialog that lists the online service's sports in a TreeList, one row per string in
 * AllSports, and remembers the one picked. The Sport setter preselects a row, and OnSportSelected
 * copies each non-empty selection back into the sport field, so Sport returns the latest choice. A
 * double click or OK ends the dialog with DialogResult.OK, and Cancel ends it with Cancel.
 * SportLabelProvider turns each stored sport string into the text and image that Sports supplies.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using ZoneFiveSoftware.Common.Visuals;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    /// <summary>
    /// Lets the user pick the online sport of an activity category.
    /// </summary>
    class SelectSportDialog : Form
    {
        /// <summary>
        /// The sports of the online service, in the order shown.
        /// </summary>
        public static readonly string[] AllSports = {
            "Running", "Cycling", "Swimming", "Walking", "Walking: Hiking", "Gym: Yoga", "Gym: Strength", "Other"
        };

        private Label categoryLabel = new Label();
        private TreeList sportList = new TreeList();
        private System.Windows.Forms.Button okButton = new System.Windows.Forms.Button();
        private System.Windows.Forms.Button cancelButton = new System.Windows.Forms.Button();
        /// <summary>
        /// Null until a sport is set or picked, and returned unchanged by Sport, so accepting
        /// without any selection yields null.
        /// </summary>
        private string sport = null;

        public SelectSportDialog()
        {
            Text = ResourceLookup.UI_Text_SelectSport;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 330);

            categoryLabel.SetBounds(10, 10, 280, 20);

            sportList.SetBounds(10, 35, 280, 250);
            sportList.NumHeaderRows = TreeList.HeaderRows.None;
            sportList.DefaultRowHeight = 28;
            sportList.RowHotlightMouse = true;
            sportList.Columns.Add(new TreeList.Column("Sport", ResourceLookup.UI_Text_Sport, 260, StringAlignment.Near));
            sportList.LabelProvider = new SportLabelProvider();
            // The rows are the AllSports strings themselves, so selection and the Sport value use
            // the same keys, e.g. "Walking: Hiking".
            sportList.RowData = AllSports;
            sportList.SelectedChanged += OnSportSelected;
            // On a dialog shown with ShowDialog, setting DialogResult closes it with the sport
            // selected last.
            sportList.DoubleClick += delegate(object sender, EventArgs e) { DialogResult = DialogResult.OK; };

            okButton.Text = ResourceLookup.UI_Text_OK;
            okButton.SetBounds(134, 295, 75, 25);
            okButton.DialogResult = DialogResult.OK;
            cancelButton.Text = ResourceLookup.UI_Text_Cancel;
            cancelButton.SetBounds(215, 295, 75, 25);
            cancelButton.DialogResult = DialogResult.Cancel;
            AcceptButton = okButton;
            CancelButton = cancelButton;

            Controls.AddRange(new Control[] { categoryLabel, sportList, okButton, cancelButton });
        }

        public void ThemeChanged(ITheme visualTheme)
        {
            if (visualTheme == null) return;
            BackColor = visualTheme.Control;
            ForeColor = visualTheme.ControlText;
            sportList.ThemeChanged(visualTheme);
        }

        public string Sport
        {
            get { return sport; }
            set
            {
                sport = value;
                // A null value passes null rather than an empty array to the list's selection.
                sportList.Selected = value != null ? new object[] { value } : null;
            }
        }

        public string CategoryName
        {
            // Write-only: the category name goes into {0} of UI_Text_SportOfCategory and is kept
            // only as the label text.
            set { categoryLabel.Text = string.Format(ResourceLookup.UI_Text_SportOfCategory, value); }
        }

        private void OnSportSelected(object sender, EventArgs e)
        {
            IList selected = sportList.Selected;
            // An empty selection leaves sport at its previous value, so clearing the list does not
            // reset Sport to null.
            if (selected.Count > 0)
                sport = (string)selected[0];
        }

        private class SportLabelProvider : TreeList.DefaultLabelProvider
        {
            public override string GetText(object element, TreeList.Column column)
            {
                // The element is a sport key from AllSports; Sports maps it to the text and icon
                // shown in the row.
                return Sports.SportName((string)element);
            }

            public override Image GetImage(object element, TreeList.Column column)
            {
                return Sports.SportImage((string)element);
            }
        }
    }
}
