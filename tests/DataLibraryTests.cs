/*
 * Checks the fitness data library against hand-worked numbers: activity summaries, laps and zones,
 * equipment use, activity sets, GPS bounds and routes, numeric series, unit conversion and
 * parsing, and category lookup. Activity tests build their data in memory through shared helpers.
 * Track puts one value every interval seconds from a start time, Run wraps such a distance track
 * in an activity at the fixed UTC Start, and Info computes an ActivityInfo with every smoothing
 * window set to zero unless a test changes the options. The constructor runs before each test, so
 * culture and cache options are set the same way every time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrareTia.Data;
using Xunit;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Algorithm;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;
using ZoneFiveSoftware.Common.Data.GPS;
using ZoneFiveSoftware.Common.Data.Measurement;

namespace Tests
{
    /// <summary>
    /// The data library (ZoneFiveSoftware.Common.Data) with the host's in-memory data classes.
    /// </summary>
    public class DataLibraryTests
    {
        /// <summary>
        /// A fixed UTC instant, so the offsets and elapsed times asserted below do not depend on
        /// when the tests run.
        /// </summary>
        static readonly DateTime Start = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        static readonly ActivityCategory Running = new ActivityCategory("run", "Running", null);

        public DataLibraryTests()
        {
            // The invariant culture makes formatted text such as "1,500 meters", "8:03" or
            // "Evening" the same on every machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Fresh cache options, so an earlier test cannot leave changed settings behind.
            ActivityInfoCache.Instance.Options = new ActivityInfoOptions();
        }

        // A series with one value every 'interval' seconds from 'start'.
        static T Track<T>(T track, DateTime start, int count, Func<int, float> value, int interval = 10) where T : INumericTimeDataSeries
        {
            // Sample i lands at start + i * interval seconds. With the default interval of 10, 31
            // samples span 0 to 300 s.
            for (int i = 0; i < count; i++)
                track.Add(start.AddSeconds(i * interval), value(i));
            return track;
        }

        static NumericTimeDataSeries2 Series(int count, Func<int, float> value)
        {
            return Track(new NumericTimeDataSeries2(), Start, count, value);
        }

        // An activity with a distance track sampled every 'interval' seconds.
        static Activity Run(int count, Func<int, float> meters, DateTime? start = null, int interval = 10)
        {
            // HasStartTime is set so the activity is treated as having a real start time, which
            // the time-based results below rely on.
            Activity activity = new Activity(start ?? Start, Running) { HasStartTime = true };
            activity.DistanceMetersTrack = Track(new DistanceDataTrack2(), activity.StartTime, count, meters, interval);
            return activity;
        }

        static ActivityInfo Info(IActivity activity, Action<ActivityInfoOptions> set = null)
        {
            // Smoothing windows are zero, so averages, maxima and grades come straight from the
            // raw samples. A test that needs other options changes them through set, which runs
            // after these defaults.
            ActivityInfoOptions options = new ActivityInfoOptions { ElevationSmoothingSeconds = 0, SpeedSmoothingSeconds = 0, HeartRateSmoothingSeconds = 0, CadenceSmoothingSeconds = 0, PowerSmoothingSeconds = 0 };
            if (set != null)
                set(options);
            return new ActivityInfo(activity, options);
        }

        #region Activity summary

        [Fact]
        public void ActivityInfo_TimesAndDistances_LeaveOutStopsAndPauses()
        {
            // 3 m/s for 300 s, standing still from 100 s to 160 s, timer paused from 250 s to 270 s.
            Activity run = Run(31, i => i <= 10 ? i * 30 : i <= 16 ? 300 : 300 + (i - 16) * 30);
            // The distance reaches 300 m at 100 s and stays there until 160 s. It then grows 30 m
            // per 10 s, up to 300 + 14 * 30 = 720 m at 300 s. The pause from 250 s to 270 s takes
            // out 60 m of that.
            run.TimerPauses.Add(new ValueRange<DateTime>(Start.AddSeconds(250), Start.AddSeconds(270)));
            ActivityInfo info = Info(run);

            Assert.Equal(300, info.ActualTrackTime.TotalSeconds);
            Assert.Equal(20, info.TimePaused.TotalSeconds);
            Assert.Equal(280, info.TimeNonPaused.TotalSeconds);
            // Moving time is 300 s minus the 60 s stopped minus the 20 s paused, which gives 220
            // s.
            Assert.Equal(220, info.TimeMoving.TotalSeconds);
            Assert.Equal(60, info.TimeNotMovingNonPaused.TotalSeconds);
            // Stopped time counts both the 60 s stand-still and the 20 s pause.
            Assert.Equal(80, info.StoppedTime.TotalSeconds);
            Assert.Equal(220, info.Time.TotalSeconds);
            // 720 m minus the 60 m covered during the pause gives 660 m. 660 m over the 220 s
            // moving gives the 3 m/s average.
            Assert.Equal(660, info.DistanceMeters, 3);
            Assert.Equal(3, info.AverageSpeedMetersPerSecond, 3);
            Assert.Equal(3, info.FastestSpeedMetersPerSecond, 3);

            // With stops included, only the pause comes off the 300 s. The distance stays 660 m,
            // since no distance was gained while standing still.
            ActivityInfo withStops = Info(run, o => o.IncludeStopped = true);
            Assert.Equal(280, withStops.Time.TotalSeconds);
            Assert.Equal(660, withStops.DistanceMeters, 3);
            Assert.Equal(Start.AddSeconds(300), withStops.EndTime);
        }

        [Fact]
        public void ActivityInfo_WithoutTracks_UsesEnteredDataOrPoolLengths()
        {
            Activity entered = Run(31, i => i * 30);
            // With UseEnteredData set, the entered time, distance and heart rate win over the 900
            // m track and the heart rate track of 100.
            entered.UseEnteredData = true;
            entered.TotalTimeEntered = TimeSpan.FromMinutes(30);
            entered.TotalDistanceMetersEntered = 5000;
            entered.AverageHeartRatePerMinuteEntered = 140;
            entered.HeartRatePerMinuteTrack = Series(31, i => 100);
            ActivityInfo info = Info(entered);
            Assert.Equal(1800, info.Time.TotalSeconds);
            Assert.Equal(5000, info.DistanceMeters);
            Assert.Equal(140, info.AverageHeartRate);

            // This activity has no tracks at all and UseEnteredData is not set, yet its entered
            // totals are still used.
            Activity manual = new Activity(Start, Running) { TotalTimeEntered = TimeSpan.FromMinutes(10), TotalDistanceMetersEntered = 2000 };
            Assert.False(Info(manual).HasAnyTrackData);
            Assert.Equal(600, Info(manual).Time.TotalSeconds);
            Assert.Equal(2000, Info(manual).DistanceMeters);

            // Swimming: only the lengths with strokes count, rest lengths do not.
            Activity swim = new Activity(Start, Running);
            // A 120 s lap holding a 50 s length with strokes and a 30 s length without. Only the
            // 50 s counts, not the lap's 120 s.
            ILapInfo lap = swim.Laps.Add(Start, TimeSpan.FromSeconds(120));
            lap.PoolLengths.Add(Start, TimeSpan.FromSeconds(50)).StrokeCount = 20;
            lap.PoolLengths.Add(Start.AddSeconds(50), TimeSpan.FromSeconds(30));
            Assert.Equal(50, Info(swim).Time.TotalSeconds);
        }

        [Fact]
        public void ActivityInfo_ElevationGradeAndClimb()
        {
            // Climbs 1 m every 30 m, 9 m in all.
            Activity run = Run(10, i => i * 30);
            // The activity climbs 1 m for every 30 m it moves, so every grade is 1/30. Over 10
            // samples the climb totals 9 m.
            run.ElevationMetersTrack = Series(10, i => 100 + i);
            ActivityInfo info = Info(run);
            // The climb zones are Down, Flat and Up. The grade of 1/30 lands wholly in Up.
            ZoneCategory climb = new ZoneCategory("Climb");
            climb.AddZone("Down", -100, -1);
            climb.AddZone("Flat", -1, 1);
            climb.AddZone("Up", 1, 100);

            Assert.Equal(1 / 30.0, info.AverageGrade, 4);
            Assert.Equal(1 / 30.0, info.MaximumGrade, 4);
            Assert.Equal(10, info.SmoothedGradeTrack.Count);
            Assert.Equal(9, info.TotalAscendingMeters(climb), 3);
            Assert.Equal(0, info.TotalDescendingMeters(climb), 3);
            // ClimbZoneInfo gives four entries, Down, Flat, Up and a final total, with 0, 0, 9 and
            // 9 m.
            Assert.Equal(new[] { 0.0, 0, 9, 9 }, info.ClimbZoneInfo(climb).Zones.Select(z => Math.Round(z.ElevationChangeMeters, 3)));

            // Once entered data is used, the entered ascent of 25 m replaces the 9 m from the
            // elevation track.
            run.UseEnteredData = true;
            run.TotalAscendMetersEntered = 25;
            Assert.Equal(25, Info(run).TotalAscendingMeters(climb));
        }

        [Fact]
        public void ActivityInfo_HeartRateCadencePower_AreTimeWeighted()
        {
            Activity run = Run(31, i => i * 30);
            // The step comes at 150 s, at sample 15. Half the 300 s has heart rate 100, cadence 0
            // and power 200; the other half has 160, 90 and 300.
            run.HeartRatePerMinuteTrack = Series(31, i => i < 15 ? 100 : 160);
            run.CadencePerMinuteTrack = Series(31, i => i < 15 ? 0 : 90);
            run.PowerWattsTrack = Series(31, i => i < 15 ? 200 : 300);
            ActivityInfo info = Info(run, o => o.CadenceCutoff = 10);

            // The time-weighted mean is (100 * 150 + 160 * 150) / 300 = 130. Power works out the
            // same way to 250.
            Assert.Equal(130, info.AverageHeartRate, 3);
            Assert.Equal(160, info.MaximumHeartRate);
            // With a cutoff of 10, the zero-cadence half drops out and the average is 90. Without
            // it, the zeros count and the average halves to 45.
            Assert.Equal(90, info.AverageCadence, 3);       // coasting below the cutoff is left out
            Assert.Equal(45, Info(run).AverageCadence, 3);
            Assert.Equal(250, info.AveragePower, 3);
            Assert.Equal(300, info.MaximumPower);

            // Smoothing over 20 s evens out the step.
            Assert.Equal(new float[] { 120, 140 }, Info(run, o => o.HeartRateSmoothingSeconds = 20).SmoothedHeartRateTrack.Skip(14).Take(2).Select(e => e.Value));

            // Pausing from 150 s leaves only the samples of 100 in the average.
            run.TimerPauses.Add(new ValueRange<DateTime>(Start.AddSeconds(150), Start.AddSeconds(300)));
            Assert.Equal(100, Info(run).AverageHeartRate, 3);
        }

        #endregion

        #region Laps and zones

        [Fact]
        public void ActivityInfo_LapDetails()
        {
            Activity run = Run(31, i => i * 30);
            run.HeartRatePerMinuteTrack = Series(31, i => i < 15 ? 100 : 160);
            // Two 150 s laps of 450 m each. The second is marked as rest, so the active and rest
            // totals below split the 900 m.
            run.Laps.Add(Start, TimeSpan.FromSeconds(150)).TotalDistanceMeters = 450;
            ILapInfo rest = run.Laps.Add(Start.AddSeconds(150), TimeSpan.FromSeconds(150));
            rest.TotalDistanceMeters = 450;
            rest.Rest = true;
            run.DistanceMarkersMeters.Add(200);
            run.DistanceMarkersMeters.Add(700);
            ActivityInfo info = Info(run);

            IList<LapDetailInfo> laps = info.LapDetailInfo(ActivityLapsType.RecordedLapsType);
            Assert.Equal(2, laps.Count);
            Assert.Equal(Start.AddSeconds(150), laps[0].EndTime);
            Assert.Equal(Start.AddSeconds(300), laps[1].EndTime);
            Assert.Equal(900, laps[1].EndDistanceMeters);
            Assert.Equal(300, laps[1].EndElapsed.TotalSeconds);
            Assert.Equal(100, laps[0].AverageHeartRatePerMinute, 3);
            Assert.Equal(160, laps[1].AverageHeartRatePerMinute, 3);
            // The active total has only the first lap's 450 m. The rest total has the second lap's
            // heart rate of 160.
            Assert.Equal(450, info.ActiveLapsTotalDetail.LapDistanceMeters);
            Assert.Equal(160, info.RestLapsTotalDetail.AverageHeartRatePerMinute, 3);
            Assert.Equal(900, info.AllActivityLapDetail.LapDistanceMeters, 3);
            Assert.Equal(130, info.AllActivityLapDetail.AverageHeartRatePerMinute, 3);

            // At 3 m/s, a split every 300 m ends at 100, 200 and 300 s.
            IList<LapDetailInfo> every300 = info.DistanceLapDetailInfo(300);
            Assert.Equal(new[] { 100.0, 200, 300 }, every300.Select(l => (l.EndTime - Start).TotalSeconds));
            IList<LapDetailInfo> markers = info.CustomDistanceLapDetailInfo;
            // Markers at 200 m and 700 m cut the 900 m into 200, 500 and 200 m. The first cut
            // falls at 200 / 3, about 66.7 s.
            Assert.Equal(new float[] { 200, 500, 200 }, markers.Select(l => l.LapDistanceMeters));
            Assert.Equal(66.7, (markers[0].EndTime - Start).TotalSeconds, 1);

            // Two markers between the same two samples, the speed changing at each sample.
            Activity faster = Run(4, i => i * (i + 1) * 50);
            faster.DistanceMarkersMeters.Add(150);
            faster.DistanceMarkersMeters.Add(250);
            // The samples are 0, 100, 300 and 600 m at 0, 10, 20 and 30 s. Between 10 s and 20 s
            // the pace is 20 m/s. So 150 m falls at 10 + 50 / 20 = 12.5 s and 250 m at 10 + 150 /
            // 20 = 17.5 s, and the last split ends with the track at 30 s.
            Assert.Equal(new[] { 12.5, 17.5, 30 }, Info(faster).CustomDistanceLapDetailInfo.Select(l => (l.EndTime - Start).TotalSeconds));
        }

        [Fact]
        public void ZoneCategoryInfo_TimeInZones()
        {
            Activity run = Run(31, i => i * 30);
            run.HeartRatePerMinuteTrack = Series(31, i => i < 15 ? 100 : 160);
            ZoneCategory zones = new ZoneCategory("Heart rate");
            // The bound of 130 splits the two heart rate values. The result ends with an extra
            // Total entry after the named zones.
            zones.AddZone("Easy", 0, 130);
            zones.AddZone("Hard", 130, 250);
            ZoneCategoryInfo hr = Info(run).HeartRateZoneInfo(zones);

            Assert.Equal(new[] { "Easy", "Hard", "Total" }, hr.Zones.Select(z => z.Name));
            // Easy gets 140 s and Hard 160 s, so the 10 s between the last sample of 100 (at 140
            // s) and the first of 160 (at 150 s) counts in Hard.
            Assert.Equal(new[] { 140.0, 160, 300 }, hr.Zones.Select(z => z.TotalTime.TotalSeconds));
            // At 3 m/s the 140 s and 160 s give 420 m and 480 m.
            Assert.Equal(new[] { 420.0, 480, 900 }, hr.Zones.Select(z => Math.Round(z.TotalDistanceMeters, 3)));
            Assert.Equal(140 / 300.0, hr.Zones[0].Percent, 4);
            Assert.Equal(100, hr.Zones[0].AverageHeartRate, 3);
            Assert.Equal(160, hr.Zones[1].MaximumHeartRate);
            Assert.Equal(130, hr.Zones[2].AverageHeartRate, 3);
        }

        #endregion

        #region Equipment and activity sets

        [Fact]
        public void EquipmentInfo_LifeAndUse()
        {
            DateTime today = DateTime.Today.ToUniversalTime();
            // Each of the three runs below is 11 samples 100 s apart, 300 m each, so 3 km in 1000
            // s. They fall on the three days before today.
            EquipmentItem shoes = new EquipmentItem { ExpectedLifeKilometers = 10, ExtraKilometersUsed = 0.5f };
            for (int day = 1; day <= 3; day++)
                shoes.ActivitiesUsedWith.Add(Run(11, i => i * 300, today.AddDays(-day), 100));   // 3 km in 1000 s
            EquipmentInfo info = new EquipmentInfo(shoes);

            // 9 km from the runs plus the 0.5 km extra gives 9.5 km.
            Assert.Equal(9.5, info.CurrentUseKilometers, 3);
            Assert.Equal(3000, info.CurrentUseTime.TotalSeconds);
            // Of the 10 km expected life, 0.5 km is left. That is near expiry, and its text reads
            // "None".
            Assert.Equal(EquipmentInfo.LifeRemainingStatusType.ExpirationNear, info.LifeRemainingStatus);
            Assert.Equal("None", info.LifeRemainingText(Length.Units.Kilometer));
            // The totals are rounded to whole units: 9.5 km shows as 10 kilometers, and a 10 km
            // life shows as 6 miles.
            Assert.Equal("10 kilometers", info.TotalUseText(Length.Units.Kilometer));
            Assert.Equal("6 miles", info.ExpectedLifeText(Length.Units.Mile));
            Assert.Equal("Several times a week", info.UsageText);

            // Bought 400 days ago with a one-month life, so it has expired. Its age reads one year
            // and one month. With a single use, the frequency is Once.
            EquipmentItem bike = new EquipmentItem { ExpectedLifeMonths = 1, DatePurchased = DateTime.Today.AddDays(-400) };
            bike.ActivitiesUsedWith.Add(Run(11, i => i * 300, today.AddDays(-40), 100));
            EquipmentInfo bikeInfo = new EquipmentInfo(bike);
            Assert.Equal(EquipmentInfo.LifeRemainingStatusType.Expired, bikeInfo.LifeRemainingStatus);
            Assert.Equal("1 year, 1 month", bikeInfo.Age);
            Assert.Equal("1 month", bikeInfo.ExpectedLifeText(Length.Units.Kilometer));
            Assert.Equal(EquipmentInfo.UsageFrequencyType.Once, bikeInfo.UsageFrequency);

            // The same three runs, 3000 s or 50 minutes in all. Total use reads "1 hour", and one
            // hour of the two-hour life is left.
            EquipmentItem pedals = new EquipmentItem { ExpectedLifeHours = 2 };
            foreach (IActivity activity in shoes.ActivitiesUsedWith)
                pedals.ActivitiesUsedWith.Add(activity);
            Assert.Equal("1 hour", new EquipmentInfo(pedals).TotalUseText(Length.Units.Kilometer));
            Assert.Equal(1, new EquipmentInfo(pedals).LifeRemainingHours);

            // An item never used gives Never. An item marked not in use gives NotInUse instead.
            Assert.Equal(EquipmentInfo.UsageFrequencyType.Never, new EquipmentInfo(new EquipmentItem()).UsageFrequency);
            Assert.Equal(EquipmentInfo.UsageFrequencyType.NotInUse, new EquipmentInfo(new EquipmentItem { InUse = false }).UsageFrequency);
        }

        [Fact]
        public void ActivitiesCollection_SpeedsAndBounds()
        {
            ActivitiesCollection runs = new ActivitiesCollection(new IActivity[] { Run(11, i => i * 30), Run(11, i => i * 20) });
            // The two runs go 300 m and 200 m in 100 s, that is 3 and 2 m/s. 2.5 is the plain mean
            // of the two averages.
            Assert.Equal(2, runs.MinimumAverageMetersPerSecond, 3);
            Assert.Equal(3, runs.MaximumAverageMetersPerSecond, 3);
            Assert.Equal(2.5, runs.AverageMetersPerSecond, 3);
            // No activity has a GPS route yet, so there are no bounds.
            Assert.Null(runs.Bounds);

            Activity gps = new Activity(Start, Running);
            gps.GPSRoute = new GPSRoute2();
            gps.GPSRoute.Add(Start, new GPSPoint(47.1f, 8.5f, 400));
            gps.GPSRoute.Add(Start.AddSeconds(1000), new GPSPoint(47.13f, 8.53f, 400));
            runs.Activities.Add(gps);
            // The GPS activity has no distance track. Its speed is the route's distance over the
            // 1000 s between its points, and that speed is expected to be the new maximum.
            Assert.Equal(gps.GPSRoute.GetDistanceMetersTrack()[1].Value / 1000, runs.MaximumAverageMetersPerSecond, 3);
            IGPSBounds bounds = runs.Bounds;
            // The bounds come from the GPS route alone.
            Assert.Equal(new[] { 47.13, 8.5, 47.1, 8.53 }, new[] { bounds.NorthLatitudeDegrees, bounds.WestLongitudeDegrees, bounds.SouthLatitudeDegrees, bounds.EastLongitudeDegrees }.Select(v => Math.Round(v, 4)));

            // An empty set has no speed to average, so the result is NaN rather than 0.
            Assert.True(float.IsNaN(new ActivitiesCollection().AverageMetersPerSecond));
        }

        #endregion

        #region GPS

        [Fact]
        public void GPSBounds_BoxAroundLocations()
        {
            // The box spans latitude 10 to -10 and longitude 20 to 40. Its width is 20 degrees and
            // its center longitude is 30.
            GPSBounds box = GPSBounds.FromGPSPoints(new IGPSPoint[] { new GPSPoint(10, 20, 0), new GPSPoint(-10, 40, 0) });
            Assert.Equal(new float[] { 10, 20, -10, 40 }, new[] { box.NorthLatitudeDegrees, box.WestLongitudeDegrees, box.SouthLatitudeDegrees, box.EastLongitudeDegrees });
            Assert.Equal(20, box.LongitudeDegrees);
            Assert.Equal(30, box.Center.LongitudeDegrees);
            Assert.True(box.Contains(new GPSLocation(0, 30)));
            Assert.False(box.Contains(new GPSLocation(0, 50)));

            // The overlap keeps the inner edges on each side, and the union keeps the outer ones.
            GPSBounds other = new GPSBounds(new GPSLocation(5, 30), new GPSLocation(-20, 60));
            IGPSBounds both = box.Intersect(other), either = box.Union(other);
            Assert.Equal(new float[] { 5, 30, -10, 40 }, new[] { both.NorthLatitudeDegrees, both.WestLongitudeDegrees, both.SouthLatitudeDegrees, both.EastLongitudeDegrees });
            Assert.Equal(new float[] { 10, 20, -20, 60 }, new[] { either.NorthLatitudeDegrees, either.WestLongitudeDegrees, either.SouthLatitudeDegrees, either.EastLongitudeDegrees });
            // Boxes that do not overlap give null, not an empty box.
            Assert.Null(box.Intersect(new GPSBounds(new GPSLocation(50, 0), new GPSLocation(40, 10))));

            Assert.Null(GPSBounds.FromGPSLocations(new IGPSLocation[0]));
            // A null corner throws exactly Exception, since Assert.Throws does not accept
            // subclasses.
            Assert.Throws<Exception>(() => new GPSBounds(null, new GPSLocation(0, 0)));
        }

        [Fact]
        public void GPSBounds_AcrossTheDateLine_DoNotDependOnOrder()
        {
            foreach (IGPSLocation[] places in new[] {
                new IGPSLocation[] { new GPSLocation(0, 170), new GPSLocation(1, -170) },
                new IGPSLocation[] { new GPSLocation(1, -170), new GPSLocation(0, 170) } })
            {
                // With either order of the points, the box runs west from 170 and east to -170, 20
                // degrees across the date line rather than 340 the other way.
                GPSBounds box = GPSBounds.FromGPSLocations(places);
                Assert.Equal(170, box.WestLongitudeDegrees);
                Assert.Equal(-170, box.EastLongitudeDegrees);
                Assert.Equal(20, box.LongitudeDegrees, 3);
            }
        }

        [Fact]
        public void GPSRoute_DistancesAndInterpolation()
        {
            // One degree of longitude and one degree of latitude at the equator give different
            // distances.
            Assert.Equal(111319.49, new GPSPoint(0, 0, 0).DistanceMetersToPoint(new GPSPoint(0, 1, 0)), 0);
            Assert.Equal(110574.39, new GPSPoint(0, 0, 0).DistanceMetersToPoint(new GPSPoint(1, 0, 0)), 0);
            // Elevation is left out of the distance.
            Assert.Equal(0, new GPSPoint(5, 5, 0).DistanceMetersToPoint(new GPSPoint(5, 5, 100)));

            GPSRoute2 route = new GPSRoute2();
            // The later point is added first. The route still orders its points by time, so the
            // interpolation at 10 s lands halfway between the two.
            route.Add(Start.AddSeconds(20), new GPSPoint(0, 0.02f, 120));
            route.Add(Start, new GPSPoint(0, 0, 100));
            IGPSPoint middle = route.GetInterpolatedValue(Start.AddSeconds(10)).Value;
            Assert.Equal(new[] { 0, 0.01f, 110 }, new[] { middle.LatitudeDegrees, middle.LongitudeDegrees, middle.ElevationMeters });
            // A time past the last point gives null; the route is not extrapolated.
            Assert.Null(route.GetInterpolatedValue(Start.AddSeconds(21)));
            Assert.Equal(2226.4, route.TotalDistanceMeters, 1);

            // A detour point inserted in the middle lengthens the route.
            Assert.True(route.InsertAtPosition(1, Start.AddSeconds(10), new GPSPoint(0.01f, 0.01f, 110)));
            Assert.Equal(3, route.Count);
            // A copy of the route has the same total, and the last value of the distance track
            // equals that total.
            Assert.Equal(new GPSRoute2(route).TotalDistanceMeters, route.TotalDistanceMeters);
            Assert.Equal(route.TotalDistanceMeters, route.GetDistanceMetersTrack()[2].Value, 1);

            // Out of time order at the index, or before the start: refused.
            Assert.False(route.InsertAtPosition(2, Start.AddSeconds(5), new GPSPoint(0, 0, 0)));
            // Index 1 sits right after the point at 0 s, and -5 s comes before it, so this insert
            // is refused too.
            Assert.False(route.InsertAtPosition(1, Start.AddSeconds(-5), new GPSPoint(0, 0, 0)));
            Assert.Equal(3, route.Count);
        }

        #endregion

        #region Series

        [Fact]
        public void NumericSeries_AddInterpolateAndSummarize()
        {
            NumericTimeDataSeries2 series = new NumericTimeDataSeries2();
            series.Add(Start.AddSeconds(20), 30);
            series.Add(Start, 10);
            series.Add(Start.AddSeconds(10), 20);
            Assert.Equal(Start, series.StartTime);
            // The values are added out of order but read back sorted by time, with elapsed seconds
            // counted from the earliest.
            Assert.Equal(new uint[] { 0, 10, 20 }, series.Select(e => e.ElapsedSeconds));
            // At 5 s, halfway between 10 and 20, the interpolated value is 15.
            Assert.Equal(15, series.GetInterpolatedValue(Start.AddSeconds(5)).Value);
            Assert.Null(series.GetInterpolatedValue(Start.AddSeconds(30)));
            Assert.Equal(new float[] { 10, 30, 20 }, new[] { series.Min, series.Max, series.Avg });
            // 15 s gives index 1, the sample at 10 s. A time before the first sample gives -1.
            Assert.Equal(1, TimeDataSeries.FindPosOnOrBefore(series, Start.AddSeconds(15)));
            Assert.Equal(-1, TimeDataSeries.FindPosOnOrBefore(series, Start.AddSeconds(-1)));

            // Fractional values and long elapsed times change the storage, not the data.
            series.Add(Start.AddSeconds(70000), 300.5f);
            Assert.Equal(new[] { 10, 20, 30, 300.5f }, series.GetValueEnumerator());
            // 70000 s and the fractional 300.5 must still read back exactly.
            Assert.Equal(70000u, series.TotalElapsedSeconds);
            // Removing the first sample moves the start time to the next one.
            series.RemoveAt(0);
            Assert.Equal(Start.AddSeconds(10), series.StartTime);

            // A range given high end first is swapped.
            Assert.Equal("[2, 5]", new ValueRange<double>(5, 2).ToString());

            // Two samples, 0 m at 0 s and 500 m at 100 s. 250 m falls halfway, at 50 s.
            DistanceDataTrack2 distance = Track(new DistanceDataTrack2(), Start, 2, i => i * 500, 100);
            Assert.Equal(Start.AddSeconds(50), distance.GetTimeAtDistanceMeters(250));
        }

        #endregion

        #region Measurement

        [Fact]
        public void Length_ConvertsAndFormats()
        {
            // 1 mile is 1.609344 km and 1760 yd.
            Assert.Equal(1.609344, Length.Convert(1, Length.Units.Mile, Length.Units.Kilometer), 6);
            Assert.Equal(1760, Length.Convert(1, Length.Units.Mile, Length.Units.Yard), 6);
            Assert.Equal(1.8, Length.Convert(180, Length.Units.Centimeter, Length.Units.Meter), 6);
            // In the format, "U" adds the full unit name, "u" its abbreviation, and no letter
            // gives the number alone.
            Assert.Equal("1,500 meters", Length.ToString(1500, Length.Units.Meter, "N0U"));
            Assert.Equal("1.5 km", Length.ToString(1.5, Length.Units.Kilometer, "0.0u"));
            Assert.Equal("1.5", Length.ToString(1.5, Length.Units.Kilometer, "0.0"));
        }

        [Fact]
        public void Speed_PaceAndSpeedText()
        {
            Length km = new Length(1, Length.Units.Kilometer);
            // 1000 m in 5 minutes is a pace of 5:00 per km. Per mile it is 1.609344 * 300 s, about
            // 482.8 s, which rounds to 8:03.
            Assert.Equal("5:00", Speed.ToString(1000, TimeSpan.FromMinutes(5), Speed.Units.Pace, km, "0:00"));
            Assert.Equal("8:03", Speed.ToPaceString(1000, TimeSpan.FromMinutes(5), new Length(1, Length.Units.Mile), "0:00"));
            // The same effort as a speed is 12.0 km/h.
            Assert.Equal("12.0", Speed.ToString(1000, TimeSpan.FromMinutes(5), Speed.Units.Speed, km, ""));
            // A distance of zero has no pace, so the text is "-".
            Assert.Equal("-", Speed.ToPaceString(0, TimeSpan.FromMinutes(5), km, "0:00"));
            // A null format still gives minutes and seconds.
            Assert.Equal("5:00", Speed.ToPaceString(1000, TimeSpan.FromMinutes(5), km, null));
            Assert.Equal("km/h", Speed.Label(Speed.Units.Speed, km));
            Assert.Equal("mph", Speed.Label(Speed.Units.Speed, new Length(1, Length.Units.Mile)));
            Assert.Equal("min/km", Speed.Label(Speed.Units.Pace, km));
            // For a pace over 5 km, passing false gives "min/5 km". With the default, the label is
            // just "5 km".
            Assert.Equal("min/5 km", Speed.Label(Speed.Units.Pace, new Length(5, Length.Units.Kilometer), false));
            Assert.Equal("5 km", Speed.Label(Speed.Units.Pace, new Length(5, Length.Units.Kilometer)));
        }

        [Fact]
        public void Energy_ConvertsAndParses()
        {
            Assert.Equal(418.4, Energy.Convert(100, Energy.Units.Kilocalorie, Energy.Units.Kilojoule), 1);
            Assert.Equal("418.4", new Energy(418.4, Energy.Units.Kilojoule).ToString());
            // A unit in the text wins over the given unit. "418.4 kJ" is 100 kcal even with
            // kilocalories as the default, and "250 kcal" stays 250 with kilojoules as the
            // default.
            Assert.Equal(100, Energy.ParseEnergyKilocalories("418.4 kJ", Energy.Units.Kilocalorie), 1);
            Assert.Equal(100, Energy.ParseEnergyKilocalories("418.4", Energy.Units.Kilojoule), 1);
            Assert.Equal(250, Energy.ParseEnergyKilocalories(" 250 kcal", Energy.Units.Kilojoule));
            // Text that does not parse, and empty text, both give 0.
            Assert.Equal(0, Energy.ParseEnergyKilocalories("lots", Energy.Units.Kilocalorie));
            Assert.Equal(0, Energy.ParseEnergyKilocalories("", Energy.Units.Kilocalorie));
        }

        [Fact]
        public void Temperature_ConvertsFormatsAndParses()
        {
            Assert.Equal(212, Temperature.Convert(100, Temperature.Units.Celsius, Temperature.Units.Fahrenheit), 6);
            // "u" adds the degree symbol and unit, "U" the full unit name.
            Assert.Equal("20 °C", Temperature.ToString(20, Temperature.Units.Celsius, "0u"));
            Assert.Equal("68 Fahrenheit", new Temperature(68, Temperature.Units.Fahrenheit).ToString("0U"));
            // 68 °F is 20 °C, whether the unit is written in the text or given as the default.
            // "20c" is read as Celsius even with Fahrenheit as the default.
            Assert.Equal(20, Temperature.ParseTemperatureCelsiusText("68 °F", Temperature.Units.Celsius), 3);
            Assert.Equal(20, Temperature.ParseTemperatureCelsiusText("68", Temperature.Units.Fahrenheit), 3);
            Assert.Equal(20, Temperature.ParseTemperatureCelsiusText("20c", Temperature.Units.Fahrenheit), 3);
            // A degree sign with no number gives NaN, not 0.
            Assert.True(float.IsNaN(Temperature.ParseTemperatureCelsiusText(" ° ", Temperature.Units.Celsius)));
        }

        [Fact]
        public void Time_FormatsDurations()
        {
            TimeSpan t = new TimeSpan(2, 1, 5);
            // Hours are shown only when there are any. 65 s reads "1:05".
            Assert.Equal("2:01:05", Time.ToString(t));
            Assert.Equal("002:01:05", Time.ToString(t, "000:00:00"));
            Assert.Equal("1:05", Time.ToString(TimeSpan.FromSeconds(65)));
            // 5.26 s rounds to one decimal place, giving 0:05.3. The "00.000" format pads to
            // two-digit seconds and three decimals.
            Assert.Equal("0:05.3", Time.ToString(TimeSpan.FromSeconds(5.26), "0:00.0"));
            Assert.Equal("05.250", Time.ToString(TimeSpan.FromSeconds(5.25), "00.000"));
            // Rounding the fraction carries into the seconds.
            Assert.Equal("0:06.0", Time.ToString(TimeSpan.FromSeconds(5.96), "0:00.0"));
            // 59.996 s rounds up to 60.00 and carries into the minutes, giving 1:00.00.
            Assert.Equal("1:00.00", Time.ToString(TimeSpan.FromSeconds(59.996), "0:00.00"));

            // 17:45 counts as evening and 3:00 as night.
            Assert.Equal(Time.TimeOfDay.Evening, Time.FromDateTime(new DateTime(2024, 5, 1, 17, 45, 0)));
            Assert.Equal(Time.TimeOfDay.Night, Time.FromDateTime(new DateTime(2024, 5, 1, 3, 0, 0)));
            Assert.Equal("Evening", Time.ToString(Time.TimeOfDay.Evening));
        }

        [Fact]
        public void Time_ParsesDurations()
        {
            // Two fields read as minutes and seconds, and three as hours, minutes and seconds with
            // an optional fraction.
            Assert.Equal(TimeSpan.FromSeconds(90), Time.ParseTimeSpan("1:30", false));
            Assert.Equal(new TimeSpan(0, 1, 2, 3, 500), Time.ParseTimeSpan("1:02:03.5", false));
            // A bare number is minutes. A unit word such as "hrs" or "s" picks the unit.
            Assert.Equal(TimeSpan.FromMinutes(20), Time.ParseTimeSpan("20", false));
            Assert.Equal(TimeSpan.FromMinutes(90), Time.ParseTimeSpan("1.5 hrs", false));
            Assert.Equal(TimeSpan.FromSeconds(45), Time.ParseTimeSpan("45 s", false));
            // ParseTimeSpanMinutes reads the same "1:30" as hours and minutes, giving 90 minutes.
            Assert.Equal(TimeSpan.FromMinutes(90), Time.ParseTimeSpanMinutes("1:30"));
            Assert.Equal(TimeSpan.FromMinutes(-5), Time.ParseTimeSpan("-5 min", false));
            // With the second argument true, "-5:30" gives a positive 5:30.
            Assert.Equal(new TimeSpan(0, 5, 30), Time.ParseTimeSpan("-5:30", true));
            // A minus sign applies to the whole time.
            Assert.Equal(-new TimeSpan(0, 5, 30), Time.ParseTimeSpan("-5:30", false));
            Assert.Equal(-new TimeSpan(1, 5, 30), Time.ParseTimeSpan("-1:05:30", false));

            // Text that is not a time gives zero and does not throw.
            Assert.Equal(TimeSpan.Zero, Time.ParseTimeSpan("a:b", false));
            Assert.Equal(TimeSpan.Zero, Time.ParseTimeSpan("later", false));
            Assert.Equal(TimeSpan.Zero, Time.ParseTimeSpan(" ", false));
        }

        #endregion

        #region Categories

        [Fact]
        public void ActivityCategories_FindsEachMatchingCategoryOnce()
        {
            ActivityCategory running = new ActivityCategory("1", "Running", null);
            ActivityCategory trail = new ActivityCategory("2", "Run - trail", running);
            running.SubCategories.Add(trail);
            ActivityCategory cycling = new ActivityCategory("3", "Cycling", null);
            cycling.SubCategories.Add(new ActivityCategory("4", "Commute", cycling));

            // Run finds both Running and its subcategory. Bike finds Cycling but not its
            // subcategory Commute, and Swim finds nothing.
            Assert.Equal(new IActivityCategory[] { running, trail }, ActivityCategories.FindCategories(new[] { running, cycling }, ActivityCategories.StandardCategory.Run));
            Assert.Equal(new IActivityCategory[] { cycling }, ActivityCategories.FindCategories(new[] { running, cycling }, ActivityCategories.StandardCategory.Bike));
            Assert.Empty(ActivityCategories.FindCategories(new[] { running, cycling }, ActivityCategories.StandardCategory.Swim));
        }

        #endregion
    }
}
