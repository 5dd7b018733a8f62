using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BrareTia;
using BrareTia.Data;
using SyncService;
using Xunit;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Sync;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.GPS;
using ZoneFiveSoftware.Common.Data.Measurement;

/// <summary>
/// The one in-process sync service stand-in of the test run; the plug-in's services talk to it.
/// Its first use also gives the plug-in a host application.
/// </summary>
static class SyncServiceStandIn
{
    public static readonly SyncServer Server;

    static SyncServiceStandIn()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new SyncServer(port);
        Server.Start();
        Environment.SetEnvironmentVariable("BRARETIA_SYNC_URL", Server.BaseUrl);
        if (Plugin.Instance == null)
            new Plugin();
        if (Plugin.Instance.Application == null)
            Plugin.Instance.Application = new HostApplication();
    }

    /// <summary>
    /// Signs up a new account and signs in to it.
    /// </summary>
    public static LoginInfo SignUp()
    {
        string email = Guid.NewGuid().ToString("N") + "@example.com";
        Assert.Equal("ok", AthleteService.Signup(null, email, "Test Athlete", "secret", "").Status);
        return AthleteService.Login(email, "secret");
    }
}

public class SyncServiceTests
{
    readonly RemoteService.LoginCookie cookie;
    readonly Logbook logbook = new Logbook();

    public SyncServiceTests()
    {
        cookie = SyncServiceStandIn.SignUp().Cookie;
    }

    IActivity NewActivity(DateTime start, string name)
    {
        IActivity activity = logbook.Activities.Add(start);
        activity.Name = name;
        return activity;
    }

    [Fact]
    public void ActivityPostedIsReadBackWithLapsPoolLengthsPausesAndTracks()
    {
        DateTime start = new DateTime(2023, 3, 4, 7, 0, 0, DateTimeKind.Utc);
        IActivity activity = NewActivity(start, "Pool swim");
        activity.TimeZoneUtcOffset = TimeSpan.FromHours(1);
        activity.Notes = "Two laps";
        activity.TotalCalories = 100;
        ILapInfo swim = activity.Laps.Add(start, TimeSpan.FromSeconds(60));
        swim.TotalDistanceMeters = 50;
        IPoolLengthInfo length = swim.PoolLengths.Add(start, TimeSpan.FromSeconds(28));
        length.TotalDistanceMeters = 25;
        length.StrokeCount = 18;
        length.StrokeType = SwimStroke.Type.Freestyle;
        length.DistanceUnits = Length.Units.Meter;
        length = swim.PoolLengths.Add(start.AddSeconds(30), TimeSpan.FromSeconds(30));
        length.TotalDistanceMeters = 25;
        length.StrokeType = SwimStroke.Type.Backstroke;
        length.DistanceUnits = Length.Units.Yard;
        ILapInfo rest = activity.Laps.Add(start.AddSeconds(60), TimeSpan.FromSeconds(30));
        rest.Rest = true;
        rest.Notes = "breather";
        activity.TimerPauses.Add(new ValueRange<DateTime>(start.AddSeconds(70), start.AddSeconds(80)));
        GPSRoute2 route = new GPSRoute2();
        route.Add(start, new GPSPoint(47.5f, 8.5f, 400));
        route.Add(start.AddSeconds(90), new GPSPoint(47.501f, 8.502f, 410));
        activity.GPSRoute = route;
        NumericTimeDataSeries2 heartRate = new NumericTimeDataSeries2();
        heartRate.Add(start, 120);
        heartRate.Add(start.AddSeconds(45), 141.7f);
        activity.HeartRatePerMinuteTrack = heartRate;

        RemoteService.CreateResult created = ActivityService.CreateFitnessActivity(cookie, activity);
        Assert.NotEqual(0, created.Id);
        ActivityService.FitnessActivityData data = ActivityService.GetFitnessActivity(cookie, created.Uri);

        Assert.Equal(start, data.startTime.ToUniversalTime());
        Assert.Equal(1, data.timezone);
        Assert.Equal("Pool swim", data.name);
        Assert.Equal("Two laps", data.notes);
        Assert.Equal(418.4, data.kilojoules, 1);
        Assert.Equal(2, data.laps.Count);
        Assert.False(data.laps[0].rest);
        Assert.Equal(60, data.laps[0].duration);
        Assert.Equal(50, data.laps[0].distance);
        var lengths = data.laps[0].poolLengths;
        Assert.Equal(new float[] { 0, 30 }, lengths.Select(l => l.StartSeconds).ToArray());
        Assert.Equal(new[] { SwimStroke.Type.Freestyle, SwimStroke.Type.Backstroke }, lengths.Select(l => l.StrokeType).ToArray());
        Assert.Equal(new[] { "meter", "yard" }, lengths.Select(l => l.DistanceUnits).ToArray());
        Assert.Equal(TimeSpan.FromSeconds(28), lengths[0].Duration);
        Assert.Equal(18, lengths[0].Strokes);
        Assert.True(data.laps[1].rest);
        Assert.Equal("breather", data.laps[1].notes);
        Assert.Equal(start.AddSeconds(70), data.timerStops[0].Lower.ToUniversalTime());
        Assert.Equal(start.AddSeconds(80), data.timerStops[0].Upper.ToUniversalTime());
        Assert.Equal(2, data.gpsRoute.Count);
        Assert.Equal(47.501f, data.gpsRoute[1].Value.LatitudeDegrees, 4);
        Assert.Equal(410, data.gpsRoute[1].Value.ElevationMeters);
        Assert.Equal(90u, data.gpsRoute[1].ElapsedSeconds);
        Assert.Equal(new float[] { 120, 141 }, data.dataTracks["heartrate"].Select(e => e.Value).ToArray());
    }

    [Fact]
    public void ListPagesReportsChangesAfterADateAndDeletions()
    {
        DateTime start = new DateTime(2023, 5, 1, 6, 0, 0, DateTimeKind.Utc);
        IActivity first = NewActivity(start, "First");
        RemoteService.CreateResult firstCreated = ActivityService.CreateFitnessActivity(cookie, first);
        for (int i = 1; i <= RemoteService.FetchSize; i++)
            ActivityService.CreateFitnessActivity(cookie, NewActivity(start.AddDays(i), "Run " + i));

        var page0 = ActivityService.GetFitnessActivities(cookie, 0, null);
        var page1 = ActivityService.GetFitnessActivities(cookie, 1, null);
        Assert.Equal(RemoteService.FetchSize + 1, page0.TotalActivities);
        Assert.Equal(RemoteService.FetchSize, page0.Activities.Count);
        Assert.Equal("First", page0.Activities[0].name);
        Assert.Equal(firstCreated.Id, page0.Activities[0].nid);
        Assert.Equal(start, page0.Activities[0].startTime.ToUniversalTime());
        Assert.Equal("Run " + RemoteService.FetchSize, page1.Activities.Single().name);

        // Only what changed after the last item listed; an update shows as changed != created.
        DateTime last = page1.Activities.Single().changed;
        first.Name = "First, renamed";
        ActivityService.UpdateFitnessActivity(cookie, firstCreated.Id, first);
        var changed = ActivityService.GetFitnessActivities(cookie, 0, last.ToUniversalTime());
        var info = changed.Activities.Single();
        Assert.Equal("First, renamed", info.name);
        Assert.NotEqual(info.created, info.changed);
        Assert.Empty(changed.DeletedActivityUris);

        ActivityService.DeleteFitnessActivity(cookie, firstCreated.Id);
        var afterDelete = ActivityService.GetFitnessActivities(cookie, 0, info.changed.ToUniversalTime());
        Assert.Equal(0, afterDelete.TotalActivities);
        Assert.Equal(firstCreated.Uri, afterDelete.DeletedActivityUris.Single());
        WebException e = Assert.Throws<WebException>(() => ActivityService.GetFitnessActivity(cookie, firstCreated.Uri));
        Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
    }

    [Fact]
    public void MetricsAreStoredChangedAndDeleted()
    {
        DateTime day1 = new DateTime(2023, 1, 1, 0, 0, 0, DateTimeKind.Utc), day2 = day1.AddDays(1);
        var metrics = new Dictionary<string, IList<UserMetricService.MetricValue>>();
        foreach (string name in UserMetricService.AllMetrics)
            metrics[name] = new List<UserMetricService.MetricValue>();
        metrics["weight"].Add(new UserMetricService.MetricValue(day1, 70.5f));
        metrics["weight"].Add(new UserMetricService.MetricValue(day2, 70.1f));
        metrics["bodyFat"].Add(new UserMetricService.MetricValue(day1, 0.18f));
        UserMetricService.UpdateMetrics(cookie, metrics);

        metrics["weight"].Clear();
        metrics["bodyFat"].Clear();
        metrics["weight"].Add(UserMetricService.MetricValue.DeletedValue(day1));
        metrics["bodyFat"].Add(new UserMetricService.MetricValue(day1, 0.17f));
        UserMetricService.UpdateMetrics(cookie, metrics);

        var result = UserMetricService.GetMetrics(cookie).metrics;
        var weight = result["weight"].Single();
        Assert.Equal(day2, weight.date.ToUniversalTime());
        Assert.Equal(70.1f, weight.value);
        Assert.Equal(0.17f, result["bodyFat"].Single().value);
        Assert.Empty(result["restingHeartrate"]);
    }

    [Fact]
    public void NotesAreListedByChangeAndAnEmptyTextDeletes()
    {
        UserNoteService.SetUserNotes(cookie, new Dictionary<string, string> { { "04-03-2023", "Easy run" }, { "05-03-2023", "Rest day" } });
        var notes = UserNoteService.GetUserNotes(cookie, 0, null);
        Assert.Equal(2, notes.TotalNotes);
        Assert.Equal(new DateTime(2023, 3, 4), notes.NoteItems[0].date);
        Assert.Equal(DateTimeKind.Local, notes.NoteItems[0].date.Kind);
        Assert.Equal("Easy run", notes.NoteItems[0].text);

        UserNoteService.SetUserNotes(cookie, new Dictionary<string, string> { { "04-03-2023", "" } });
        var changed = UserNoteService.GetUserNotes(cookie, 0, notes.NoteItems[1].changed.ToUniversalTime());
        var note = changed.NoteItems.Single();
        Assert.Equal(new DateTime(2023, 3, 4), note.date);
        Assert.Equal("", note.text);
    }

    [Fact]
    public void GearIsCreatedListedUpdatedWithAPhotoAndDeleted()
    {
        EquipmentItem shoes = new EquipmentItem { Name = "Trail shoes", Type = "Shoes", Brand = "Acme", Model = "Rock 2", WeightKilograms = 0.6f, ExpectedLifeKilometers = 800, ExtraKilometersUsed = 25 };
        shoes.DatePurchased = new DateTime(2022, 12, 24);
        RemoteService.CreateResult created = GearService.CreateGear(cookie, shoes);
        var list = GearService.GetGear(cookie, 0, null);
        GearService.GearInfo info = list.GearItems.Single();
        Assert.Equal(created.Id, info.id);
        Assert.Equal(shoes.ReferenceId, info.guid);
        Assert.Equal("Trail shoes", info.name);

        GearService.GearData gear = GearService.GetGearItem(cookie, info.uri);
        Assert.Equal("Shoes", gear.type);
        Assert.Equal("Rock 2", gear.model);
        Assert.Equal(0.6f, gear.weight);
        Assert.Equal(new DateTime(2022, 12, 24), gear.purchaseDate);
        Assert.Equal("DISTANCE", gear.useUnits);
        Assert.Equal(800, gear.expectedLife);
        Assert.Equal(25, gear.priorUse);
        Assert.Equal("", gear.photoUrl);

        shoes.ExpectedLifeMonths = 18;
        string file = Path.GetTempFileName();
        byte[] photo = { 0xFF, 0xD8, 1, 2, 3 };
        File.WriteAllBytes(file, photo);
        shoes.Photo = new PullOperation.WebImage(new Uri(file).AbsoluteUri);
        GearService.UpdateGear(cookie, created.Id, shoes);
        GearService.SetPhoto(cookie, created.Id, shoes);
        File.Delete(file);
        gear = GearService.GetGearItem(cookie, info.uri);
        Assert.Equal("AGE", gear.useUnits);
        Assert.Equal(18, gear.expectedLife);
        Assert.Contains(RemoteService.ApiBaseDomain, gear.photoUrl);
        using (WebClient client = new WebClient())
            Assert.Equal(photo, client.DownloadData(gear.photoUrl));

        shoes.Photo = null;
        GearService.SetPhoto(cookie, created.Id, shoes);
        Assert.Equal("", GearService.GetGearItem(cookie, info.uri).photoUrl);

        GearService.DeleteGear(cookie, created.Id);
        list = GearService.GetGear(cookie, 0, null);
        Assert.Empty(list.GearItems);
        Assert.Equal(info.uri, list.DeletedGearUris.Single());
    }

    [Fact]
    public void SignUpGrantsTheTrialAndSignInChecksThePassword()
    {
        string email = Guid.NewGuid().ToString("N") + "@example.com";
        AthleteService.SignupInfo signup = AthleteService.Signup(null, email, "Ann Runner", "pw1", "");
        Assert.Equal(SyncServer.TrialDays, signup.TrialDays);
        Assert.Equal("error", AthleteService.Signup(null, email, "Ann Again", "pw2", "").Status);

        LoginInfo login = AthleteService.Login(email, "pw1");
        Assert.Equal(email, login.Email);
        Assert.Equal("pw1", login.Password);
        Assert.Equal("Ann Runner", login.FullName);
        Assert.False(login.ReadOnly);
        Assert.Equal(RemoteService.Privacy.Private, login.DefaultPrivacy);
        WebException e = Assert.Throws<WebException>(() => AthleteService.Login(email, "pw2"));
        Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
    }

    [Fact]
    public void AnExpiredTrialIsReadOnlyAndItsWritesAreRefused()
    {
        string email = Guid.NewGuid().ToString("N") + "@example.com";
        SyncServiceStandIn.Server.AddAccount(email, "Old Timer", "pw", DateTime.UtcNow.AddDays(-1));
        LoginInfo login = AthleteService.Login(email, "pw");
        Assert.True(login.ReadOnly);

        Assert.Equal(0, UserNoteService.GetUserNotes(login.Cookie, 0, null).TotalNotes);
        WebException e = Assert.Throws<WebException>(() =>
            UserNoteService.SetUserNotes(login.Cookie, new Dictionary<string, string> { { "01-01-2023", "x" } }));
        Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)e.Response).StatusCode);
        Assert.Throws<WebException>(() => ActivityService.CreateFitnessActivity(login.Cookie, NewActivity(DateTime.UtcNow, "Run")));
    }
}
