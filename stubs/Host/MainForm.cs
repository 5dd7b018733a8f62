// Stand-in of the host program: its main window (activities, equipment, athlete, File menu).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Measurement;
using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.Common.Visuals.Fitness;
using Button = ZoneFiveSoftware.Common.Visuals.Button;

namespace BrareTia
{
    public class MainForm : Form
    {
        public MainForm(HostApplication application, PluginHost plugins, Preferences preferences)
        {
            this.application = application;
            this.plugins = plugins;
            this.preferences = preferences;
            logbook = application.Logbook;

            Text = "BrareTia";
            Size = new Size(900, 560);
            StartPosition = FormStartPosition.CenterScreen;

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add(new ToolStripMenuItem("&Import…", null, OnImport));
            file.DropDownItems.Add(new ToolStripMenuItem("&Weather…", null, OnWeather));
            file.DropDownItems.Add(new ToolStripMenuItem("&Settings…", null, OnSettings));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, delegate { Close(); }));
            menu.Items.Add(file);

            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.TabPages.Add(CreateActivitiesPage());
            tabs.TabPages.Add(CreateEquipmentPage());
            tabs.TabPages.Add(CreateAthletePage());

            StatusStrip status = new StatusStrip();
            status.Items.Add(statusLabel);

            Controls.Add(tabs);
            Controls.Add(status);
            Controls.Add(menu);
            MainMenuStrip = menu;

            logbook.Activities.CollectionChanged += delegate { RefreshLater(RefreshActivities); };
            logbook.Equipment.CollectionChanged += delegate { RefreshLater(RefreshEquipment); };
            ((BrareTia.Data.Logbook)logbook).ExtensionDataChanged += delegate { RefreshLater(RefreshViews); };
            RefreshViews();
        }

        // Items are added before their data are in: the views are shown again once an import or a sync has ended.
        private void RefreshViews()
        {
            RefreshActivities();
            RefreshEquipment();
            ShowAthleteEntry();
        }

        // Plug-ins change the logbook from worker threads too (sync).
        private void RefreshLater(MethodInvoker refresh)
        {
            if (InvokeRequired)
                BeginInvoke(refresh);
            else
                refresh();
        }

        #region Activities
        private TabPage CreateActivitiesPage()
        {
            TabPage page = new TabPage("Activities");
            activityList.Dock = DockStyle.Fill;
            activityList.RowAlternatingColors = true;
            activityList.RowSeparatorLines = true;
            activityList.Columns.Add(new TreeList.Column("StartTime", "Start", 130, StringAlignment.Near));
            activityList.Columns.Add(new TreeList.Column("Category", "Category", 100, StringAlignment.Near));
            activityList.Columns.Add(new TreeList.Column("Time", "Time", 80, StringAlignment.Far));
            activityList.Columns.Add(new TreeList.Column("Distance", "Distance", 90, StringAlignment.Far));
            activityList.Columns.Add(new TreeList.Column("Speed", "Avg speed / pace", 140, StringAlignment.Far));
            activityList.Columns.Add(new TreeList.Column("HeartRate", "Avg HR", 70, StringAlignment.Far));
            activityList.Columns.Add(new TreeList.Column("Ascent", "Ascent", 80, StringAlignment.Far));
            activityList.LabelProvider = new ActivityLabelProvider(application);
            activityList.ThemeChanged(application.VisualTheme);

            Button delete = new Button();
            delete.Text = "Delete activity";
            delete.Width = 120;
            delete.Click += OnDeleteActivity;

            page.Controls.Add(activityList);
            page.Controls.Add(ButtonBar(delete));
            return page;
        }

        private void RefreshActivities()
        {
            List<IActivity> activities = new List<IActivity>(logbook.Activities);
            activities.Sort((a, b) => b.StartTime.CompareTo(a.StartTime));
            activityList.RowData = activities;

            float average = new ActivitiesCollection(activities).AverageMetersPerSecond;
            Length speedLength = new Length(1, application.SystemPreferences.DistanceUnits);
            statusLabel.Text = string.Format("{0} activities    Average speed: {1}", activities.Count,
                float.IsNaN(average) ? "-" : Speed.ToSpeedString(average, TimeSpan.FromSeconds(1), speedLength, "N1") + " " + Speed.Label(Speed.Units.Speed, speedLength));
        }

        /// <summary>
        /// The activity chosen in the list, or null.
        /// </summary>
        public IActivity SelectedActivity
        {
            get { return activityList.Selected.Count > 0 ? activityList.Selected[0] as IActivity : null; }
        }

        private void OnDeleteActivity(object sender, EventArgs e)
        {
            IActivity activity = SelectedActivity;
            if (activity == null)
                return;
            logbook.Activities.Remove(activity);
            ActivityInfoCache.Instance.ClearInfo(activity);
        }

        /// <summary>
        /// Summary columns of an activity, from its ActivityInfo.
        /// </summary>
        private class ActivityLabelProvider : TreeList.DefaultLabelProvider
        {
            public ActivityLabelProvider(IApplication application)
            {
                this.application = application;
            }

            public override string GetText(object element, TreeList.Column column)
            {
                IActivity activity = (IActivity)element;
                ActivityInfo info = ActivityInfoCache.Instance.GetInfo(activity);
                ISystemPreferences preferences = application.SystemPreferences;
                switch (column.Id)
                {
                    case "StartTime":
                        return activity.StartTime.ToLocalTime().ToString("g");
                    case "Category":
                        return activity.Category != null ? activity.Category.Name : "";
                    case "Time":
                        return Time.ToString(info.Time, "0:00:00");
                    case "Distance":
                        return Length.ToString(Length.Convert(info.DistanceMeters, Length.Units.Meter, preferences.DistanceUnits), preferences.DistanceUnits, "N2u");
                    case "Speed":
                        Length speedLength;
                        Speed.Units speedUnits = SpeedUnits(activity.Category, preferences.DistanceUnits, out speedLength);
                        return Speed.ToString(info.DistanceMeters, info.Time, speedUnits, speedLength, speedUnits == Speed.Units.Pace ? "0:00" : "N1") +
                            " " + Speed.Label(speedUnits, speedLength);
                    case "HeartRate":
                        return float.IsNaN(info.AverageHeartRate) || info.AverageHeartRate <= 0 ? "" : info.AverageHeartRate.ToString("N0");
                    case "Ascent":
                        IZoneCategory climbZone = application.DisplayOptions.SelectedClimbZone;
                        double ascent = climbZone != null ? info.TotalAscendingMeters(climbZone) : activity.TotalAscendMetersEntered;
                        return double.IsNaN(ascent) ? "" : Length.ToString(Length.Convert(ascent, Length.Units.Meter, preferences.ElevationUnits), preferences.ElevationUnits, "N0u");
                }
                return base.GetText(element, column);
            }

            // Running shows pace per distance unit, swimming pace per 100 m, the others speed.
            private static Speed.Units SpeedUnits(IActivityCategory category, Length.Units distanceUnits, out Length speedLength)
            {
                for (; category != null; category = category.Parent)
                {
                    if (category.Name == "Running")
                    {
                        speedLength = new Length(1, distanceUnits);
                        return Speed.Units.Pace;
                    }
                    if (category.Name == "Swimming")
                    {
                        speedLength = new Length(100, Length.Units.Meter);
                        return Speed.Units.Pace;
                    }
                }
                speedLength = new Length(1, distanceUnits);
                return Speed.Units.Speed;
            }

            private IApplication application;
        }
        #endregion

        #region Equipment
        private TabPage CreateEquipmentPage()
        {
            TabPage page = new TabPage("Equipment");
            equipmentList.Dock = DockStyle.Fill;
            equipmentList.RowSeparatorLines = true;
            equipmentList.Columns.Add(new TreeList.Column("Name", "Name", 200, StringAlignment.Near));
            equipmentList.Columns.Add(new TreeList.Column("Use", "Use", 120, StringAlignment.Far));
            equipmentList.Columns.Add(new TreeList.Column("LifeRemaining", "Life remaining", 140, StringAlignment.Far));
            equipmentList.LabelProvider = new EquipmentLabelProvider(application);
            equipmentList.ThemeChanged(application.VisualTheme);

            equipmentName.Width = 200;
            Button add = new Button();
            add.Text = "Add";
            add.Click += OnAddEquipment;
            Button delete = new Button();
            delete.Text = "Delete";
            delete.Click += OnDeleteEquipment;

            page.Controls.Add(equipmentList);
            page.Controls.Add(ButtonBar(new Label { Text = "Name:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, equipmentName, add, delete));
            return page;
        }

        private void RefreshEquipment()
        {
            equipmentList.RowData = new List<IEquipmentItem>(logbook.Equipment);
        }

        private void OnAddEquipment(object sender, EventArgs e)
        {
            if (equipmentName.Text.Trim().Length == 0)
                return;
            IEquipmentItem item = logbook.Equipment.Add();
            item.Brand = equipmentName.Text.Trim();
            equipmentName.Text = "";
        }

        private void OnDeleteEquipment(object sender, EventArgs e)
        {
            if (equipmentList.Selected.Count > 0)
                logbook.Equipment.Remove((IEquipmentItem)equipmentList.Selected[0]);
        }

        private class EquipmentLabelProvider : TreeList.DefaultLabelProvider
        {
            public EquipmentLabelProvider(IApplication application)
            {
                this.application = application;
            }

            public override string GetText(object element, TreeList.Column column)
            {
                EquipmentInfo info = new EquipmentInfo((IEquipmentItem)element);
                switch (column.Id)
                {
                    case "Use":
                        return info.TotalUseText(application.SystemPreferences.DistanceUnits);
                    case "LifeRemaining":
                        return info.LifeRemainingText(application.SystemPreferences.DistanceUnits);
                }
                return base.GetText(element, column);
            }

            private IApplication application;
        }
        #endregion

        #region Athlete
        private TabPage CreateAthletePage()
        {
            TabPage page = new TabPage("Athlete");
            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.ColumnCount = 2;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            athleteDate.Format = DateTimePickerFormat.Short;
            athleteDate.ValueChanged += delegate { ShowAthleteEntry(); };
            athleteWeight.Width = 80;
            athleteDiary.Multiline = true;
            athleteDiary.ScrollBars = ScrollBars.Vertical;
            athleteDiary.Dock = DockStyle.Fill;
            Button save = new Button();
            save.Text = "Save";
            save.Click += OnSaveAthleteEntry;

            table.Controls.Add(new Label { Text = "Date:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            table.Controls.Add(athleteDate, 1, 0);
            table.Controls.Add(new Label { Text = "Weight (kg):", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
            table.Controls.Add(athleteWeight, 1, 1);
            table.Controls.Add(new Label { Text = "Diary:", AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top }, 0, 2);
            table.Controls.Add(athleteDiary, 1, 2);
            table.Controls.Add(save, 1, 3);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.Controls.Add(table);
            return page;
        }

        // Shows the entry of the chosen date without creating one.
        private void ShowAthleteEntry()
        {
            DateTime date = athleteDate.Value.Date;
            IAthleteInfoEntry entry = null;
            foreach (DateTime entryDate in logbook.Athlete.InfoEntries.EntryDates)
                if (entryDate.Date == date)
                    entry = logbook.Athlete.InfoEntries.EntryForDate(date);

            athleteWeight.Text = entry == null || float.IsNaN(entry.WeightKilograms) ? "" : entry.WeightKilograms.ToString("0.#");
            athleteDiary.Text = entry == null ? "" : entry.DiaryText;
        }

        private void OnSaveAthleteEntry(object sender, EventArgs e)
        {
            float weight = float.NaN;
            if (athleteWeight.Text.Trim().Length > 0 && !float.TryParse(athleteWeight.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out weight))
            {
                MessageDialog.Show("The weight is not a number.");
                return;
            }
            IAthleteInfoEntry entry = logbook.Athlete.InfoEntries.EntryForDate(athleteDate.Value.Date);
            entry.WeightKilograms = weight;
            entry.DiaryText = athleteDiary.Text;
        }
        #endregion

        #region File menu
        private void OnImport(object sender, EventArgs e)
        {
            IList<IFileImporter> importers = plugins.FileImporters;
            if (importers.Count == 0)
            {
                MessageDialog.Show("No importer plug-in is loaded.");
                return;
            }

            List<string> filters = new List<string>();
            foreach (IFileImporter importer in importers)
                filters.Add(string.Format("{0} (*.{1})|*.{1}", importer.Name, importer.FileExtension));
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = string.Join("|", filters.ToArray());
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                Import(dialog.FileName);
            }
        }

        /// <summary>
        /// Imports a file with the importer for its extension.
        /// </summary>
        public void Import(string fileName)
        {
            IFileImporter importer = plugins.FileImporterFor(fileName);
            if (importer == null)
            {
                MessageDialog.Show("No importer reads " + fileName);
                return;
            }
            ImportResults results = new ImportResults(logbook);
            Cursor = Cursors.WaitCursor;
            try
            {
                importer.Import(fileName, new JobMonitor(), results);
            }
            catch (Exception e)
            {
                MessageDialog.Show(e.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            RefreshViews();
            if (results.Added.Count > 0)
                activityList.Selected = new object[] { results.Added[0] };
        }

        private void OnWeather(object sender, EventArgs e)
        {
            IList<IWeatherProvider> providers = plugins.WeatherProviders;
            if (providers.Count == 0)
            {
                MessageDialog.Show("No weather plug-in is loaded.");
                return;
            }
            using (WeatherDialog dialog = new WeatherDialog(providers, preferences, SelectedActivity))
                dialog.ShowDialog(this);
        }

        private void OnSettings(object sender, EventArgs e)
        {
            using (SettingsDialog dialog = new SettingsDialog(plugins.SettingsPages, application.VisualTheme))
                dialog.ShowDialog(this);
        }
        #endregion

        private static Control ButtonBar(params Control[] controls)
        {
            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Bottom;
            bar.Height = 34;
            bar.Padding = new Padding(3);
            bar.Controls.AddRange(controls);
            return bar;
        }

        private HostApplication application;
        private PluginHost plugins;
        private Preferences preferences;
        private ILogbook logbook;
        private TreeList activityList = new TreeList();
        private TreeList equipmentList = new TreeList();
        private TextBox equipmentName = new TextBox();
        private DateTimePicker athleteDate = new DateTimePicker();
        private TextBox athleteWeight = new TextBox();
        private TextBox athleteDiary = new TextBox();
        private ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
    }
}
