/*
 * Drives the plug-in's settings page as a user would. Each test puts the page in a shown Form and
 * reaches its private controls by field name through reflection. Clicks come from calling the
 * controls' protected On* methods. Message pumping lets timers, dialogs and sync progress reach
 * the page. All tests share the single Synchronizer and SyncServer with SynchronizerTests, so the
 * shared collection keeps them from running in parallel. Each test builds its own SyncHost and
 * calls Use on it before the page is created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service;
using ZoneFiveSoftware.Common.Visuals;
using CategorySettingRow = ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.CategorySettingsTreeList.CategorySettingRow;

/// <summary>
/// The plug-in's settings page, as the host's Settings window shows it, driven through its own controls.
/// </summary>
[Collection("Synchronizer")]
public class SettingsPageTests : IDisposable
{
    readonly SyncHost host = new SyncHost();
    readonly Control page;
    readonly Form settingsWindow = new Form();
    static readonly DateTime start = new DateTime(2024, 6, 1, 7, 30, 0, DateTimeKind.Utc);

    public SettingsPageTests()
    {
        // Use runs before the page is built, so the Synchronizer already refers to this host's
        // logbook when the page control reads its state.
        host.Use();
        page = new ExtendSettingsPages().SettingsPages[0].CreatePageControl();
        settingsWindow.StartPosition = FormStartPosition.Manual;
        settingsWindow.Location = new Point(0, 0);
        // The window's client area is sized to the page, so point coordinates computed inside the
        // page's controls fall on visible pixels.
        settingsWindow.ClientSize = page.Size;
        settingsWindow.Controls.Add(page);
        settingsWindow.Show();
        // Showing the form and pumping for a moment lets handle creation and layout finish before
        // any test reads Visible or clicks a control.
        Pump(50);
    }

    public void Dispose()
    {
        settingsWindow.Dispose();
        host.Dispose();
    }

    T Get<T>(string field)
    {
        // GetField returns null for an unknown or renamed field, so a wrong name fails here with a
        // NullReferenceException, and a wrong T fails with an InvalidCastException.
        return (T)typeof(SettingsPageControl).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
    }

    static void Raise(Control control, string method, EventArgs e)
    {
        // Calling the protected On* method runs the control's own event handlers as a real click
        // or mouse action would, with no input from the user needed.
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
    }

    void Click(string button)
    {
        Raise(Get<Control>(button), "OnClick", EventArgs.Empty);
    }

    static void Pump(int milliseconds)
    {
        // Unlike Thread.Sleep alone, the loop keeps window messages flowing for the whole period,
        // so Forms timers and posted UI updates still run.
        DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
        while (DateTime.Now < until)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    void SignIn(string email, string password)
    {
        Get<TextBox>("emailText").Text = email;
        Get<TextBox>("passwordText").Text = password;
        Click("signInButton");
    }

    void SyncNow()
    {
        Click("syncButton");
        SyncHost.WaitForSync();
        // The pause after the sync ends lets the page apply the final status text before the error
        // label is read. The label must be empty.
        Pump(400);
        Assert.Equal("", Get<Label>("errorLabel").Text);
    }

    static ActivityService.FitnessActivityInfo ServerActivity()
    {
        // Single throws unless the signed-in account holds exactly one activity, so each caller
        // must start from a fresh account.
        return ActivityService.GetFitnessActivities(SyncHost.Cookie, 0, null).Activities.Single();
    }

    [Fact]
    public void SignsUpAndSyncsThroughItsControls()
    {
        host.AddRun(start);
        Assert.True(Get<Panel>("signedOutPanel").Visible);
        // A new GUID-based address on each run means sign-up never collides with an account made
        // by an earlier test.
        string email = Guid.NewGuid().ToString("N") + "@example.com";
        Get<TextBox>("signUpNameText").Text = "Page Athlete";
        Get<TextBox>("signUpEmailText").Text = email;
        Get<TextBox>("signUpPasswordText").Text = "secret";
        Click("signUpButton");

        Assert.True(Get<Panel>("signedInPanel").Visible);
        Assert.Equal("Signed in as Page Athlete", Get<Label>("nameLabel").Text);
        Assert.False(Get<RenewButton>("renewButton").Visible);
        // Before any sync, the last-sync label ends with the "never" text. The check at 107 proves
        // that a sync replaces it.
        Assert.EndsWith(ResourceLookup.UI_Text_LastSyncNever, Get<Label>("lastSyncLabel").Text);

        SyncNow();
        Assert.Equal("Lunch run", ServerActivity().name);
        Assert.DoesNotContain(ResourceLookup.UI_Text_LastSyncNever, Get<Label>("lastSyncLabel").Text);
        Assert.False(Get<ProgressBar>("progressBar").Visible);

        Click("signOutButton");
        Assert.True(Get<Panel>("signedOutPanel").Visible);
    }

    [Fact]
    public void SportPickedForACategoryMarksItsActivitiesForUpload()
    {
        SignIn(SyncHost.NewAccount("secret"), "secret");
        host.AddRun(start);
        SyncNow();
        // With no sport chosen for the category yet, the run reaches the service with the sport
        // "Other".
        Assert.Equal("Other", ServerActivity().sportType);

        // a click on the sport cell of the first row (Running) opens the sport dialog
        CategorySettingsTreeList tree = Get<CategorySettingsTreeList>("categoryTree");
        // The sport dialog blocks inside the click, so this timer answers it from the dialog's own
        // message loop. It ticks every 50 ms until the dialog is open.
        System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };
        answer.Tick += delegate
        {
            SelectSportDialog dialog = Application.OpenForms.OfType<SelectSportDialog>().FirstOrDefault();
            // Ticks that arrive before the dialog has opened do nothing and leave the timer
            // running.
            if (dialog == null) return;
            answer.Stop();
            dialog.Sport = "Walking: Hiking";
            // Setting DialogResult on a modal form closes it, which lets the click at 135 return.
            dialog.DialogResult = DialogResult.OK;
        };
        answer.Start();
        // OnClick gets no coordinates, so the cursor is placed 30 pixels into the column after the
        // first one and 14 pixels down, inside the first row.
        Cursor.Position = tree.PointToScreen(new Point(tree.Columns[0].Width + 30, 14));
        Raise(tree, "OnClick", EventArgs.Empty);
        // A stopped timer proves that the dialog really opened and was answered during the click.
        Assert.False(answer.Enabled);
        Assert.Equal("Walking: Hiking", ((IList<CategorySettingRow>)tree.RowData)[0].Sport);

        SyncNow();
        Assert.Equal("Walking: Hiking", ServerActivity().sportType);
    }

    [Fact]
    public void SharingPickedIsSavedToTheCategory()
    {
        SignIn(SyncHost.NewAccount("secret"), "secret");
        CategorySettingsTreeList tree = Get<CategorySettingsTreeList>("categoryTree");
        CategorySettingRow running = ((IList<CategorySettingRow>)tree.RowData)[0];
        tree.Selected = new object[] { running };
        Control sharingButton = Get<Control>("sharingButton");
        Assert.Equal(running.Privacy, sharingButton.Text);

        Click("sharingButton");
        TreeListPopup popup = Application.OpenForms.OfType<TreeListPopup>().Single();
        // The popup lists the sharing values in enum order, so a value's number is its row index.
        int publicRow = (int)ActivityCategorySyncInfo.Sharing.Public;
        // The y coordinate is 5 pixels into that row. For instance, were the value 2 with 16-pixel
        // rows, y would be 2 × 16 + 5 = 37.
        Raise(popup.Tree, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 10, publicRow * popup.Tree.DefaultRowHeight + 5, 0));

        // A new ActivityCategorySyncInfo on the category reads back the saved choice, not the
        // row's copy.
        Assert.Equal(ActivityCategorySyncInfo.Sharing.Public, new ActivityCategorySyncInfo(running.Category).Share);
        Assert.Equal("Public", sharingButton.Text);
    }

    [Fact]
    public void FailedSignInOrSignUpShowsTheServiceMessage()
    {
        string email = SyncHost.NewAccount("secret");
        Label message = Get<Label>("messageLabel");
        // The account exists, so only the wrong password makes the sign-in fail. The page stays
        // signed out and shows the service's text.
        SignIn(email, "wrong");
        Assert.Equal("Wrong email address or password.", message.Text);
        Assert.True(Get<Panel>("signedOutPanel").Visible);

        Get<TextBox>("signUpEmailText").Text = email;
        Get<TextBox>("signUpPasswordText").Text = "other";
        // Signing up again with an address already taken must fail with the service's message in
        // the same label.
        Click("signUpButton");
        Assert.Equal("An account with this email address already exists.", message.Text);
    }

    [Fact]
    public void AccountFoundReadOnlyAtASyncIsOfferedTheRenewal()
    {
        string shortTrial = Guid.NewGuid().ToString("N") + "@example.com";
        // The trial ends two seconds from now, long enough to sign in while the account can still
        // write.
        DateTime trialEnds = DateTime.UtcNow.AddSeconds(2);
        SyncServiceStandIn.Server.AddAccount(shortTrial, "Short Trial", "secret", trialEnds);
        SignIn(shortTrial, "secret");
        Assert.False(Get<RenewButton>("renewButton").Visible);
        // The sleep lasts until just past the trial's end; Math.Max keeps it from going negative
        // if that time has already passed.
        Thread.Sleep(Math.Max(0, (int)(trialEnds - DateTime.UtcNow).TotalMilliseconds) + 100);

        // the first sync of a run of the program signs in again
        using (SyncHost other = new SyncHost())
            other.Use();
        // Use on a second host and then on this one again makes the next sync behave as the first
        // of a new run of the program.
        host.Use();
        Click("syncButton");
        SyncHost.WaitForSync();
        Pump(400);
        // The renew button appears only after the sync finds the account read-only, and the error
        // label says that nothing was sent.
        Assert.True(Get<RenewButton>("renewButton").Visible);
        Assert.Equal(ResourceLookup.UI_Text_ReadOnlyNothingSent, Get<Label>("errorLabel").Text);
    }
}
