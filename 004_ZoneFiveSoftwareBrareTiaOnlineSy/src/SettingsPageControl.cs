/*
 * Builds the plug-in's settings page as two panels that fill the same area, one for signing in or
 * up and one for the signed-in account, and shows whichever matches the Synchronizer's current
 * sync info. Each button handler calls into the Synchronizer singleton, then redraws from its
 * state through RefreshPage and UpdateSyncStatus. A sync runs on the Synchronizer's worker thread,
 * so a 250 ms timer polls the task text, error text and progress until the run ends. The category
 * tree shows each category's sharing, and the button under it edits the selected row's sharing
 * through a list popup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service;
using Button = ZoneFiveSoftware.Common.Visuals.Button;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    /// <summary>
    /// Signed out: sign in or sign up. Signed in: the account, sync now, sign out, and the
    /// sport and sharing of the logbook's categories.
    /// </summary>
    class SettingsPageControl : UserControl
    {
        /// <summary>
        /// The last theme received, possibly null; the sharing popup is drawn with it.
        /// </summary>
        private ITheme theme = null;
        /// <summary>
        /// Polls the sync status while a run is going: OnSync starts it, and UpdateSyncStatus stops
        /// it once the Synchronizer no longer reports a running thread. As a Windows Forms timer,
        /// it ticks on the UI thread, so the handler can set labels directly.
        /// </summary>
        private Timer syncTimer = new Timer();

        private Panel signedOutPanel = new Panel();
        private TextBox emailText = new TextBox();
        private TextBox passwordText = new TextBox();
        private Button signInButton = new Button();
        private TextBox signUpNameText = new TextBox();
        private TextBox signUpEmailText = new TextBox();
        private TextBox signUpPasswordText = new TextBox();
        private Button signUpButton = new Button();
        /// <summary>
        /// Shows sign-in and sign-up errors in red; each attempt clears it first, so an old error
        /// never stays beside a new result.
        /// </summary>
        private Label messageLabel = new Label();

        private Panel signedInPanel = new Panel();
        private Label nameLabel = new Label();
        private Button signOutButton = new Button();
        private Label lastSyncLabel = new Label();
        private Button syncButton = new Button();
        private Button cancelButton = new Button();
        private ProgressBar progressBar = new ProgressBar();
        private Label taskLabel = new Label();
        private Label errorLabel = new Label();
        /// <summary>
        /// Shown only while the account has read-only access (see UpdateSyncStatus); clicking it
        /// opens the account's web page.
        /// </summary>
        private RenewButton renewButton = new RenewButton();
        private CategorySettingsTreeList categoryTree = new CategorySettingsTreeList();
        private Button sharingButton = new Button();

        public SettingsPageControl()
        {
            // Controls below are placed at absolute pixel positions inside this 620 by 390 area.
            // For example, text boxes run from x 110 to 330 and the buttons start at 340, so
            // moving one means checking its neighbours on the same row.
            Size = new Size(620, 390);

            #region Signed out
            // Both panels fill the whole control; RefreshPage keeps exactly one of them visible,
            // so the order they are added in does not matter.
            signedOutPanel.Dock = DockStyle.Fill;
            AddLabel(signedOutPanel, ResourceLookup.UI_Text_SignInTitle, 10, 10, true);
            AddLabel(signedOutPanel, ResourceLookup.UI_Text_Email, 10, 40, false);
            AddTextBox(signedOutPanel, emailText, 110, 37);
            AddLabel(signedOutPanel, ResourceLookup.UI_Text_Password, 10, 68, false);
            AddTextBox(signedOutPanel, passwordText, 110, 65);
            passwordText.UseSystemPasswordChar = true;
            AddButton(signedOutPanel, signInButton, ResourceLookup.UI_Text_SignIn, 340, 64, OnSignIn);

            AddLabel(signedOutPanel, ResourceLookup.UI_Text_SignUpTitle, 10, 110, true);
            AddLabel(signedOutPanel, ResourceLookup.UI_Text_Name, 10, 140, false);
            AddTextBox(signedOutPanel, signUpNameText, 110, 137);
            AddLabel(signedOutPanel, ResourceLookup.UI_Text_Email, 10, 168, false);
            AddTextBox(signedOutPanel, signUpEmailText, 110, 165);
            AddLabel(signedOutPanel, ResourceLookup.UI_Text_Password, 10, 196, false);
            AddTextBox(signedOutPanel, signUpPasswordText, 110, 193);
            signUpPasswordText.UseSystemPasswordChar = true;
            AddButton(signedOutPanel, signUpButton, ResourceLookup.UI_Text_SignUp, 340, 192, OnSignUp);

            messageLabel.SetBounds(10, 235, 500, 40);
            messageLabel.ForeColor = Color.Red;
            signedOutPanel.Controls.Add(messageLabel);
            #endregion

            #region Signed in
            signedInPanel.Dock = DockStyle.Fill;
            nameLabel.SetBounds(10, 10, 320, 20);
            nameLabel.Font = new Font(Font, FontStyle.Bold);
            signedInPanel.Controls.Add(nameLabel);
            AddButton(signedInPanel, signOutButton, ResourceLookup.UI_Text_SignOut, 340, 7, OnSignOut);
            lastSyncLabel.SetBounds(10, 35, 320, 20);
            signedInPanel.Controls.Add(lastSyncLabel);

            AddButton(signedInPanel, syncButton, ResourceLookup.UI_Text_SyncNow, 10, 60, OnSync);
            AddButton(signedInPanel, cancelButton, ResourceLookup.UI_Text_Cancel, 100, 60, OnCancel);
            progressBar.SetBounds(190, 62, 140, 20);
            progressBar.Maximum = 100;
            signedInPanel.Controls.Add(progressBar);
            taskLabel.SetBounds(10, 88, 500, 18);
            signedInPanel.Controls.Add(taskLabel);
            errorLabel.SetBounds(10, 106, 500, 18);
            errorLabel.ForeColor = Color.Red;
            signedInPanel.Controls.Add(errorLabel);

            renewButton.Text = ResourceLookup.UI_Text_Renew;
            renewButton.SetBounds(340, 34, 170, 48);
            renewButton.Click += OnRenew;
            signedInPanel.Controls.Add(renewButton);

            AddLabel(signedInPanel, ResourceLookup.UI_Text_CategoriesTitle, 10, 128, false);
            categoryTree.SetBounds(10, 148, 600, 200);
            categoryTree.Columns.Add(new TreeList.Column("Privacy", ResourceLookup.UI_Text_Sharing, 120, StringAlignment.Near));
            // Selecting a row enables the sharing button and labels it with that row's privacy
            // text.
            categoryTree.SelectedChanged += OnCategorySelected;
            signedInPanel.Controls.Add(categoryTree);
            AddLabel(signedInPanel, ResourceLookup.UI_Text_SharingOfSelectedCategory, 10, 359, false);
            // The sharing button starts blank and disabled until a category is selected.
            AddButton(signedInPanel, sharingButton, "", 240, 355, OnSharing);
            sharingButton.Width = 160;
            sharingButton.Enabled = false;
            #endregion

            Controls.Add(signedInPanel);
            Controls.Add(signedOutPanel);

            // Four ticks a second, each rereading the Synchronizer's state, so the bar and labels
            // trail the worker by about 250 ms at most.
            syncTimer.Interval = 250;
            syncTimer.Tick += delegate(object sender, EventArgs e) { UpdateSyncStatus(); };

            // The tree is tied to the logbook that is open when this control is built;
            // SettingsPage builds a new control on each CreatePageControl call.
            categoryTree.Logbook = Plugin.Instance.Application.Logbook;
            // Picks the panel from the current sync info before the control is first shown.
            RefreshPage();
        }

        public void ThemeChanged(ITheme visualTheme)
        {
            theme = visualTheme;
            // A null theme leaves the default colours in place; SettingsPage calls this right
            // after construction with whatever theme it last received, which may still be null.
            if (theme == null) return;
            BackColor = theme.Control;
            ForeColor = theme.ControlText;
            categoryTree.ThemeChanged(theme);
        }

        #region Layout helpers
        private static void AddLabel(Panel panel, string text, int x, int y, bool bold)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Location = new Point(x, y);
            if (bold) label.Font = new Font(label.Font, FontStyle.Bold);
            panel.Controls.Add(label);
        }

        private static void AddTextBox(Panel panel, TextBox textBox, int x, int y)
        {
            // Every text box is 220 by 22 pixels, which lines them up between the label column at
            // x 10 and the buttons at x 340.
            textBox.SetBounds(x, y, 220, 22);
            panel.Controls.Add(textBox);
        }

        private static void AddButton(Panel panel, Button button, string text, int x, int y, EventHandler click)
        {
            button.Text = text;
            // Every button is 80 by 24 pixels; the sharing button widens itself to 160 afterwards.
            button.SetBounds(x, y, 80, 24);
            button.Click += click;
            panel.Controls.Add(button);
        }
        #endregion

        /// <summary>
        /// Shows the signed in or signed out page for the current logbook.
        /// </summary>
        private void RefreshPage()
        {
            // Reading SyncInfo makes the Synchronizer switch to the host's current logbook, unless
            // a sync is running, so the page shows the account of the logbook now open.
            SyncInfo info = Synchronizer.Instance.SyncInfo;
            // Both a missing sync info and a signed-out one lead to the sign-in panel.
            bool signedIn = info != null && info.SignedIn;
            signedOutPanel.Visible = !signedIn;
            signedInPanel.Visible = signedIn;
            if (signedIn)
                nameLabel.Text = string.Format(ResourceLookup.UI_Text_SignedInAs, info.DisplayName);
            // Repaints the tree so its sharing column reflects the sync info just read.
            categoryTree.Invalidate();
            UpdateSyncStatus();
        }

        private void UpdateSyncStatus()
        {
            Synchronizer synchronizer = Synchronizer.Instance;
            bool running = synchronizer.Running;
            syncButton.Enabled = !running;
            cancelButton.Enabled = running;
            taskLabel.Text = synchronizer.TaskText;
            errorLabel.Text = synchronizer.ErrorText;

            float progress = synchronizer.SyncProgress;
            progressBar.Visible = running;
            // An infinite value of either sign switches the bar to a moving marquee, since no
            // amount is known.
            if (float.IsInfinity(progress))
            {
                progressBar.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                progressBar.Style = ProgressBarStyle.Continuous;
                // NaN shows an empty bar. Otherwise the fraction is clamped to 0..1 and truncated
                // to a percent: 0.456 gives 45, 1.3 gives 100 and -0.2 gives 0, which keeps Value
                // inside the bar's 0..100 range.
                progressBar.Value = float.IsNaN(progress) ? 0 : (int)(Math.Max(0, Math.Min(1, progress)) * 100);
            }

            SyncInfo info = synchronizer.SyncInfo;
            // Without sync info, the last-sync text and the renew button keep whatever they showed
            // before.
            if (info != null)
            {
                lastSyncLabel.Text = string.Format(ResourceLookup.UI_Text_LastSync, info.LastSyncDateText);
                renewButton.Visible = info.ReadOnlyAccess;
            }
            // Ends the polling at the first tick that finds the worker finished. It also ends it
            // at once when StartSync started no thread.
            if (!running)
                syncTimer.Stop();
        }

        #region Account
        private void OnSignIn(object sender, EventArgs e)
        {
            messageLabel.Text = "";
            try
            {
                // Any exception, whether from the login or from sending the athlete's details
                // afterwards, lands in the catch below. The password box is cleared only when
                // nothing was thrown.
                Synchronizer.Instance.SignIn(emailText.Text, passwordText.Text);
                passwordText.Text = "";
            }
            catch (Exception ex)
            {
                messageLabel.Text = ServiceMessage(ex);
            }
            // Redraws whether or not the attempt worked; a saved signed-in sync info turns the
            // page to the signed-in panel.
            RefreshPage();
        }

        private void OnSignUp(object sender, EventArgs e)
        {
            messageLabel.Text = "";
            try
            {
                // SignUp already signs in when the service answers "ok"; any other status puts the
                // service's own error text in the message label.
                AthleteService.SignupInfo info = Synchronizer.Instance.SignUp(signUpNameText.Text, signUpEmailText.Text, signUpPasswordText.Text);
                if (info.Status != "ok")
                    messageLabel.Text = info.ErrorMessage;
                else
                    signUpPasswordText.Text = "";
            }
            catch (Exception ex)
            {
                messageLabel.Text = ServiceMessage(ex);
            }
            RefreshPage();
        }

        private void OnSignOut(object sender, EventArgs e)
        {
            Synchronizer.Instance.SignOut();
            RefreshPage();
        }

        private void OnRenew(object sender, EventArgs e)
        {
            // Hands the account page's address to the shell, which opens it outside the program.
            Process.Start(AccountPage.Url);
        }

        /// <summary>
        /// The message the service sends with an error, else the exception's.
        /// </summary>
        private static string ServiceMessage(Exception e)
        {
            // Only a WebException that carries a response can hold a message from the service.
            WebException webException = e as WebException;
            if (webException != null && webException.Response != null)
            {
                try
                {
                    // Reads the whole error body and looks for a top-level "message" member. A
                    // body that is not a JSON object, or any read failure, is ignored, and the
                    // exception's own message is used instead.
                    using (StreamReader reader = new StreamReader(webException.Response.GetResponseStream()))
                    {
                        JToken message = JObject.Parse(reader.ReadToEnd())["message"];
                        if (message != null)
                            return message.ToString();
                    }
                }
                catch (Exception)
                {
                }
            }
            return e.Message;
        }
        #endregion

        #region Sync
        private void OnSync(object sender, EventArgs e)
        {
            // StartSync returns without starting a thread if a sync is already running or nobody
            // is signed in. The timer is started anyway, and the call below stops it in that case.
            Synchronizer.Instance.StartSync();
            syncTimer.Start();
            UpdateSyncStatus();
        }

        private void OnCancel(object sender, EventArgs e)
        {
            // Only raises the flag that WorkerContext.Canceled reports to the running operations;
            // the buttons change back once the timer sees the thread end.
            Synchronizer.Instance.CancelSync();
        }
        #endregion

        #region Category sharing
        private CategorySettingsTreeList.CategorySettingRow SelectedRow
        {
            get
            {
                // Selected is copied into a list so its first element can be taken. With several
                // rows selected only the first counts, and an element that is not a category row
                // gives null.
                IList<object> selected = new List<object>();
                foreach (object element in categoryTree.Selected)
                    selected.Add(element);
                return selected.Count > 0 ? selected[0] as CategorySettingsTreeList.CategorySettingRow : null;
            }
        }

        private void OnCategorySelected(object sender, EventArgs e)
        {
            CategorySettingsTreeList.CategorySettingRow row = SelectedRow;
            sharingButton.Enabled = row != null;
            // With no selection the button is disabled and blank.
            sharingButton.Text = row != null ? row.Privacy : "";
        }

        private void OnSharing(object sender, EventArgs e)
        {
            CategorySettingsTreeList.CategorySettingRow row = SelectedRow;
            if (row == null) return;

            // Offers every value of the Sharing enum, sorted by value; the cast holds because
            // GetValues returns an array of that enum type.
            IList<ActivityCategorySyncInfo.Sharing> items = (ActivityCategorySyncInfo.Sharing[])Enum.GetValues(typeof(ActivityCategorySyncInfo.Sharing));
            ActivityCategorySyncInfo.Sharing? share = row.Share;
            // A row with no sharing of its own (null Share) opens the popup on Default.
            ControlUtils.OpenListPopup(theme, items, sharingButton, share.HasValue ? share.Value : ActivityCategorySyncInfo.Sharing.Default,
                delegate(ActivityCategorySyncInfo.Sharing selected)
                {
                    // The chosen value is written straight into the row, then the button text and
                    // the tree are refreshed to show it.
                    row.Share = selected;
                    sharingButton.Text = row.Privacy;
                    categoryTree.Invalidate();
                });
        }
        #endregion

        /// <summary>
        /// The service's web page of the account, beside its API.
        /// </summary>
        private class AccountPage : RemoteService
        {
            public static string Url
            {
                // An absolute path replaces whatever path baseUrl has, so only its scheme, host
                // and port are kept, followed by /account.
                get { return new Uri(new Uri(baseUrl), "/account").ToString(); }
            }
        }
    }
}
