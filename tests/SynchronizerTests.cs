/*
 * Runs full syncs between two host logbooks, a and b, that share one account, and checks what
 * reaches the service and the other side. HostWindow reads a MainForm's private controls by
 * reflection. SyncHost pairs a HostApplication with its MainForm and points the single
 * Synchronizer.Instance at itself through Use. SignIn, Sync and the static helpers all act on
 * whichever host last called Use, so each step on a host calls Use first. Syncs run while the
 * test's thread pumps messages, and WaitForSync waits until Running clears.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BrareTia;
using BrareTia.Data;
using Xunit;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.GPS;

/// <summary>
/// The host's main window's own controls, and what it shows in them (status line, athlete fields).
/// </summary>
static class HostWindow
{
    public static object Field(MainForm window, string control)
    {
        return typeof(MainForm).GetField(control, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    public static string Shown(MainForm window, string control)
    {
        object shown = Field(window, control);
        // Status-strip items are ToolStripItems, not Controls, so both kinds are read through
        // their own Text property.
        return shown is ToolStripItem ? ((ToolStripItem)shown).Text : ((Control)shown).Text;
    }
}

/// <summary>
/// One host logbook with its main window, synced through the plug-in's Synchronizer with the
/// in-process sync service stand-in. The window lives on the test's thread, which pumps its
/// messages while a sync runs.
/// </summary>
sealed class SyncHost : IDisposable
{
    public readonly HostApplication App = new HostApplication();
    public readonly MainForm Window;

    static SyncHost()
    {
        // Reading the field runs SyncServiceStandIn's static constructor first, so the server is
        // up and its address is set before any Plugin is made here.
        GC.KeepAlive(SyncServiceStandIn.Server);
        if (Plugin.Instance == null)
            new Plugin();
    }

    public SyncHost()
    {
        // Each host gets preferences in its own new temp file, so two hosts never share settings.
        Window = new MainForm(App, new PluginHost(App), new Preferences(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")));
        App.MainWindow = Window;
        Window.CreateControl();
        // Reading Handle makes WinForms create the native window now, before any sync needs it.
        IntPtr handle = Window.Handle;
    }

    public ILogbook Logbook
    {
        get { return App.Logbook; }
    }

    /// <summary>
    /// Makes this the host's current logbook.
    /// </summary>
    public SyncHost Use()
    {
        Plugin.Instance.Application = App;
        // Refresh runs after the Application switch, so the Synchronizer picks up the logbook that
        // is now current.
        Synchronizer.Instance.Refresh();
        return this;
    }

    public static string NewAccount(string password)
    {
        string email = Guid.NewGuid().ToString("N") + "@example.com";
        Assert.Equal("ok", AthleteService.Signup(null, email, "Test Athlete", password, "").Status);
        return email;
    }

    public SyncHost SignIn(string email)
    {
        Use();
        // The password is always "secret", so the account must have been made with that password.
        Synchronizer.Instance.SignIn(email, "secret");
        return this;
    }

    /// <summary>
    /// Runs one sync to its end; it must report no error.
    /// </summary>
    public SyncHost Sync()
    {
        Use();
        Synchronizer.Instance.StartSync();
        WaitForSync();
        // A sync that ends with any error text fails the test here.
        Assert.Equal("", Synchronizer.Instance.ErrorText);
        return this;
    }

    public static void WaitForSync()
    {
        // The wait is capped at 60 seconds. A sync that is still running after that fails the
        // assert at 435.
        DateTime timeout = DateTime.Now.AddSeconds(60);
        while (Synchronizer.Instance.Running && DateTime.Now < timeout)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
        // One more DoEvents delivers the messages posted as the sync finished, before its results
        // are read.
        Application.DoEvents();
        Assert.False(Synchronizer.Instance.Running);
    }

    public static RemoteService.LoginCookie Cookie
    {
        // The cookie belongs to whichever account the Synchronizer is signed in to now, not to a
        // particular host.
        get { return Synchronizer.Instance.SyncInfo.LoginCookie; }
    }

    public IActivityCategory Category(string name)
    {
        // Only subcategories of the first top-level category are searched, and First throws if no
        // subcategory has the name.
        return Logbook.ActivityCategories[0].SubCategories.First(c => c.Name == name);
    }

    /// <summary>
    /// A 10 minute run with a GPS route, a heart rate track and two laps.
    /// </summary>
    public IActivity AddRun(DateTime start)
    {
        IActivity activity = Logbook.Activities.Add(start);
        activity.Category = Category("Running");
        activity.Name = "Lunch run";
        activity.TotalCalories = 250;
        GPSRoute2 route = new GPSRoute2();
        NumericTimeDataSeries2 heartRate = new NumericTimeDataSeries2();
        // Points are taken every 10 s from 0 to 600 s inclusive, giving 61 samples. Sample 30 (t =
        // 300) has heart rate 120 + 300/20 = 135, by integer division.
        for (int t = 0; t <= 600; t += 10)
        {
            route.Add(start.AddSeconds(t), new GPSPoint(47.0f + t * 0.00003f, 8.5f, 400 + t / 60f));
            heartRate.Add(start.AddSeconds(t), 120 + t / 20);
        }
        activity.GPSRoute = route;
        activity.HeartRatePerMinuteTrack = heartRate;
        // Two 1000 m laps in 600 s make 2 km in 10 minutes, which is the 12.0 km/h average shown
        // in the status line.
        activity.Laps.Add(start, TimeSpan.FromSeconds(300)).TotalDistanceMeters = 1000;
        activity.Laps.Add(start.AddSeconds(300), TimeSpan.FromSeconds(300)).TotalDistanceMeters = 1000;
        return activity;
    }

    public void Dispose()
    {
        Window.Dispose();
    }
}

/// <summary>
/// All tests in this collection share Plugin.Instance and Synchronizer.Instance, so they must run
/// one at a time.
/// </summary>
[CollectionDefinition("Synchronizer", DisableParallelization = true)]
public class SynchronizerCollection
{
}

[Collection("Synchronizer")]
public class SynchronizerTests : IDisposable
{
    readonly SyncHost a = new SyncHost();
    readonly SyncHost b = new SyncHost();
    /// <summary>
    /// Every test instance starts with two new hosts and a fresh account whose password is
    /// "secret".
    /// </summary>
    readonly string email = SyncHost.NewAccount("secret");
    static readonly DateTime start = new DateTime(2024, 5, 4, 10, 0, 0, DateTimeKind.Utc);

    public void Dispose()
    {
        a.Dispose();
        b.Dispose();
    }

    static int ServerActivities()
    {
        return ActivityService.GetFitnessActivities(SyncHost.Cookie, 0, null).TotalActivities;
    }

    [Fact]
    public void ActivityIsPushedAndPulledIntoAnEmptyLogbookWithLapsAndTracks()
    {
        a.SignIn(email);
        // The category is given the sport "Running" before the push, so the service records that
        // sport and not "Other".
        new ActivityCategorySyncInfo(a.Category("Running")) { Sport = "Running" }.Save();
        IActivity sent = a.AddRun(start);
        a.Sync();
        ActivityService.FitnessActivityInfo info = ActivityService.GetFitnessActivities(SyncHost.Cookie, 0, null).Activities.Single();
        Assert.Equal("Running", info.sportType);

        b.SignIn(email).Sync();
        IActivity got = b.Logbook.Activities.Single();
        Assert.Equal(start, got.StartTime);
        Assert.Equal("Lunch run", got.Name);
        Assert.Equal(250, got.TotalCalories, 1);
        // The pulled activity is linked by name to b's own "Running" category object.
        Assert.Same(b.Category("Running"), got.Category);
        Assert.Equal(2, got.Laps.Count);
        Assert.Equal(1000, got.Laps[1].TotalDistanceMeters, 1);
        Assert.Equal(sent.GPSRoute.Count, got.GPSRoute.Count);
        Assert.Equal(sent.GPSRoute[30].Value.LatitudeDegrees, got.GPSRoute[30].Value.LatitudeDegrees, 4);
        Assert.Equal(sent.HeartRatePerMinuteTrack.Count, got.HeartRatePerMinuteTrack.Count);
        Assert.Equal(135, got.HeartRatePerMinuteTrack[30].Value);
        Assert.EndsWith("Average speed: 12.0 km/h", HostWindow.Shown(b.Window, "statusLabel"));

        // nothing echoes back: a second sync of either side changes nothing
        a.Sync();
        b.Sync();
        Assert.Single(a.Logbook.Activities);
        Assert.Single(b.Logbook.Activities);
        Assert.Equal(1, ServerActivities());
    }

    [Fact]
    public void CanceledSyncStopsAndKeepsTheLastSyncDate()
    {
        a.SignIn(email);
        for (int day = 0; day < 3; day++)
            a.AddRun(start.AddDays(day));
        // A LoadedVersion of 2 makes this sync push older activities again, and the canceled
        // attempt must keep that value.
        Synchronizer.Instance.LoadedVersion = 2;    // as loaded from an older logbook: older activities are pushed again
        Synchronizer.Instance.StartSync();
        // The sync is canceled straight after it starts, so at most one activity can reach the
        // service, and LastSyncDate stays null.
        Synchronizer.Instance.CancelSync();
        SyncHost.WaitForSync();
        Assert.True(ServerActivities() <= 1);
        Assert.Null(Synchronizer.Instance.LastSyncDate);
        Assert.Equal(2, Synchronizer.Instance.LoadedVersion);

        a.Sync();
        Assert.Equal(3, ServerActivities());
        // Only a sync that completes raises LoadedVersion to the current version.
        Assert.Equal(SyncInfo.CURRENT_VERSION, Synchronizer.Instance.LoadedVersion);
    }

    [Fact]
    public void DeletesGoBothWays()
    {
        a.SignIn(email);
        IActivity first = a.AddRun(start);
        a.AddRun(start.AddDays(1));
        a.Sync();
        b.SignIn(email).Sync();
        Assert.Equal(2, b.Logbook.Activities.Count);

        // a local delete reaches the service on the next sync
        a.Use().Logbook.Activities.Remove(first);
        a.Sync();
        Assert.Equal(1, ServerActivities());

        // a delete on the service removes the local activity, and is not sent back
        b.Sync();
        Assert.Equal(start.AddDays(1), b.Logbook.Activities.Single().StartTime);
        b.Sync();
        // After the pull removed the activity, the next sync leaves nothing queued to delete on
        // the service.
        Assert.Empty(Synchronizer.Instance.SyncInfo.GetDeletedActivitiesList());
    }

    [Fact]
    public void GearIsPushedAndPulled()
    {
        a.SignIn(email);
        IEquipmentItem shoes = a.Logbook.Equipment.Add();
        shoes.Brand = "Acme";
        shoes.Model = "Rock 2";
        shoes.ExpectedLifeKilometers = 800;
        ((Control)HostWindow.Field(a.Window, "equipmentName")).Text = "Road bike";
        // The equipment is added through the main window's own handler, which takes its name from
        // the equipmentName control.
        typeof(MainForm).GetMethod("OnAddEquipment", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(a.Window, new object[] { null, EventArgs.Empty });
        a.Sync();

        // a photo address with a query is kept whole
        string photo = Path.GetTempFileName(), photoUrl = new Uri(photo) + "?size=large&v=2";
        shoes.Photo = new ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Sync.PullOperation.WebImage(photoUrl);
        a.Sync();
        File.Delete(photo);
        Assert.Equal(photoUrl, new EquipmentSyncInfo(shoes).PhotoUrl);

        b.SignIn(email).Sync();
        // The brand and model of the shoes come back on b as the single name "Acme Rock 2".
        Assert.Equal(new[] { "Acme Rock 2", "Road bike" }, b.Logbook.Equipment.Select(item => item.Name).OrderBy(n => n));
        IEquipmentItem got = b.Logbook.Equipment.First(item => item.Brand == "Acme");
        Assert.Equal(800, got.ExpectedLifeKilometers);

        b.Use().Logbook.Equipment.Remove(got);
        b.Sync();
        a.Sync();
        Assert.Equal("Road bike", a.Logbook.Equipment.Single().Name);
        // The final sync must finish without error after the delete has gone both ways.
        a.Sync();
    }

    [Fact]
    public void MetricsAndDiaryArePushedAndPulled()
    {
        DateTime day = DateTime.Today;
        a.SignIn(email);
        IAthleteInfoEntry entry = a.Logbook.Athlete.InfoEntries.EntryForDate(day);
        entry.WeightKilograms = 71.5f;
        entry.BodyFatPercentage = 14;
        entry.DiaryText = "Easy day";
        a.Sync();

        b.SignIn(email).Sync();
        IAthleteInfoEntry got = b.Logbook.Athlete.InfoEntries.EntryForDate(day);
        Assert.Equal(71.5f, got.WeightKilograms, 3);
        Assert.Equal(14, got.BodyFatPercentage, 3);
        Assert.Equal("Easy day", got.DiaryText);
        // The pulled entry also shows up in b's main-window fields.
        Assert.Equal("71.5", HostWindow.Shown(b.Window, "athleteWeight"));
        Assert.Equal("Easy day", HostWindow.Shown(b.Window, "athleteDiary"));

        // a changed weight and an emptied note come across too
        entry.WeightKilograms = 70;
        entry.DiaryText = "";
        a.Sync();
        b.Sync();
        Assert.Equal(70, got.WeightKilograms, 3);
        Assert.Equal("", got.DiaryText);

        // the delete is sent once: the next syncs leave the service's note as it is
        DateTime changed = UserNoteService.GetUserNotes(SyncHost.Cookie, 0, null).NoteItems.Single().changed;
        a.Sync();
        b.Sync();
        Assert.Equal(changed, UserNoteService.GetUserNotes(SyncHost.Cookie, 0, null).NoteItems.Single().changed);
    }

    [Fact]
    public void SyncInfoIsSavedInTheLogbookAndLoadedBack()
    {
        a.SignIn(email);
        a.AddRun(start);
        a.Sync();
        DateTime? lastSync = Synchronizer.Instance.LastSyncDate;

        SyncInfo loaded = SyncInfo.Load(a.Logbook);
        Assert.Equal(email, loaded.Email);
        Assert.Equal("secret", loaded.Password);
        Assert.Equal("Test Athlete", loaded.DisplayName);
        Assert.True(loaded.SignedIn);
        // The login cookie is not saved in the logbook; only the account details and the last sync
        // time are.
        Assert.Null(loaded.LoginCookie);
        Assert.Equal(lastSync.Value.ToUniversalTime(), loaded.LastSyncDate.Value.ToUniversalTime(), TimeSpan.FromSeconds(1));
        Assert.NotEqual(0, new ActivitySyncInfo(a.Logbook.Activities.Single()).RemoteId);

        // after a restart the sync signs in again with the saved account
        b.Use();
        a.Use().AddRun(start.AddDays(1));
        a.Sync();
        Assert.Equal(2, ServerActivities());

        Synchronizer.Instance.SignOut();
        Assert.False(SyncInfo.Load(a.Logbook).SignedIn);
    }

    [Fact]
    public void ReadOnlyAccountFoundAtASyncPullsOnlyAndSaysSoOnceADay()
    {
        string shortTrial = Guid.NewGuid().ToString("N") + "@example.com";
        // The four-second trial leaves time for both sign-ins and a's first push before the
        // account turns read-only.
        DateTime trialEnds = DateTime.UtcNow.AddSeconds(4);
        SyncServiceStandIn.Server.AddAccount(shortTrial, "Short Trial", "secret", trialEnds);
        b.SignIn(shortTrial);
        a.SignIn(shortTrial);
        a.AddRun(start);
        a.Sync();
        Thread.Sleep(Math.Max(0, (int)(trialEnds - DateTime.UtcNow).TotalMilliseconds) + 100);

        // the first sync of a run of the program signs in again
        b.Use().AddRun(start.AddDays(1));
        Synchronizer.Instance.StartSync();
        SyncHost.WaitForSync();
        Assert.True(Synchronizer.Instance.SyncInfo.ReadOnlyAccess);
        Assert.Equal(ResourceLookup.UI_Text_ReadOnlyNothingSent, Synchronizer.Instance.ErrorText);
        // b keeps its own new run and pulls a's run, while the service still holds only a's run,
        // so nothing was pushed.
        Assert.Equal(2, b.Logbook.Activities.Count);
        Assert.Equal(1, ServerActivities());
        // Sync asserts an empty error text, so this second sync must not repeat the read-only
        // message.
        b.Sync();
    }
}
