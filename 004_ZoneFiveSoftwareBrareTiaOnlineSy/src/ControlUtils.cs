/*
 * Builds and shows a themed single-column tree-list popup over a list of items and calls back with
 * the item the user picks. OpenListPopup and OpenTreeListPopup both set up the popup through
 * ConfigureTreeListPopup and open it over the control's screen area.
 */
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using ZoneFiveSoftware.Common.Visuals;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    public class ControlUtils
    {
        public static void OpenListPopup<T>(ITheme theme, IList<T> items, Control control, T selected, ItemSelectHandler<T> selectHandler) {
            OpenTreeListPopup(theme, items, control, selected, selectHandler);
        }

        public static void OpenTreeListPopup<T>(ITheme theme, IList<T> items, Control control, T selected, ItemSelectHandler<T> selectHandler) {
            TreeListPopup popup = ConfigureTreeListPopup(theme, items, control, selected, selectHandler);
            // The control's bounds are relative to its parent, so the parent converts them to
            // screen coordinates; this needs control.Parent to be set.
            popup.Popup(control.Parent.RectangleToScreen(control.Bounds));
        }

        public static TreeListPopup ConfigureTreeListPopup<T>(ITheme theme, IList<T> items, Control control, T selected, ItemSelectHandler<T> selectHandler) {
            TreeListPopup popup = new TreeListPopup();
            popup.RightToLeft = control.RightToLeft;
            popup.ThemeChanged(theme);
            popup.Tree.Columns.Add(new TreeList.Column());
            popup.Tree.RowData = items;
            // A null selection leaves the tree with no preselected row.
            if (selected != null) {
                popup.Tree.Selected = new object[] { selected };
            }
            popup.ItemSelected += new TreeListPopup.ItemSelectedEventHandler(delegate(object sender, TreeListPopup.ItemSelectedEventArgs e) {
                // Picks whose item is not of type T, including null, are ignored rather than
                // passed to the handler.
                if (e.Item is T) {
                    selectHandler((T)e.Item);
                }
            });
            return popup;
        }

        public delegate void ItemSelectHandler<T>(T selected);
    }
}
