/*
 * Posts an activity straight through the plug-in's ActivityService and reads it back, with no host
 * window and no Synchronizer involved. SyncServiceStandIn's static constructor starts one
 * in-process SyncServer for the whole run and gives the plug-in a Plugin and HostApplication if
 * none exist yet. Each test instance signs up its own account and holds its cookie. The activity
 * is built in a detached Logbook, and its fields are compared one by one after the round trip.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BrareTia;
using BrareTia.Data;
using SyncService;
using Xunit;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service;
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

    /// <summary>
    /// The static constructor runs once, on the first touch of SyncServiceStandIn, including the
    /// GC.KeepAlive in SyncHost's static constructor.
    /// </summary>
    static SyncServiceStandIn()
    {
        // Binding port 0 lets the operating system pick a free loopback port. The listener is
        // stopped at once so that SyncServer can bind that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new SyncServer(port);
        Server.Start();
        // The plug-in's services are pointed at this server through the variable, which is set
        // before any request is made.
        Environment.SetEnvironmentVariable("BRARETIA_SYNC_URL", Server.BaseUrl);
        // Both checks leave an existing Plugin or host application in place, so whichever static
        // constructor runs first sets them up.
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
        // Status must be "ok" before logging in. A failed sign-up would otherwise surface later as
        // a confusing login failure.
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
        // A new account for each test instance keeps one test's posted activities out of another's
        // reads.
        cookie = SyncServiceStandIn.SignUp().Cookie;
    }

    IActivity NewActivity(DateTime start, string name)
    {
        // The activity lives in this class's own Logbook, not in a host's.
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

        // The service answers with a nonzero Id and a Uri, and the read-back uses that Uri.
        RemoteService.CreateResult created = ActivityService.CreateFitnessActivity(cookie, activity);
        Assert.NotEqual(0, created.Id);
        ActivityService.FitnessActivityData data = ActivityService.GetFitnessActivity(cookie, created.Uri);

        // The service returns the start time in another kind, so it is converted to UTC before
        // being compared with the UTC start.
        Assert.Equal(start, data.startTime.ToUniversalTime());
        // The one-hour TimeZoneUtcOffset comes back as the whole number 1.
        Assert.Equal(1, data.timezone);
        Assert.Equal("Pool swim", data.name);
        Assert.Equal("Two laps", data.notes);
        // 100 kcal × 4.184 gives the 418.4 kJ expected, to one decimal.
        Assert.Equal(418.4, data.kilojoules, 1);
        Assert.Equal(2, data.laps.Count);
        Assert.False(data.laps[0].rest);
        Assert.Equal(60, data.laps[0].duration);
        Assert.Equal(50, data.laps[0].distance);
        var lengths = data.laps[0].poolLengths;
        // Pool length starts are seconds from the lap start: the lengths begin at start and start
        // + 30 s, giving 0 and 30.
        Assert.Equal(new float[] { 0, 30 }, lengths.Select(l => l.StartSeconds).ToArray());
        Assert.Equal(new[] { SwimStroke.Type.Freestyle, SwimStroke.Type.Backstroke }, lengths.Select(l => l.StrokeType).ToArray());
        // The distance units come back as lower-case unit names, one per length.
        Assert.Equal(new[] { "meter", "yard" }, lengths.Select(l => l.DistanceUnits).ToArray());
        Assert.Equal(TimeSpan.FromSeconds(28), lengths[0].Duration);
        Assert.Equal(18, lengths[0].Strokes);
        Assert.True(data.laps[1].rest);
        Assert.Equal("breather", data.laps[1].notes);
        // The timer pause from +70 s to +80 s comes back as the first timerStops range.
        Assert.Equal(start.AddSeconds(70), data.timerStops[0].Lower.ToUniversalTime());
        Assert.Equal(start.AddSeconds(80), data.timerStops[0].Upper.ToUniversalTime());
        Assert.Equal(2, data.gpsRoute.Count);
        Assert.Equal(47.501f, data.gpsRoute[1].Value.LatitudeDegrees, 4);
        Assert.Equal(410, data.gpsRoute[1].Value.ElevationMeters);
        // The second GPS point was recorded 90 s after the start, so its elapsed time is 90.
        Assert.Equal(90u, data.gpsRoute[1].ElapsedSeconds);
        // Heart rate values come back whole: 141.7 is read as 141, so the value is cut rather than
        // rounded.
        Assert.Equal(new float[] { 120, 141 }, data.dataTracks["heartrate"].Select(e => e.Value).ToArray());
    }
}
