/*
 * A dialog that lists LocationFinder.Location results in a ListBox so the user can choose one.
 * Setting Locations fills the list and preselects the first entry. SelectedLocation and
 * SelectedLocationUrl then read the name and url of whichever entry is currently selected.
 * ThemeChanged recolours the form and the list from the host's theme.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZoneFiveSoftware.Common.Visuals;
using Button = System.Windows.Forms.Button;

namespace ZoneFiveSoftware.BrareTia.Weather.Wunderground.UI
{
  /// <summary>
  /// Lets the user pick one of the locations the search found.
  /// </summary>
  class ResolveMultipleLocationsForm : Form
  {
    public ResolveMultipleLocationsForm()
    {
      InitializeComponent();
      Text = ResourceLookup.UI_ResolveMultipleLocationsForm_Title;
      labelExplanation.Text = ResourceLookup.UI_ResolveMultipleLocationsForm_labelExplanation_Text;
    }

    public void ThemeChanged(ITheme visualTheme)
    {
      BackColor = visualTheme.Control;
      ForeColor = visualTheme.ControlText;
      listLocations.BackColor = visualTheme.Window;
      listLocations.ForeColor = visualTheme.WindowText;
    }

    public IList<LocationFinder.Location> Locations
    {
      set
      {
        listLocations.Items.Clear();
        foreach (LocationFinder.Location location in value)
        {
          listLocations.Items.Add(location);
        }
        // The first entry is preselected so the selection getters have an item even when the user
        // accepts without clicking; an empty list leaves nothing selected.
        if (listLocations.Items.Count > 0)
        {
          listLocations.SelectedIndex = 0;
        }
      }
    }

    public string SelectedLocation
    {
      get { return SelectedItem.Name; }
    }

    public string SelectedLocationUrl
    {
      get { return SelectedItem.Url; }
    }

    private LocationFinder.Location SelectedItem
    {
      // The cast yields null when nothing is selected, so SelectedLocation and SelectedLocationUrl
      // then throw a NullReferenceException.
      get { return (LocationFinder.Location)listLocations.SelectedItem; }
    }

    /// <summary>
    /// Each item shows its Name through DisplayMember. OK and Cancel close the dialog with their
    /// DialogResult, and AcceptButton and CancelButton also bind them to Enter and Esc.
    /// </summary>
    private void InitializeComponent()
    {
      labelExplanation = new Label();
      listLocations = new ListBox();
      buttonOK = new Button();
      buttonCancel = new Button();
      SuspendLayout();

      labelExplanation.Location = new Point(12, 9);
      labelExplanation.Size = new Size(360, 60);

      listLocations.Location = new Point(12, 72);
      listLocations.Size = new Size(360, 140);
      listLocations.DisplayMember = "Name";

      buttonOK.Text = "OK";
      buttonOK.Location = new Point(216, 222);
      buttonOK.Size = new Size(75, 23);
      buttonOK.DialogResult = DialogResult.OK;

      buttonCancel.Text = "Cancel";
      buttonCancel.Location = new Point(297, 222);
      buttonCancel.Size = new Size(75, 23);
      buttonCancel.DialogResult = DialogResult.Cancel;

      AcceptButton = buttonOK;
      CancelButton = buttonCancel;
      ClientSize = new Size(384, 257);
      Controls.Add(labelExplanation);
      Controls.Add(listLocations);
      Controls.Add(buttonOK);
      Controls.Add(buttonCancel);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MinimizeBox = false;
      MaximizeBox = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      ResumeLayout(false);
    }

    private Label labelExplanation;
    private ListBox listLocations;
    private Button buttonOK;
    private Button buttonCancel;
  }
}
