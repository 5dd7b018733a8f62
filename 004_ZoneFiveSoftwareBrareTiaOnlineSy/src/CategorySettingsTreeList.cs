/*
 * Shows the subcategories of one logbook category, the one whose reference id matches
 * CategoryPrefiller.MyCategories_ID, as a tree with a name, a sport icon and a sport name for each
 * row. Setting Logbook stores it and rebuilds the rows. The label and content providers read each
 * CategorySettingRow's sport and its Parent and Children links. The mouse handlers show a hand
 * cursor over the sport cell, and a click there opens a sport picker. A changed sport is saved,
 * the tree is repainted, and if the effective sport changed, every activity in that category or
 * below it gets a new modified time.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin;
using ZoneFiveSoftware.Common.Data.GPS;
using ZoneFiveSoftware.Common.Data.Measurement;
using ZoneFiveSoftware.Common.Visuals.Chart;
using ZoneFiveSoftware.Common.Visuals.Fitness;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
	class CategorySettingsTreeList : TreeList
	{
		public CategorySettingsTreeList()
		{
			DefaultRowHeight = 28;
			NumHeaderRows = HeaderRows.None;
			RowAlternatingColors = false;
			RowHotlightMouse = true;
			RowSeparatorLines = true;
			ShowLines = false;
			ShowPlusMinus = true;

            // OverSportColumn finds the sport cell from Columns[0].Width plus fixed offsets, so
            // changing the order or widths of these first two columns also moves the clickable
            // area.
            Columns.Add(new Column("Name", "Name", 200, StringAlignment.Near));
            Columns.Add(new Column("Sport", "Sport", 70, StringAlignment.Near));
			Columns.Add(new Column("SportName", "", 200, StringAlignment.Near));

            LabelProvider = new CategoryTreeLabelProvider();
            ContentProvider = new CategoryTreeContentProvider();

            Click += OnTreeClick;
            MouseEnter += new EventHandler(OnTreeMouseEnter);
            MouseLeave += new EventHandler(OnTreeMouseLeave);
            MouseMove += new MouseEventHandler(OnTreeMouseMove);
        }
        /// <summary>
        /// Kept only so the sport dialog opened from a click can be given the same theme as the
        /// tree.
        /// </summary>
        private ITheme theme;
        public override void ThemeChanged(ITheme visualTheme)
        {
            theme = visualTheme;
            base.ThemeChanged(visualTheme);
        }
        /// <summary>
        /// The matching category is not shown itself; its direct subcategories become the root
        /// rows, and each builds its own subtree. With no logbook or no match, the tree gets an
        /// empty list. If several categories match, the last one found wins.
        /// </summary>
        public void RefreshData()
        {
            IList<CategorySettingRow> rows = new List<CategorySettingRow>();

            IActivityCategory myCategory = null;
            if (logbook != null)
                foreach (IActivityCategory cat in logbook.ActivityCategories)
                if (cat.ReferenceId == CategoryPrefiller.MyCategories_ID)
                    myCategory = cat;

            if (myCategory != null)
                foreach (IActivityCategory subCategory in myCategory.SubCategories)
                    rows.Add(new CategorySettingRow(subCategory));

            RowData = rows;
        }
     
        public class CategoryTreeLabelProvider : DefaultLabelProvider
        {
            public override string GetText(object element, Column column)
            {
                switch (column.Id)
                {
                    // The sport column shows no text; its content comes only from GetImage.
                    case "Sport": return "";
                }
                return base.GetText(element, column);
            }
            public override Image GetImage(object element, Column column)
            {
                switch (column.Id)
                {
                    case "Sport":
                        // The element is assumed to be a CategorySettingRow, since the `as` cast
                        // is dereferenced at once.
                        string sport = (element as CategorySettingRow).Sport;
                        // A row with no sport of its own gets no icon, even though ApparentSport
                        // would fall back to the default sport.
                        if (sport == null) return null;

                        return Sports.SportImage(sport);
                }

                return base.GetImage(element, column);
            }
        }
        public class CategoryTreeContentProvider : DefaultContentProvider
        {
            public override object GetParent(object element)
            {
                return (element as CategorySettingRow).Parent;
            }
            public override bool HasChildren(object element)
            {
                return (element as CategorySettingRow).Children.Count > 0;
            }
            public override IList GetChildren(object parentElement)
            {
                // The children are copied into a new ArrayList, so the returned list is separate
                // from the row's own Children.
                IList children = new ArrayList();
                foreach (CategorySettingRow child in (parentElement as CategorySettingRow).Children)
                    children.Add(child);
                return children;
            }
        }
        public class CategorySettingRow
        {
            private IActivityCategory category;
            private ActivityCategorySyncInfo syncInfo;
            private CategorySettingRow parent;

            public CategorySettingRow(IActivityCategory category) : this(category, null)
            {
            }

            private IList<CategorySettingRow> children = new List<CategorySettingRow>();
            /// <summary>
            /// Building a row recursively builds its whole subtree and creates a sync info object
            /// for every category in it. Each child keeps a link back to this row.
            /// </summary>
            public CategorySettingRow(IActivityCategory category, CategorySettingRow parent)
            {
                this.category = category;
                this.syncInfo = new ActivityCategorySyncInfo(category);
                this.parent = parent;

                foreach (IActivityCategory child in category.SubCategories)
                    children.Add(new CategorySettingRow(child, this));
            }
            public string Name { get { return category.Name; } }
            public string Sport
            {
                get { return syncInfo.Sport; }
                set
                {
                    // An unchanged value returns early, so no save happens when the dialog returns
                    // the same sport.
                    if (syncInfo.Sport == value) return;
                    syncInfo.Sport = value;
                    syncInfo.Save();
                }
            }
            public string SportName
            {
                get
                {
                    return Sports.SportName(ApparentSport);
                }
            }
            public string ApparentSport
            {
                get
                {
                    String sport = Sport;
                    // A null or empty sport falls back to DefaultSport. For example, Sport ""
                    // gives ApparentSport DefaultSport, so SportName shows the default sport's
                    // name while the icon column stays blank.
                    if (sport == null || sport.Length == 0) sport = ActivityCategorySyncInfo.DefaultSport;
                    return sport;
                }
            }
            public string Privacy 
            {
                get { return ActivityCategorySyncInfo.GetSharingText(syncInfo.Share); }
            }
            public ActivityCategorySyncInfo.Sharing? Share
            {
                get { return syncInfo.Share; }
                set
                {
                    // Unlike Sport, this setter saves on every assignment, even when the value is
                    // unchanged.
                    syncInfo.Share = value;
                    syncInfo.Save();
                }
            }

            public CategorySettingRow Parent { get { return parent; } }
            public IList<CategorySettingRow> Children { get { return children; } }
            public IActivityCategory Category { get { return category; } }
        }

        #region Sport cell click events
		/// <summary>
		/// This is set one second ahead after a sport change; OnTreeClick ignores clicks until
		/// then.
		/// </summary>
		DateTime ignoreClicksUntil = DateTime.MinValue;
        private CategorySettingRow OverSportColumn(Point mouseLocation)
        {
            RowHitState hitState;
            object hitRow = RowHitTest(mouseLocation, out hitState);
            if (hitState == RowHitState.Cell && hitRow is CategorySettingRow)
            {
                // With a Name column 200 wide, start is 204 and end is 272. Because both
                // comparisons are strict, only x values from 205 to 271 count as over the sport
                // cell.
                int start = Columns[0].Width + 4;
                int end = start + 68;

                if (mouseLocation.X > start && mouseLocation.X < end)
                    return hitRow as CategorySettingRow;
            }
            return null;
        }
        private void OnTreeMouseEnter(object sender, EventArgs e)
        {
            // The position comes from Cursor.Position, because EventArgs carries no mouse
            // location.
            Point pt = PointToClient(Cursor.Position);
            CategorySettingRow row = OverSportColumn(pt);
            Cursor = row == null ? Cursors.Default : Cursors.Hand;
        }
        private void OnTreeMouseLeave(object sender, EventArgs e)
        {
            Cursor = Cursors.Default;
        }
        private void OnTreeMouseMove(object sender, MouseEventArgs e)
        {
            // This recomputes the cursor on every move, so the hand cursor appears only while the
            // pointer is inside the sport cell's x range on a row.
            Point pt = PointToClient(Cursor.Position);
            CategorySettingRow row = OverSportColumn(pt);
            Cursor = row == null ? Cursors.Default : Cursors.Hand;
        }
        private void OnTreeClick(object sender, EventArgs e)
        {
            // Clicks within one second of the last sport change are dropped.
            if (DateTime.Now < ignoreClicksUntil) return;

            Point pt = PointToClient(Cursor.Position);
            CategorySettingRow row = OverSportColumn(pt);
            if (row != null)
            {
                SelectSportDialog dlg = new SelectSportDialog();
                dlg.ThemeChanged(theme);
                // The dialog is seeded with the row's own sport, which may be null, rather than
                // the apparent sport.
                dlg.Sport = row.Sport;
                dlg.CategoryName = row.Category.Name;
                if (dlg.ShowDialog() == DialogResult.OK)
                    if (dlg.Sport != row.Sport)
                    {
                        ignoreClicksUntil = DateTime.Now.AddSeconds(1);
                        // The old value is captured before the change and compared by apparent
                        // sport. Changing from null to the sport equal to DefaultSport saves the
                        // new value but leaves ApparentSport the same, so no activities are
                        // marked.
                        string oldSport = row.ApparentSport;
                        SetCategorySport(row, dlg.Sport);

                        // If a category's sport was changed, mark any activities with the changed sport as changed
                        // so hopefully they will be re-uploaded with the new sport type.  Due to the way 
                        // category sports work (base class wins versus derive class), modifying one category
                        // may end up affecting it's siblings.
                        if (oldSport != row.ApparentSport) 
                            MarkActivitiesChanged(row.Category);
                    }
            }
        }

        /// <summary>
        /// Find all of the activities in the logbook in the corresponding category (through descendency).  Then
        /// set each activity's modified time to now.  This is currently used when the sport type of a category
        /// is changed, and we want to mark the activities for re-upload.
        /// </summary>
        /// <param name="category"></param>
        private void MarkActivitiesChanged(IActivityCategory category)
        {
            // This uses the application's logbook through Plugin.Instance, not the logbook field
            // given to this tree.
            if (category == null) return;
            ILogbook logbook = Plugin.Instance.Application != null ? Plugin.Instance.Application.Logbook : null;
            if (logbook == null) return;

			int count = 0;
			foreach (IActivity activity in logbook.Activities)
				if (ActivityCategorySyncInfo.IsDecendant(category, activity.Category))
				{
                    // The stamp is in UTC. Each activity whose category IsDecendant reports as
                    // under the given category is stamped.
                    activity.Metadata.Modified = DateTime.Now.ToUniversalTime();
					count++;
				}
        }
        #endregion

        #region Helper methods
        private void SetCategorySport(CategorySettingRow row, string sport)
        {
            // Setting row.Sport saves through the row's sync info. Invalidate repaints the tree so
            // the icon and sport name show the new value.
            row.Sport = sport;
            Invalidate();
        }
        /// <summary>
        /// This flattens the rows depth-first, adding each parent before its children.
        /// </summary>
        private void AddRows(IList list, IList<CategorySettingRow> rows)
        {
            foreach (CategorySettingRow p in rows)
            {
                list.Add(p);
                if (p.Children.Count > 0)
                    AddRows(list, p.Children);
            }
        }
        #endregion

        ILogbook logbook;
		public ILogbook Logbook
		{
			// The property is write-only. Assigning it, including assigning null, rebuilds the
			// rows at once through RefreshData.
			set
			{ 
                logbook = value; 
                RefreshData();
			}
		}

	}
}
