/*
 * Runs the FIT importer as the host does and checks what it puts into the logbook, covering
 * regular jobs and error paths. Each test builds a file with FitFileBuilder and the message
 * helpers in the Messages region, imports it by path or by stream, and asserts on app.Logbook. The
 * constructor loads the plug-in and picks the importer for each test, and xUnit creates a new
 * instance per test, so every test starts with a new HostApplication and an empty logbook. Times
 * in the messages are offsets in seconds from t0.
 */
using System;
using System.IO;
using System.Linq;
using BrareTia;
using BrareTia.Data;
using Xunit;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;
using ZoneFiveSoftware.Common.Visuals.Fitness;
using static Tests.FitFileBuilder;

namespace Tests
{
    /// <summary>
    /// The Garmin FIT importer as the host runs it: loaded by the host's PluginHost, chosen by the
    /// file's extension, importing into the host's logbook. The FIT files are made by FitFileBuilder.
    /// One collection: the plug-in reaches the logbook through its static Plugin.Instance.
    /// </summary>
    [Collection("FIT import")]
    public class FitImportTests
    {
        /// <summary>
        /// Reference start for every Time(seconds) offset; its FIT timestamp is a multiple of 32,
        /// since both 86400 and 28800 divide by 32.
        /// </summary>
        private static readonly DateTime t0 = new DateTime(2015, 6, 1, 8, 0, 0, DateTimeKind.Utc);
        private readonly HostApplication app = new HostApplication();
        private readonly PluginHost plugins;
        private readonly IFileImporter importer;

        public FitImportTests()
        {
            plugins = new PluginHost(app);
            // Loading the assembly that holds FitFileReader makes its importer known to the host.
            plugins.Load(typeof(ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile.FitFileReader).Assembly);
            // The importer is chosen by the ".fit" extension alone; the file name is never opened.
            importer = plugins.FileImporterFor("ride.fit");
        }

        /// <summary>
        /// Writes the file to a unique temporary path and asserts that the importer reports
        /// success; finally deletes the file even when the import throws or the assertion fails.
        /// </summary>
        private ImportResults Import(FitFileBuilder fit)
        {
            string path = fit.Save(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fit"));
            try
            {
                ImportResults results = new ImportResults(app.Logbook);
                Assert.True(importer.Import(path, new JobMonitor(), results));
                return results;
            }
            finally
            {
                File.Delete(path);
            }
        }

        private object CustomValue(object item, string fieldId)
        {
            // Single throws unless exactly one definition has this Id, so a missing custom field
            // fails the test here.
            ICustomDataFieldDefinition def = app.Logbook.CustomDataFieldDefinitions.Single(d => d.Id == new Guid(fieldId));
            // Anything other than an Activity is cast to AthleteInfoEntry.
            return item is Activity ? ((Activity)item).GetCustomDataValue(def) : ((AthleteInfoEntry)item).GetCustomDataValue(def);
        }

        #region Messages
        /// <summary>
        /// Field 253 as a U32 timestamp; for example Time(6) carries t0 plus 6 seconds.
        /// </summary>
        private static object[] Time(int seconds) { return F(253, U32, FitFileBuilder.Time(t0.AddSeconds(seconds))); }

        /// <summary>
        /// Global 21 event with fields 0 and 1 as enums; field 3 is written only when data is
        /// given.
        /// </summary>
        private static FitFileBuilder Event(FitFileBuilder fit, int seconds, byte evt, byte type, uint? data = null)
        {
            return data.HasValue ? fit.Msg(21, Time(seconds), F(0, En, evt), F(1, En, type), F(3, U32, data.Value))
                : fit.Msg(21, Time(seconds), F(0, En, evt), F(1, En, type));
        }

        /// <summary>
        /// Field 3 is the heart rate, so the value 120 plus seconds lets assertions trace each
        /// sample back to its second.
        /// </summary>
        private static object[][] Record(int seconds) { return new[] { Time(seconds), F(3, U8, 120 + seconds) }; }

        /// <summary>Heart-rate records, one a second, as data messages of local type 1.</summary>
        private static FitFileBuilder Records(FitFileBuilder fit, int from, int count)
        {
            // Record(from) only fixes the layout; every record has the same field sizes, so one
            // definition serves them all.
            fit.Define(1, 20, false, Record(from));
            for (int s = from; s < from + count; s++)
                fit.Data(1, Record(s));
            return fit;
        }

        /// <summary>
        /// Field 8 is in milliseconds and field 9 in centimetres, so Lap(0, 6, 5000, 1) is a
        /// 6-second, 50-metre lap.
        /// </summary>
        private static object[][] Lap(int start, int seconds, uint centimeters, byte sport)
        {
            return new[] { F(2, U32, FitFileBuilder.Time(t0.AddSeconds(start))), F(8, U32, seconds * 1000), F(9, U32, centimeters), F(25, En, sport) };
        }

        private static object[][] Session(int start, int seconds, uint centimeters, byte sport, params object[][] more)
        {
            // Take(3) keeps start, time and distance and drops the lap's sport field; the sport
            // goes into field 5 instead, followed by any extra fields.
            return Lap(start, seconds, centimeters, 0).Take(3).Concat(new[] { F(5, En, sport) }).Concat(more).ToArray();
        }

        /// <summary>A pool swim, 25 m pool: three lengths (freestyle, breaststroke, drill) in an active lap, and a rest lap.</summary>
        private static FitFileBuilder PoolSwim(bool restFirst)
        {
            FitFileBuilder fit = new FitFileBuilder();
            // A 30-second rest lap at second 0 shifts every length and the active lap by 30
            // seconds.
            int start = restFirst ? 30 : 0;
            if (restFirst)
                fit.Msg(19, Lap(0, 30, 0, 5));
            // Each row is start offset, duration, stroke count and stroke code; the test expects
            // codes 0, 2 and 4 as freestyle, breaststroke and drill.
            int[][] lengths = { new[] { 0, 30, 20, 0 }, new[] { 30, 35, 25, 2 }, new[] { 65, 40, 0, 4 } };
            foreach (int[] l in lengths)
                fit.Msg(101, Time(start + l[0] + l[1]), F(2, U32, FitFileBuilder.Time(t0.AddSeconds(start + l[0]))), F(3, U32, l[1] * 1000),
                    F(4, U32, l[1] * 1000), F(5, U16, l[2]), F(7, En, l[3]), F(12, En, 1));
            // 105 seconds is the sum of the three lengths (30 + 35 + 40), and 7500 cm gives 75 m,
            // three lengths of 25 m.
            fit.Msg(19, Lap(start, 105, 7500, 5).Concat(new[] { F(10, U32, 45) }).ToArray());
            if (!restFirst)
                fit.Msg(19, Lap(105, 30, 0, 5));
            // Session time is 105 seconds active plus the 30-second rest lap, 135 in all.
            return fit.Msg(18, Session(0, 135, 7500, 5, F(44, U16, 2500), F(46, En, 0)));
        }
        #endregion

        #region Jobs
        [Fact]
        public void ImportsARunWithRecordsLapsAndASession()
        {
            FitFileBuilder fit = new FitFileBuilder().Msg(0, F(0, En, 4), F(1, U16, 1));
            Event(fit, 0, 0, 0);
            // The array is defined once and then mutated in place for each record; every
            // replacement keeps the same base type, so the definition stays valid.
            object[][] record = { Time(0), F(0, S32, 0), F(1, S32, 0), F(2, U16, 0), F(3, U8, 0), F(4, U8, 80), F(5, U32, 0), F(7, U16, 200) };
            fit.Define(1, 20, false, record);
            foreach (int s in new[] { 0, 1, 2, 3, 4, 5, 20, 21, 22, 23 })
            {
                record[0] = Time(s);
                // Semicircles: degrees times 2^31 / 180; the added s * 1000 shifts the latitude by
                // far less than the 4 decimals checked.
                record[1] = F(0, S32, (int)(49.0 * Math.Pow(2, 31) / 180) + s * 1000);
                record[2] = F(1, S32, (int)(8.4 * Math.Pow(2, 31) / 180));
                // Stored as (metres + 500) * 5, so s = 0 gives 3050 and the route elevation of 110
                // m asserted below.
                record[3] = F(2, U16, (110 + s + 500) * 5);
                // Integer division gives 120 at s = 0 and 131 at s = 23, the last heart-rate value
                // asserted.
                record[4] = F(3, U8, 120 + s / 2);
                // Centimetres, so s = 23 gives 2300 and the final distance of 23 m.
                record[6] = F(5, U32, s * 100);
                fit.Data(1, record);
                // The events at 6 and 20 seconds fall in the gap between records 5 and 20 and are
                // expected to become the single timer pause.
                if (s == 5)
                    Event(Event(fit, 6, 0, 4), 20, 0, 0);
            }
            // Lap ascent 3 and descent 1 are expected as an elevation change of 2; intensity 0
            // keeps the lap active.
            fit.Msg(19, Lap(0, 6, 5000, 1).Concat(new[] { F(11, U16, 10), F(15, U8, 121), F(17, U8, 80), F(19, U16, 200),
                F(21, U16, 3), F(22, U16, 1), F(23, En, 0) }).ToArray());
            // Intensity 1 makes this second lap the rest lap asserted below.
            fit.Msg(19, Lap(20, 4, 3000, 1).Concat(new[] { F(23, En, 1) }).ToArray());
            Event(fit, 30, 21, 3, 100);
            // the session in big-endian order, with an array field of two 16-bit values
            object[][] session = Session(0, 10, 8000, 1, F(200, U16, new byte[4]), F(7, U32, 30000), F(11, U16, 20), F(16, U8, 124), F(17, U8, 131),
                F(18, U8, 80), F(19, U8, 85), F(20, U16, 200), F(21, U16, 300), F(22, U16, 3), F(23, U16, 1), F(24, U8, 31));
            // Local type 2 is big-endian, so Define and Data reverse every field, including the
            // 4-byte array field.
            fit.Define(2, 18, true, session).Data(2, session);
            fit.Msg(34, Time(31), F(1, U16, 1));

            ImportResults results = Import(fit);

            IActivity a = Assert.Single(app.Logbook.Activities);
            Assert.Same(a, results.Added[0]);
            Assert.Equal(t0, a.StartTime);
            Assert.True(a.HasStartTime);
            Assert.Equal("Running", a.Category.Name);
            Assert.Equal(TimeSpan.FromSeconds(10), a.TotalTimeEntered);
            // From the session: 8000 cm gives 80 m, and field 24's 31 later shows up as the custom
            // value 3.1.
            Assert.Equal(new float[] { 80, 20, 3, -1, 124, 131, 80, 85, 200, 300 }, new[] { a.TotalDistanceMetersEntered, a.TotalCalories,
                a.TotalAscendMetersEntered, a.TotalDescendMetersEntered, a.AverageHeartRatePerMinuteEntered, a.MaximumHeartRatePerMinuteEntered,
                a.AverageCadencePerMinuteEntered, a.MaximumCadencePerMinuteEntered, a.AveragePowerWattsEntered, a.MaximumPowerWattsEntered });
            Assert.False(a.UseEnteredData);

            Assert.Equal(2, a.Laps.Count);
            ILapInfo lap = a.Laps[0];
            Assert.Equal(new object[] { t0, TimeSpan.FromSeconds(6), 50f, 10f, 121f, 2f, 80f, 200f, false },
                new object[] { lap.StartTime, lap.TotalTime, lap.TotalDistanceMeters, lap.TotalCalories, lap.AverageHeartRatePerMinute,
                    lap.ElevationChangeMeters, lap.AverageCadencePerMinute, lap.AveragePowerWatts, lap.Rest });
            Assert.True(a.Laps[1].Rest);
            // The only marker is at 50 m, where the first lap's 5000 cm ends.
            Assert.Equal(new[] { 50f }, a.DistanceMarkersMeters);

            // Records stop after second 5 and resume at 20, matching the event pair.
            IValueRange<DateTime> pause = Assert.Single(a.TimerPauses);
            Assert.Equal(t0.AddSeconds(6), pause.Lower);
            Assert.Equal(t0.AddSeconds(20), pause.Upper);

            Assert.Equal(10, a.GPSRoute.Count);
            Assert.Equal(49.0, a.GPSRoute[0].Value.LatitudeDegrees, 4);
            Assert.Equal(8.4, a.GPSRoute[0].Value.LongitudeDegrees, 4);
            Assert.Equal(110, a.GPSRoute[0].Value.ElevationMeters, 1);
            Assert.Null(a.ElevationMetersTrack);
            Assert.Equal(10, a.HeartRatePerMinuteTrack.Count);
            // Records at 0–5 and 20–23 give 10 samples, the last one 23 seconds after the first.
            Assert.Equal(23u, a.HeartRatePerMinuteTrack.TotalElapsedSeconds);
            Assert.Equal(131, a.HeartRatePerMinuteTrack[9].Value);
            Assert.Equal(10, a.CadencePerMinuteTrack.Count);
            Assert.Equal(200, a.PowerWattsTrack[0].Value);
            Assert.Equal(23, a.DistanceMetersTrack[9].Value);
            Assert.Null(a.TemperatureCelsiusTrack);

            Assert.Equal(3.1, (double)CustomValue(a, "ab32b8ce-30e2-4795-a21b-51c7c481f8f5"), 5);
            Assert.Equal(100.0, CustomValue(a, "8afa9751-2842-43a5-984f-41998cf9aa86"));
            Assert.Equal(31.0, CustomValue(a, "517a29f4-3e6b-403e-94b3-aa7198b300ab"));
            Assert.Equal(31.0, CustomValue(app.Logbook.Athlete.InfoEntries.EntryForDate(t0), "ebf46daa-1640-4da3-b25a-b70b212814af"));
        }

        [Fact]
        public void ImportsAPoolSwimWithLengths()
        {
            Import(PoolSwim(false));

            IActivity a = Assert.Single(app.Logbook.Activities);
            Assert.Equal("Swimming", a.Category.Name);
            Assert.False(a.Laps[0].Rest);
            Assert.True(a.Laps[1].Rest);
            ILapPoolLengths lengths = a.Laps[0].PoolLengths;
            Assert.Equal(new[] { SwimStroke.Type.Freestyle, SwimStroke.Type.Breaststroke, SwimStroke.Type.Drill }, lengths.Select(l => l.StrokeType).ToArray());
            Assert.Equal(new[] { 20, 25, 0 }, lengths.Select(l => l.StrokeCount));
            Assert.Equal(new[] { 25f, 25f, 25f }, lengths.Select(l => l.TotalDistanceMeters));
            Assert.Equal(t0.AddSeconds(30), lengths[1].StartTime);
            // only lengths with strokes count for the time
            Assert.Equal(TimeSpan.FromSeconds(65), a.TotalTimeEntered);
            Assert.Equal(t0, a.DistanceMetersTrack.StartTime);
            Assert.Equal(75, a.DistanceMetersTrack[a.DistanceMetersTrack.Count - 1].Value);
            // The first length has 20 strokes in 30 seconds, which is 40 per minute.
            Assert.Equal(40, a.CadencePerMinuteTrack[0].Value);
            Assert.False(a.UseEnteredData);
        }

        [Fact]
        public void ImportsWeightAndBodyFatFromAWeightScaleFile()
        {
            FitFileBuilder fit = new FitFileBuilder().Msg(0, F(0, En, 9), F(1, U16, 1));
            // Weight and body fat are stored in hundredths: 7250 gives 72.5 kg and 1830 gives 18.3
            // %.
            fit.Msg(30, Time(0), F(0, U16, 7250), F(1, U16, 1830));
            // a reading without body fat, and one without weight
            fit.Msg(30, Time(86400), F(0, U16, 7100), F(1, U16, 0xFFFF));
            fit.Msg(30, Time(2 * 86400), F(0, U16, 0xFFFF), F(1, U16, 1900));

            Import(fit);

            Assert.Empty(app.Logbook.Activities);
            IAthleteInfoEntries entries = app.Logbook.Athlete.InfoEntries;
            Assert.Equal(new[] { 72.5f, 18.3f }, new[] { entries.EntryForDate(t0).WeightKilograms, entries.EntryForDate(t0).BodyFatPercentage });
            Assert.Equal(71f, entries.EntryForDate(t0.AddDays(1)).WeightKilograms);
            Assert.True(float.IsNaN(entries.EntryForDate(t0.AddDays(1)).BodyFatPercentage));
            Assert.True(float.IsNaN(entries.EntryForDate(t0.AddDays(2)).WeightKilograms));
            Assert.Equal(19f, entries.EntryForDate(t0.AddDays(2)).BodyFatPercentage);
        }

        [Fact]
        public void TheWindowShowsWhatAnImportBroughtOnceItHasEnded()
        {
            FitFileBuilder ride = new FitFileBuilder().Msg(19, Lap(0, 900, 500000, 2)).Msg(18, Session(0, 900, 500000, 2));
            FitFileBuilder scale = new FitFileBuilder().Msg(0, F(0, En, 9), F(1, U16, 1));
            // Noon today in local time, converted to UTC, so the reading lands on today's date;
            // 7180 gives 71.8 kg.
            scale.Msg(30, F(253, U32, FitFileBuilder.Time(DateTime.Today.AddHours(12).ToUniversalTime())), F(0, U16, 7180));
            using (MainForm window = new MainForm(app, plugins, new Preferences(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"))))
            {
                foreach (FitFileBuilder fit in new[] { ride, scale })
                {
                    string path = fit.Save(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fit"));
                    window.Import(path);
                    File.Delete(path);
                }
                // 500000 cm in 900 seconds is 5000 m at about 5.56 m/s, shown as 20.0 km/h.
                Assert.EndsWith("Average speed: 20.0 km/h", HostWindow.Shown(window, "statusLabel"));
                Assert.Equal("71.8", HostWindow.Shown(window, "athleteWeight"));
            }
        }

        [Fact]
        public void ImportsOneActivityPerSession()
        {
            // a run with its records, then a ride with only its lap
            FitFileBuilder fit = Records(new FitFileBuilder(), 0, 4);
            fit.Msg(19, Lap(0, 4, 1000, 1)).Msg(18, Session(0, 4, 1000, 1));
            // The ride has no records of its own, so it is expected to carry entered data only.
            fit.Msg(19, Lap(600, 900, 500000, 2)).Msg(18, Session(600, 900, 500000, 2, F(16, U8, 140)));

            Import(fit);

            IActivity[] activities = app.Logbook.Activities.OrderBy(a => a.StartTime).ToArray();
            Assert.Equal(2, activities.Length);
            Assert.Equal(new[] { "Running", "Cycling" }, activities.Select(a => a.Category.Name));
            Assert.Equal(4, activities[0].HeartRatePerMinuteTrack.Count);
            Assert.Equal(t0.AddSeconds(600), activities[1].StartTime);
            Assert.Equal(5000, activities[1].TotalDistanceMetersEntered);
            Assert.Equal(140, activities[1].AverageHeartRatePerMinuteEntered);
            Assert.Equal(1, activities[1].Laps.Count);
            Assert.Null(activities[1].HeartRatePerMinuteTrack);
            Assert.True(activities[1].UseEnteredData);
        }

        [Fact]
        public void ImportsAStreamWithCompressedTimestamps()
        {
            // The timestamp here is the reference for the compressed headers that follow.
            FitFileBuilder fit = new FitFileBuilder().Msg(22, Time(0));
            fit.Define(1, 20, false, F(3, U8, 0));
            // time offsets 30, 31, then 1 and 2 after the 5-bit rollover
            foreach (int offset in new[] { 30, 31, 1, 2 })
                fit.Data(1, new[] { F(3, U8, 100 + offset) }, offset);
            fit.Msg(19, Lap(0, 4, 0, 1)).Msg(18, Session(0, 4, 0, 1));

            ImportResults results = new ImportResults(app.Logbook);
            // Imports from a stream, so no file path or extension is involved.
            Assert.True(importer.Import(new MemoryStream(fit.ToArray()), new JobMonitor(), results));

            IActivity a = Assert.Single(results.Added);
            Assert.Equal(new uint[] { 0, 1, 3, 4 }, a.HeartRatePerMinuteTrack.Select(e => e.ElapsedSeconds));
            Assert.Equal(new float[] { 130, 131, 101, 102 }, a.HeartRatePerMinuteTrack.GetValueEnumerator());
        }

        [Fact]
        public void DatesAClocklessDevicesSessionFromTheLocalTime()
        {
            // a device without a real clock counts from the FIT epoch (1989): the session is dated from the activity message's local time
            DateTime local = new DateTime(2015, 6, 1, 10, 0, 0, DateTimeKind.Local);
            // Field 253 is only 100 seconds past the epoch; field 5 carries the local time as
            // seconds from 1989-12-31, and the difference between them dates the session.
            FitFileBuilder fit = new FitFileBuilder().Msg(34, F(253, U32, 100), F(5, U32, (uint)(local - new DateTime(1989, 12, 31)).TotalSeconds));
            // The lap and session start at raw time 60, which is expected at the local time plus
            // 60 seconds, in UTC.
            fit.Msg(19, F(2, U32, 60), F(8, U32, 4000)).Msg(18, F(2, U32, 60), F(8, U32, 4000), F(5, En, 1));

            Import(fit);

            Assert.Equal(local.ToUniversalTime().AddSeconds(60), Assert.Single(app.Logbook.Activities).StartTime);
        }
        #endregion

        #region Error paths
        [Fact]
        public void ImportsWhatPrecedesATruncation()
        {
            byte[] bytes = Records(new FitFileBuilder(), 0, 3).Msg(19, Lap(0, 3, 0, 1)).Msg(18, Session(0, 3, 0, 1))
                .Msg(34, Time(3), F(1, U16, 1)).ToArray();
            ImportResults results = new ImportResults(app.Logbook);

            // Cutting 5 bytes drops the 2-byte file CRC and the last 3 bytes of the 7-byte final
            // message, which leaves the records, lap and session whole.
            Assert.True(importer.Import(new MemoryStream(bytes, 0, bytes.Length - 5), new JobMonitor(), results));

            Assert.Equal(3, Assert.Single(results.Added).HeartRatePerMinuteTrack.Count);
        }

        /// <summary>
        /// A record with an extra one-byte field 39 after the usual timestamp and heart rate.
        /// </summary>
        private static object[][] Odd(int seconds) { return Record(seconds).Concat(new[] { F(39, U8, 90) }).ToArray(); }

        [Fact]
        public void SkipsUnknownAndMalformedMessagesAndReadsOn()
        {
            FitFileBuilder fit = Records(new FitFileBuilder(), 0, 2);
            // Global 0xFF00 is a message number the test expects to be skipped.
            fit.Msg(0xFF00, F(0, U32, 7), F(1, U16, 7), F(2, U8, 7));
            fit.Msg(3, F(1, U8, 30), F(4, U8, 180), F(5, U16, 7000));
            // Gives Data(2, Odd(4), 4) below its reference time; the compressed offset 4 then
            // lands on t0+4.
            fit.Msg(22, Time(0));
            // records whose vertical oscillation comes in a byte, not the profile's uint16; the second one compressed
            fit.Define(2, 20, false, Odd(2)).Data(2, Odd(2)).Data(1, Record(3)).Data(2, Odd(4), 4).Data(1, Record(5));
            fit.Msg(19, Lap(0, 6, 0, 1)).Msg(18, Session(0, 6, 0, 1));

            Import(fit);

            IActivity a = Assert.Single(app.Logbook.Activities);
            Assert.Equal(new float[] { 120, 121, 122, 123, 124, 125 }, a.HeartRatePerMinuteTrack.GetValueEnumerator());
        }

        [Fact]
        public void ReadsStringFieldsByTheirSizeInBytes()
        {
            // The string is 10 bytes in UTF-8 but 7 characters, so the reader has to skip the
            // field by its declared size.
            FitFileBuilder fit = new FitFileBuilder().Msg(23, Time(0), F(27, Str, "Fénix ü"));
            Records(fit, 0, 3).Msg(19, Lap(0, 3, 0, 1)).Msg(18, Session(0, 3, 0, 1));

            Import(fit);

            Assert.Equal(3, Assert.Single(app.Logbook.Activities).HeartRatePerMinuteTrack.Count);
        }

        [Fact]
        public void RefusesACompressedRecordWithoutAReferenceTime()
        {
            // No message before this one carries a timestamp, so the compressed offset 3 has
            // nothing to refer to.
            FitFileBuilder fit = new FitFileBuilder().Define(1, 20, false, F(3, U8, 0)).Data(1, new[] { F(3, U8, 120) }, 3);
            fit.Msg(19, Lap(0, 3, 0, 1)).Msg(18, Session(0, 3, 0, 1));

            Exception e = Assert.ThrowsAny<Exception>(() => Import(fit));

            Assert.Equal("Missing compressed header start time.", e.Message);
            // The failure leaves nothing added to the logbook.
            Assert.Empty(app.Logbook.Activities);
        }

        [Fact]
        public void ImportsNothingFromLapsWithoutASession()
        {
            Import(Records(new FitFileBuilder(), 0, 3).Msg(19, Lap(0, 3, 0, 1)));

            Assert.Empty(app.Logbook.Activities);
        }

        [Fact]
        public void ImportsAFileThatIsOpenElsewhereForReading()
        {
            string path = Records(new FitFileBuilder(), 0, 3).Msg(19, Lap(0, 3, 0, 1)).Msg(18, Session(0, 3, 0, 1))
                .Save(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fit"));
            try
            {
                // The holding stream allows other readers only, so the import succeeds just when
                // the importer opens the file for reading alone.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    Assert.True(importer.Import(path, new JobMonitor(), new ImportResults(app.Logbook)));
                Assert.Single(app.Logbook.Activities);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void StartsTheSwimTracksAtTheFirstLengthAfterARestLap()
        {
            Import(PoolSwim(true));

            IActivity a = Assert.Single(app.Logbook.Activities);
            // After the 30-second rest lap, the tracks start at the first length rather than at
            // the session start.
            Assert.Equal(t0.AddSeconds(30), a.DistanceMetersTrack.StartTime);
            Assert.Equal(t0.AddSeconds(30), a.CadencePerMinuteTrack.StartTime);
        }
        #endregion
    }
}
