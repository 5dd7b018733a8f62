/*
 * Reads and writes fitness activities on a remote service through its REST endpoints: it lists
 * activities changed after a date, fetches one activity, and creates, updates or deletes an
 * activity. Each static method builds a URL on the inherited base address, sends it through the
 * inherited JSON request helper with the caller's login cookie, and reads the whole response body.
 * Downloaded JSON is parsed into plain holder classes: a list page of activity summaries, and full
 * activity data with laps, pool lengths, a GPS route and numeric tracks. Uploads wrap an IActivity
 * in FitnessActivityPostData, whose attached JsonConverter writes the request body. In both
 * directions a track is a flat JSON array that alternates a whole-second offset from the activity
 * start with a value, or with a latitude/longitude pair for the route.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service {
/// <summary>
/// Holds no state of its own; every call passes the login cookie in, so calls can be made in any
/// order.
/// </summary>
class ActivityService : RemoteService
{
    /// <summary>
    /// Return info for a list of fitness activities.
    /// </summary>
    public static GetFitnessActivityListResult GetFitnessActivities(LoginCookie cookie, int page, DateTime? modified)
    {
        // Used as the modifiedAfter bound when the caller passes no date, so a first sync asks for
        // everything changed after 1 January 2010.
        DateTime afterTime = new DateTime(2010, 1, 1);
        if (modified != null)
        {
            afterTime = modified.Value;
        }
        string url = baseUrl + "fitnessActivities";
        // Page size comes from the inherited FetchSize and the page index is passed through
        // unchanged. The date goes out as an XML Schema timestamp in UTC mode, and the server
        // filters on it.
        url = url + "?pageSize=" + FetchSize + "&page=" + page.ToString() + "&modifiedAfter=" + XmlConvert.ToString(afterTime, XmlDateTimeSerializationMode.Utc);
        HttpWebRequest request = CreateJSONRequest(url, "GET", cookie, null);
        // The whole body is read before parsing, and the list result parses it in its constructor.
        string json = ReadToEnd(request);
        return new GetFitnessActivityListResult(json);
    }

    /// <summary>
    /// Return data for a specific activity.
    /// </summary>
    public static FitnessActivityData GetFitnessActivity(LoginCookie cookie, string uri)
    {
        // The uri is used as the full request address rather than being appended to baseUrl, so it
        // is expected to be a complete URL such as the uri field of a FitnessActivityInfo.
        HttpWebRequest request = CreateJSONRequest(uri, "GET", cookie, null);
        string json = ReadToEnd(request);
        // The uri is passed on so the data object can take the numeric id from its last path
        // segment.
        return new FitnessActivityData(uri, json);
    }

    /// <summary>
    /// Create a new fitness activity.
    /// </summary>
    public static CreateResult CreateFitnessActivity(LoginCookie cookie, ZoneFiveSoftware.Common.Data.Fitness.IActivity activity)
    {
        string url = baseUrl + "fitnessActivities";
        var post = new FitnessActivityPostData(activity);
        HttpWebRequest request = CreateJSONRequest(url, "POST", cookie, post);
        string json = ReadToEnd(request);

        // Stays empty when the response has no "uris" key, when that key is not an array, or when
        // the array is empty, so CreateResult can receive an empty string.
        string uri = "";
        var response = Newtonsoft.Json.Linq.JObject.Parse(json);
        if (response.TryGetValue("uris", out Newtonsoft.Json.Linq.JToken urisToken))
        {
            if (urisToken is Newtonsoft.Json.Linq.JArray uriArray)
            {
                if (uriArray.Count > 0)
                {
                    // Only the first returned uri is kept; any further entries are ignored.
                    uri = uriArray[0].ToString();
                }
            }
        }
        return new CreateResult(uri);
    }

    /// <summary>
    /// Update an existing fitness activity.
    /// </summary>
    public static bool UpdateFitnessActivity(LoginCookie cookie, long nid, ZoneFiveSoftware.Common.Data.Fitness.IActivity activity)
    {
        // The nid is the numeric id that FitnessActivityInfo and FitnessActivityData take from the
        // last segment of an activity uri, so it addresses the same resource that the list
        // returned.
        string url = baseUrl + "fitnessActivities/" + nid;
        var post = new FitnessActivityPostData(activity);
        HttpWebRequest request = CreateJSONRequest(url, "PUT", cookie, post);
        // The response body is read and discarded. The method has no path that returns false, so a
        // caller learns of failure only through whatever the request helpers raise.
        ReadToEnd(request);
        return true;
    }

    /// <summary>
    /// Delete an existing fitness activity.
    /// </summary>
    public static bool DeleteFitnessActivity(LoginCookie cookie, long nid)
    {
        string url = baseUrl + "fitnessActivities/" + nid;
        // DELETE sends no body, so null is passed where the other writes pass post data.
        HttpWebRequest request = CreateJSONRequest(url, "DELETE", cookie, null);
        ReadToEnd(request);
        return true;
    }

    /// <summary>
    /// One summary entry from the "items" array of a list response, holding just enough to match a
    /// remote activity to a local one.
    /// </summary>
    public class FitnessActivityInfo
    {
        public DateTime startTime;
        public string sportType;
        public string name;
        public DateTime created;
        public DateTime changed;
        public string uri;
        public long nid;

        public FitnessActivityInfo(Newtonsoft.Json.Linq.JToken info)
        {
            // NOTE:
            // Be sure to enable editing the "start_time" property in service.

            this.startTime = (DateTime)info["start_time"];
            // start_time, type, name, created, changed and uri are all read without a presence
            // check, so an item that lacks one of them makes the constructor throw.
            this.sportType = info["type"].ToString();
            this.name = info["name"].ToString();
            this.created = (DateTime)info["created"];
            this.changed = (DateTime)info["changed"];
            this.uri = info["uri"].ToString();

            // Extract the nid from the uri.
            int pos = uri.LastIndexOf('/');
            // A uri such as ".../fitnessActivities/12345" gives nid 12345. Without a slash nid
            // stays 0, and a last segment that is not an integer makes XmlConvert.ToInt64 throw.
            if (pos != -1)
            {
                nid = XmlConvert.ToInt64(uri.Substring(pos + 1));
            }
        }
    }

    /// <summary>
    /// One page of a list request: the parsed summaries plus the uris of activities that the server
    /// reports as deleted.
    /// </summary>
    public class GetFitnessActivityListResult
    {
        public int TotalActivities;
        public IList<FitnessActivityInfo> Activities = new List<FitnessActivityInfo>();
        public IList<string> DeletedActivityUris = new List<string>();
        public GetFitnessActivityListResult(string json)
        {
            var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(json);
            // The total is taken from the "size" field, not from the number of items parsed on
            // this page.
            TotalActivities = XmlConvert.ToInt32(jsonObject["size"].ToString());

            // "items" is required; a missing key gives a null array and the loop throws.
            var items = (Newtonsoft.Json.Linq.JArray)jsonObject["items"];
            foreach (var item in items)
            {
                this.Activities.Add(new FitnessActivityInfo(item));
            }

            // "deleted" is optional, and a value that is not an array is ignored, so
            // DeletedActivityUris can stay empty.
            if (jsonObject.TryGetValue("deleted", out Newtonsoft.Json.Linq.JToken deletedToken))
            {
                if (deletedToken is Newtonsoft.Json.Linq.JArray deletedArray)
                {
                    foreach (var item in deletedArray)
                    {
                        DeletedActivityUris.Add(item.ToString());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Helper class to convert fitness activity data into Json text.
    /// </summary>
    public class FitnessActivityPostDataSerializer : ObjectSerializer
    {
        /// <summary>
        /// Matches FitnessActivityPostData and any subclass of it, which the JsonConverter
        /// attribute on that class routes here.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(FitnessActivityPostData).IsAssignableFrom(objectType);
        }

        /// <summary>
        /// Writes the GPS route as name: [t0, [lat, lon], t1, [lat, lon], ...], where t is whole
        /// seconds since the activity start. A null or empty route writes nothing and returns
        /// false. Example: a route that starts 30 s after the activity has its point at elapsed 5
        /// written as 35.
        /// </summary>
        bool WriteTrackData(Newtonsoft.Json.JsonWriter writer, DateTime activityStart, string name, ZoneFiveSoftware.Common.Data.GPS.IGPSRoute route)
        {
            if (route == null || route.Count == 0)
            {
                return false;
            }

            TimeSpan startOffset = route.StartTime - activityStart;

            writer.WritePropertyName(name);
            writer.WriteStartArray();
            foreach (var entry in route)
            {
                double timestamp = startOffset.TotalSeconds + entry.ElapsedSeconds;
                // Points before the activity start are dropped. A route starting 10 s early loses
                // its entries with elapsed below 10 s.
                if (timestamp >= 0)
                {
                    // The cast truncates toward zero, so 35.8 s is written as 35. The cast is
                    // applied only to offsets that are already non-negative.
                    writer.WriteValue((long)timestamp);
                    writer.WriteStartArray();
                    writer.WriteValue(entry.Value.LatitudeDegrees);
                    writer.WriteValue(entry.Value.LongitudeDegrees);
                    writer.WriteEndArray();
                }
            }
            writer.WriteEndArray();

            return true;
        }

        /// <summary>
        /// Writes a numeric series as name: [t0, v0, t1, v1, ...], skipping NaN values. The
        /// property name and array open lazily on the first real value, so a series that is all NaN
        /// writes nothing. The return value reports whether anything was written, which the
        /// distance fallback in WriteJson depends on. Unlike the GPS version, offsets before the
        /// activity start are not filtered out.
        /// </summary>
        bool WriteTrackData(Newtonsoft.Json.JsonWriter writer, DateTime activityStart, string name, ZoneFiveSoftware.Common.Data.INumericTimeDataSeries dataSeries, bool intValue)
        {
            if (dataSeries == null || dataSeries.Count == 0)
            {
                return false;
            }

            bool started = false;
            TimeSpan startOffset = TimeSpan.Zero;
            foreach (var entry in dataSeries)
            {
                if (!Single.IsNaN(entry.Value))
                {
                    if (!started)
                    {
                        started = true;
                        startOffset = dataSeries.StartTime - activityStart;
                        writer.WritePropertyName(name);
                        writer.WriteStartArray();
                    }
                    double timestamp = startOffset.TotalSeconds + entry.ElapsedSeconds;
                    writer.WriteValue((long)timestamp);
                    // With intValue set the value is truncated, so a heart rate of 142.7 is sent
                    // as 142. Otherwise the float is written as it is.
                    if (intValue)
                    {
                        writer.WriteValue((int)entry.Value);
                    } 
                    else
                    {
                        writer.WriteValue(entry.Value);
                    }
                }
            }
            if (started)
            {
                writer.WriteEndArray();
            }

            // The started flag doubles as the result, so the array is closed only if it was
            // opened.
            return started;
        }

        /// <summary>
        /// True as soon as any lap has at least one pool length. WriteJson uses this flag to leave
        /// out every cadence and power field for swimming activities.
        /// </summary>
        bool HasPoolLengths(ZoneFiveSoftware.Common.Data.Fitness.IActivity activity)
        {
            foreach (var info in activity.Laps)
            {
                if (info.PoolLengths.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes one JSON object in a fixed order: summary fields, privacy, name and notes,
        /// totals, timer stops, laps, and then the tracks. value must be a FitnessActivityPostData;
        /// any other type gives a null reference on the first line.
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            ZoneFiveSoftware.Common.Data.Fitness.IActivity activity = (value as FitnessActivityPostData).activity;

            // General node.
            writer.WriteStartObject();

            // Derived totals such as distance, time, speeds and averages come from the shared info
            // cache rather than from the raw activity.
            var info = ZoneFiveSoftware.Common.Data.Fitness.ActivityInfoCache.Instance.GetInfo(activity);
            bool hasPoolLengths = HasPoolLengths(activity);

            // Write request data here....
            WriteNameStringValue(writer, "start_time", ToDateTime(activity.StartTime, activity.TimeZoneUtcOffset));
            // The offset is sent in hours, so UTC+02:00 becomes 2.0 and UTC+05:30 becomes 5.5. The
            // same offset is applied to every timestamp that ToDateTime formats below.
            WriteNameDoubleValue(writer, "timezone", activity.TimeZoneUtcOffset.TotalHours);
            WriteNameDoubleValue(writer, "total_distance", info.DistanceMeters);
            WriteNameDoubleValue(writer, "duration", info.Time.TotalSeconds);

            // The sport type comes from the category's sync settings. When the category has no
            // sport set, the class-wide default is sent instead, so "type" is written on every
            // upload.
            ActivityCategorySyncInfo sync = new ActivityCategorySyncInfo(activity.Category);
            string sportType = sync.Sport;
            if (sportType == null)
            {
                sportType = ActivityCategorySyncInfo.DefaultSport;
            }
            WriteNameStringValue(writer, "type", sportType);

            // Note: Do not overwrite privacy settings on activities in Endomondo
            // if there is no default value for their category.
            ActivityCategorySyncInfo.Sharing? sharing = sync.Share;
            // None and Private both map to "private". A null or Default setting writes no privacy
            // key at all, which leaves the remote value as it is.
            if (sharing != null &&
                sharing != ActivityCategorySyncInfo.Sharing.Default)
            {
                switch (sharing.Value)
                {
                    case ActivityCategorySyncInfo.Sharing.None:
                    case ActivityCategorySyncInfo.Sharing.Private:
                        WriteNameStringValue(writer, "privacy", "private");
                        break;
                    case ActivityCategorySyncInfo.Sharing.Friends:
                        WriteNameStringValue(writer, "privacy", "friends");
                        break;
                    case ActivityCategorySyncInfo.Sharing.Public:
                        WriteNameStringValue(writer, "privacy", "public");
                        break;
                }
            }

            string name = activity.Name;
            // An unnamed activity is sent under its category path instead, so "name" is never
            // written as an empty string by this step.
            if (name.Length == 0)
            {
                name = CategoryPrefiller.CategoryPath(activity.Category, false);
            }
            WriteNameStringValue(writer, "name", name);

            WriteNameStringValue(writer, "notes", activity.Notes);

            // Always upload calories - it overrides Endomondo's automatic calorie calculation.

            WriteNameDoubleValue(writer, "calories", ZoneFiveSoftware.Common.Data.Measurement.Energy.Convert(activity.TotalCalories,
                ZoneFiveSoftware.Common.Data.Measurement.Energy.Units.Kilocalorie,
                ZoneFiveSoftware.Common.Data.Measurement.Energy.Units.Kilojoule));


            // With no climb zone selected, the manually entered ascent and descent totals are
            // sent. Otherwise both are recomputed from the data for that zone. Either way, loss
            // goes out as a negative number: 120 m of descent is sent as -120.
            var climbZone = Plugin.Instance.Application.DisplayOptions.SelectedClimbZone;
            if (climbZone == null)
            {
                WriteNameFloatValue(writer, "elevation_gain", activity.TotalAscendMetersEntered);
                WriteNameFloatValue(writer, "elevation_loss", -activity.TotalDescendMetersEntered);
            }
            else
            {
                // Take climb zone setting into account.
                WriteNameFloatValue(writer, "elevation_gain", (float)info.TotalAscendingMeters(climbZone));
                WriteNameFloatValue(writer, "elevation_loss", (float)-info.TotalDescendingMeters(climbZone));
            }

            // Average and maximum speed are in metres per second, taken from the info cache.
            WriteNameDoubleValue(writer, "avg_speed", info.AverageSpeedMetersPerSecond);
            WriteNameDoubleValue(writer, "max_speed", info.FastestSpeedMetersPerSecond);

            WriteNameFloatZeroValue(writer, "avg_heartrate", info.AverageHeartRate);
            WriteNameFloatZeroValue(writer, "max_heartrate", info.MaximumHeartRate);
            // hasPoolLengths, computed once above, gates these four fields for the whole activity.
            if (!hasPoolLengths)
            {
                // Upload for swimming activities gets rejected at Endomondo.
                WriteNameFloatZeroValue(writer, "avg_cadence", info.AverageCadence);
                WriteNameFloatZeroValue(writer, "max_cadence", info.MaximumCadence);
                WriteNameFloatZeroValue(writer, "avg_power", info.AveragePower);
                WriteNameFloatZeroValue(writer, "max_power", info.MaximumPower);
            }

            // Intensity is sent only when it is positive; zero or below leaves the key out.
            if (activity.Intensity > 0)
            {
                WriteNameIntValue(writer, "intensity", activity.Intensity);
            }
            WriteNameStringValue(writer, "location_name", activity.Location);

            // Each pause becomes a two-element array of formatted start and end times, shifted by
            // the activity's timezone offset.
            if (activity.TimerPauses.Count > 0)
            {
                writer.WritePropertyName("timer_stops");
                writer.WriteStartArray();
                foreach (var range in activity.TimerPauses)
                {
                    writer.WriteStartArray();
                    writer.WriteValue(ToDateTime(range.Lower, activity.TimeZoneUtcOffset));
                    writer.WriteValue(ToDateTime(range.Upper, activity.TimeZoneUtcOffset));
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
            }

            if (activity.Laps.Count > 0)
            {
                writer.WritePropertyName("laps");
                writer.WriteStartArray();

                // Lap numbers start at 1 and rise by one for each lap written, so they follow the
                // recorded lap order.
                int lap_no = 1;
                // Per-lap figures come from the recorded-laps detail list, indexed with the same i
                // as activity.Laps, so the two lists are read in step.
                var lapInfo = info.LapDetailInfo(ZoneFiveSoftware.Common.Data.Fitness.ActivityLapsType.RecordedLapsType);
                for (int i = 0; i < activity.Laps.Count; ++i)
                {
                    ZoneFiveSoftware.Common.Data.Fitness.LapDetailInfo lap = lapInfo[i];
                    writer.WriteStartObject();

                    WriteNameFloatValue(writer, "number", lap_no);
                    WriteNameStringValue(writer, "type", lap.Rest ? "rest" : "active");
                    WriteNameStringValue(writer, "notes", lap.Notes);

                    WriteNameStringValue(writer, "start_time", ToDateTime(lap.StartTime, activity.TimeZoneUtcOffset));
                    WriteNameFloatValue(writer, "distance", lap.LapDistanceMeters);
                    WriteNameDoubleValue(writer, "duration", lap.LapElapsed.TotalSeconds);
                    // Calories come from the raw lap rather than the detail info, converted from
                    // kilocalories to kilojoules in the same way as the activity total.
                    WriteNameDoubleValue(writer, "calories", ZoneFiveSoftware.Common.Data.Measurement.Energy.Convert(activity.Laps[i].TotalCalories,
                        ZoneFiveSoftware.Common.Data.Measurement.Energy.Units.Kilocalorie,
                        ZoneFiveSoftware.Common.Data.Measurement.Energy.Units.Kilojoule));
                    // Skipped for zero-length laps to avoid dividing by zero. Example: 1000 m over
                    // 250 s gives 4 m/s.
                    if (lap.LapElapsed.TotalSeconds > 0)
                    {
                        WriteNameDoubleValue(writer, "avg_speed", lap.LapDistanceMeters / lap.LapElapsed.TotalSeconds);
                    }

                    WriteNameFloatValue(writer, "avg_heartrate", lap.AverageHeartRatePerMinute);
                    WriteNameFloatValue(writer, "max_heartrate", lap.MaximumHeartRatePerMinute);
                    if (!hasPoolLengths)
                    {
                        // Lap count on swimming activities becomes incorrect.
                        WriteNameFloatValue(writer, "avg_cadence", lap.AverageCadencePerMinute);
                        WriteNameFloatValue(writer, "max_cadence", lap.MaximumCadencePerMinute);
                        WriteNameFloatValue(writer, "avg_power", lap.AveragePowerWatts);
                        WriteNameFloatValue(writer, "max_power", lap.MaximumPowerWatts);
                    }

                    // Each pool length is written with its start as seconds from the activity
                    // start, plus its duration, distance, stroke count, stroke name and unit.
                    if (lap.PoolLengths.Count > 0)
                    {
                        writer.WritePropertyName("pool_lengths");
                        writer.WriteStartArray();

                        foreach (var lane in lap.PoolLengths)
                        {
                            writer.WriteStartObject();

                            TimeSpan offset = lane.StartTime - activity.StartTime;
                            WriteNameDoubleValue(writer, "start", offset.TotalSeconds);
                            WriteNameDoubleValue(writer, "time", lane.TotalTime.TotalSeconds);
                            WriteNameFloatValue(writer, "dist", lane.TotalDistanceMeters);
                            WriteNameFloatValue(writer, "strokes", lane.StrokeCount);

                            // Stroke types not listed in the switch, including Unspecified, are
                            // sent as "unspecified".
                            string type = "unspecified";
                            switch (lane.StrokeType)
                            {
                                case ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Backstroke:
                                    type = "backstroke";
                                    break;
                                case ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Breaststroke:
                                    type = "breaststroke";
                                    break;
                                case ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Butterfly:
                                    type = "butterfly";
                                    break;
                                case ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Drill:
                                    type = "drill";
                                    break;
                                case ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Freestyle:
                                    type = "freestyle";
                                    break;
                                case ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Mixed:
                                    type = "mixed";
                                    break;
                            }
                            WriteNameStringValue(writer, "type", type);

                            // Only metres and yards are named; any other unit leaves out the
                            // "unit" key.
                            switch (lane.DistanceUnits)
                            {
                                case ZoneFiveSoftware.Common.Data.Measurement.Length.Units.Meter:
                                    WriteNameStringValue(writer, "unit", "meter");
                                    break;
                                case ZoneFiveSoftware.Common.Data.Measurement.Length.Units.Yard:
                                    WriteNameStringValue(writer, "unit", "yard");
                                    break;
                            }

                            writer.WriteEndObject();
                        }

                        writer.WriteEndArray();
                    }

                    writer.WriteEndObject();
                    ++lap_no;
                }
                writer.WriteEndArray();
            }

            WriteTrackData(writer, activity.StartTime, "location", activity.GPSRoute);

            // When a GPS route exists, the elevation track is rebuilt from the route's points,
            // using each point's own timestamp, and the recorded ElevationMetersTrack is not used.
            // Without a route, the recorded elevation track is sent as it is.
            var elevationTrack = activity.ElevationMetersTrack;
            if (activity.GPSRoute != null && activity.GPSRoute.Count > 0)
            {
                // NOTE:
                // Remove NaN values from the track...
                // Adding NaN data values to Endomondo seem to have a negative effect.
                elevationTrack = new ZoneFiveSoftware.Common.Data.NumericTimeDataSeries2();
                foreach (var entry in activity.GPSRoute)
                {
                    if (!Single.IsNaN(entry.Value.ElevationMeters))
                    {
                        elevationTrack.Add(activity.GPSRoute.EntryDateTime(entry), entry.Value.ElevationMeters);
                    }
                }
            }
            WriteTrackData(writer, activity.StartTime, "elevation", elevationTrack, false);

            // If the recorded distance track is missing, empty or all NaN, a distance track
            // derived from the GPS route is sent instead, when a route exists.
            if (!WriteTrackData(writer, activity.StartTime, "distance", activity.DistanceMetersTrack, false))
            {
                if (activity.GPSRoute != null)
                {
                    WriteTrackData(writer, activity.StartTime, "distance", activity.GPSRoute.GetDistanceMetersTrack(), false);
                }
            }

            // Avoid uploading numbers that doesn't make sence... (e.g. in Endomondo)
            WriteTrackData(writer, activity.StartTime, "heartrate", activity.HeartRatePerMinuteTrack, true);
            // The same hasPoolLengths flag that removed the cadence and power summaries also
            // removes their tracks.
            if (!hasPoolLengths)
            {
                // Lap count on swimming activities becomes incorrect.
                WriteTrackData(writer, activity.StartTime, "cadence", activity.CadencePerMinuteTrack, true);
                WriteTrackData(writer, activity.StartTime, "power", activity.PowerWattsTrack, true);
            }

            // Temperature, vertical oscillation, ground contact time and left power percent are
            // truncated to integers. The two hemoglobin tracks below keep their float values.
            WriteTrackData(writer, activity.StartTime, "temperature", activity.TemperatureCelsiusTrack, true);
            WriteTrackData(writer, activity.StartTime, "vertical_oscillation", activity.VerticalOscillationMillimetersTrack, true);
            WriteTrackData(writer, activity.StartTime, "ground_contact_time", activity.GroundContactTimeMillisecondsTrack, true);
            WriteTrackData(writer, activity.StartTime, "left_power_percent", activity.LeftPowerPercentTrack, true);
            WriteTrackData(writer, activity.StartTime, "total_hemoglobin_conc", activity.TotalHemoglobinConcentrationTrack, false);
            WriteTrackData(writer, activity.StartTime, "saturated_hemoglobin_percent", activity.SaturatedHemoglobinPercentTrack, false);

            // General end.
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Helper class to convert fitness activity in SportTrack into Json.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(FitnessActivityPostDataSerializer))]
    public class FitnessActivityPostData
    {
        /// <summary>
        /// The activity being uploaded; the serializer reads it directly when writing the request
        /// body.
        /// </summary>
        public ZoneFiveSoftware.Common.Data.Fitness.IActivity activity;

        public FitnessActivityPostData(ZoneFiveSoftware.Common.Data.Fitness.IActivity activity)
        {
            this.activity = activity;
        }
    }

    /// <summary>
    /// Class to hold fitness activity data downloaded from Endomondo.
    /// </summary>
    public class FitnessActivityData
    {
        /// <summary>
        /// Holds one downloaded activity. Optional statistics start as NaN, so NaN means the
        /// response did not contain that field. kilojoules, by contrast, defaults to 0, not NaN.
        /// </summary>
        public string uri;
        public long nid;
        public DateTime startTime;
        public float timezone;
        public float totalDistance;
        public double duration;
        public string sportType;
        public string name = "";
        public string notes = "";
        public float kilojoules;
        public float elevationGain = Single.NaN;
        public float elevationLoss = Single.NaN;
        public float avgSpeed = Single.NaN;
        public float maxSpeed = Single.NaN;
        public float avgHeartRate = Single.NaN;
        public float maxHeartRate = Single.NaN;
        public float avgCadence = Single.NaN;
        public float maxCadence = Single.NaN;
        public float avgPower = Single.NaN;
        public float maxPower = Single.NaN;
        public int intensity;
        public string locationName = "";

        public IList<FitnessActivityLapData> laps = new List<FitnessActivityLapData>();
        public ZoneFiveSoftware.Common.Data.GPS.IGPSRoute gpsRoute;
        /// <summary>
        /// Numeric tracks keyed by their JSON property name, for example "heartrate" or "distance";
        /// only tracks that were present with at least one pair are added.
        /// </summary>
        public IDictionary<string, ZoneFiveSoftware.Common.Data.INumericTimeDataSeries> dataTracks =
            new Dictionary<string, ZoneFiveSoftware.Common.Data.INumericTimeDataSeries>();

        public IList<ZoneFiveSoftware.Common.Data.IValueRange<DateTime>> timerStops = new List<ZoneFiveSoftware.Common.Data.IValueRange<DateTime>>();

        public FitnessActivityData(string uri, string json)
        {
            this.uri = uri;

            // Extract the nid from the uri.
            int pos = uri.LastIndexOf('/');
            if (pos != -1)
            {
                // Takes the nid from the last uri segment in the same way as FitnessActivityInfo,
                // so a uri without a slash leaves nid at 0.
                nid = XmlConvert.ToInt64(uri.Substring(pos + 1));
            }

            var jdata = Newtonsoft.Json.Linq.JObject.Parse(json);

            // Required fields.
            this.startTime = (DateTime)jdata["start_time"];
            // These five keys are read without a presence check, so a response missing any of them
            // makes the constructor throw. Duration is read as a float and then widened to double.
            this.timezone = (float)jdata["timezone"];
            this.totalDistance = (float)jdata["total_distance"];
            this.duration = (float)jdata["duration"];
            this.sportType = jdata["type"].ToString();

            // Optional fields.
            if (jdata.TryGetValue("name", out Newtonsoft.Json.Linq.JToken token))
            {
                name = token.ToString();
            }
            if (jdata.TryGetValue("notes", out token))
            {
                // Line breaks are turned into CRLF, so "a\nb" is stored as "a\r\nb".
                notes = token.ToString().Replace("\n", "\r\n");
            }
            if (jdata.TryGetValue("location_name", out token))
            {
                locationName = token.ToString();
            }
            if (jdata.TryGetValue("calories", out token))
            {
                // The "calories" value is stored in kilojoules, the unit that the upload
                // serializer converts to.
                this.kilojoules = (float)token;
            }
            if (jdata.TryGetValue("elevation_gain", out token))
            {
                this.elevationGain = (float)token;
            }
            if (jdata.TryGetValue("elevation_loss", out token))
            {
                this.elevationLoss = (float)token;
            }
            if (jdata.TryGetValue("avg_speed", out token))
            {
                this.avgSpeed = (float)token;
            }
            if (jdata.TryGetValue("max_speed", out token))
            {
                this.maxSpeed = (float)token;
            }
            if (jdata.TryGetValue("avg_heartrate", out token))
            {
                this.avgHeartRate = (float)token;
            }
            if (jdata.TryGetValue("max_heartrate", out token))
            {
                this.maxHeartRate = (float)token;
            }
            if (jdata.TryGetValue("avg_cadence", out token))
            {
                this.avgCadence = (float)token;
            }
            if (jdata.TryGetValue("max_cadence", out token))
            {
                this.maxCadence = (float)token;
            }
            if (jdata.TryGetValue("avg_power", out token))
            {
                this.avgPower = (float)token;
            }
            if (jdata.TryGetValue("max_power", out token))
            {
                this.maxPower = (float)token;
            }
            if (jdata.TryGetValue("intensity", out token))
            {
                this.intensity = (int)token;
            }

            // Read laps.
            if (jdata.TryGetValue("laps", out Newtonsoft.Json.Linq.JToken jlaps))
            {
                // Laps that are not arrays are skipped entirely. Create returns null for a lap
                // with no start time, no duration or a zero duration, and such laps are dropped.
                if (jlaps is Newtonsoft.Json.Linq.JArray jarray)
                {
                    foreach (var o in jarray)
                    {
                        var jlap = (Newtonsoft.Json.Linq.JObject)o;
                        FitnessActivityLapData lap = FitnessActivityLapData.Create(jlap);
                        if (lap != null)
                        {
                            laps.Add(lap);
                        }
                    }
                }
            }

            // Read gps route.
            if (jdata.TryGetValue("location", out token))
            {
                if (token is Newtonsoft.Json.Linq.JArray jlocation)
                {
                    int counter = jlocation.Count;
                    // At least one time/position pair is needed before a route is built. A shorter
                    // array leaves gpsRoute null, which then lets "elevation" be read as a
                    // separate track below.
                    if (counter >= 2)
                    {
                        // Elevations are keyed by whole-second offset, and the first value for a
                        // given second is kept while later duplicates are ignored.
                        IDictionary<long, float> altitudeMapping = new Dictionary<long, float>();
                        if (jdata.TryGetValue("elevation", out token))
                        {
                            if (token is Newtonsoft.Json.Linq.JArray jelevation)
                            {
                                int count = jelevation.Count;
                                for (int i = 0; i < count; i += 2)
                                {
                                    // Each offset is read as a float and then truncated to a whole
                                    // second, so 12.9 maps to second 12, the same key that the
                                    // route points are looked up with.
                                    long t = (long)(float)jelevation[i];
                                    float e = (float)jelevation[i + 1];
                                    if (!altitudeMapping.ContainsKey(t))
                                    {
                                        altitudeMapping.Add(t, e);
                                    }
                                }
                            }
                        }

                        this.gpsRoute = new ZoneFiveSoftware.Common.Data.GPS.GPSRoute2();
                        for (int i = 0; i < counter; i += 2)
                        {
                            long t = (long)(float)jlocation[i];
                            var o = (Newtonsoft.Json.Linq.JArray)jlocation[i + 1];

                            // A point with no elevation at exactly the same second is given NaN
                            // elevation.
                            float e = Single.NaN;
                            if (altitudeMapping.ContainsKey(t))
                            {
                                e = altitudeMapping[t];
                            }

                            // The absolute time of each point is the activity start plus the
                            // offset, so an offset of 60 falls one minute after startTime.
                            gpsRoute.Add(
                                startTime.AddSeconds(t),
                                new ZoneFiveSoftware.Common.Data.GPS.GPSPoint((float)o[0], (float)o[1], e));
                        }
                    }
                }
            }

            // Read data tracks.
            var dataKeys = new List<string>();
            dataKeys.Add("distance");
            dataKeys.Add("heartrate");
            dataKeys.Add("cadence");
            dataKeys.Add("power");
            dataKeys.Add("temperature");
            dataKeys.Add("vertical_oscillation");
            dataKeys.Add("ground_contact_time");
            dataKeys.Add("left_power_percent");
            dataKeys.Add("total_hemoglobin_conc");
            dataKeys.Add("saturated_hemoglobin_percent");

            // Elevation is read as its own track only when there is no route; otherwise it has
            // already been folded into the route's points.
            if (gpsRoute == null)
            {
                dataKeys.Add("elevation");
            }

            foreach (string key in dataKeys)
            {
                if (jdata.TryGetValue(key, out token))
                {
                    if (token is Newtonsoft.Json.Linq.JArray jarray)
                    {
                        int counter = jarray.Count;
                        if (counter >= 2)
                        {
                            ZoneFiveSoftware.Common.Data.INumericTimeDataSeries dataTrack;
                            // Distance gets the distance-specific track type, and every other key
                            // uses a plain numeric series.
                            if (key == "distance")
                            {
                                dataTrack = new ZoneFiveSoftware.Common.Data.DistanceDataTrack2();
                            }
                            else
                            {
                                dataTrack = new ZoneFiveSoftware.Common.Data.NumericTimeDataSeries2();
                            }
                            for (int i = 0; i < counter; i += 2)
                            {
                                // Offsets are truncated to whole seconds in the same way as the
                                // route, and each value is added at startTime plus that offset.
                                long t = (long)(float)jarray[i];
                                float v = (float)jarray[i + 1];
                                dataTrack.Add(startTime.AddSeconds(t), v);
                            }

                            // Each key appears once in dataKeys, so Add never meets an existing
                            // key here.
                            dataTracks.Add(key, dataTrack);
                        }
                    }
                }
            }

            // Each entry must be a two-element array of start and end times. Each pair becomes one
            // range, in the order the server sent them.
            if (jdata.TryGetValue("timer_stops", out token))
            {
                if (token is Newtonsoft.Json.Linq.JArray jarray)
                {
                    int counter = jarray.Count;
                    for (int i = 0; i < counter; ++i)
                    {
                        var p = (Newtonsoft.Json.Linq.JArray)jarray[i];
                        timerStops.Add(
                            new ZoneFiveSoftware.Common.Data.ValueRange<DateTime>((DateTime)p[0], (DateTime)p[1]));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Bundle lap pool length data.
    /// </summary>
    public class FitnessActivityPoolLength
    {
        /// <summary>
        /// One swim length inside a lap. StartSeconds holds the offset from the activity start, as
        /// it was written on upload.
        /// </summary>
        public float StartSeconds;
        public TimeSpan Duration;
        public float DistanceMeters;
        public string DistanceUnits;
        public int Strokes;
        public ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type StrokeType = ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Unspecified;
        bool Rest;

        public FitnessActivityPoolLength(float start, float seconds, float distance, int strokes, string type, string unit, bool rest)
        {
            this.StartSeconds = start;
            this.Duration = TimeSpan.FromSeconds(seconds);
            this.DistanceMeters = distance;
            this.DistanceUnits = unit;
            this.Strokes = strokes;
            // The same names that the serializer writes are mapped back to stroke types, and any
            // other string leaves StrokeType as Unspecified.
            switch (type)
            {
                case "backstroke":
                    this.StrokeType = ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Backstroke;
                    break;
                case "breaststroke":
                    this.StrokeType = ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Breaststroke;
                    break;
                case "butterfly":
                    this.StrokeType = ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Butterfly;
                    break;
                case "drill":
                    this.StrokeType = ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Drill;
                    break;
                case "freestyle":
                    this.StrokeType = ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Freestyle;
                    break;
                case "mixed":
                    this.StrokeType = ZoneFiveSoftware.Common.Data.Fitness.SwimStroke.Type.Mixed;
                    break;
            }
            this.Rest = rest;
        }
    }

    /// <summary>
    /// Class to hold lap data in an activity.
    /// </summary>
    public class FitnessActivityLapData
    {
        /// <summary>
        /// Builds a lap from its JSON object, or returns null when start_time or duration is
        /// missing or the duration is zero. Every other field is optional and keeps its default
        /// when absent.
        /// </summary>
        public static FitnessActivityLapData Create(Newtonsoft.Json.Linq.JObject jlap)
        {
            if (!jlap.TryGetValue("start_time", out Newtonsoft.Json.Linq.JToken startTimeToken) ||
                !jlap.TryGetValue("duration", out Newtonsoft.Json.Linq.JToken durationToken) ||
                (float)durationToken == 0)
            {
                return null;
            }

            var lap = new FitnessActivityLapData((DateTime)startTimeToken, (float)durationToken);

            if (jlap.TryGetValue("type", out Newtonsoft.Json.Linq.JToken token))
            {
                // The comparison ignores case, so "Rest" or "REST" also marks a rest lap; any
                // other type value leaves rest false.
                lap.rest = token.ToString().Equals("rest", System.StringComparison.InvariantCultureIgnoreCase);
            }
            if (jlap.TryGetValue("notes", out token))
            {
                lap.notes = token.ToString();
            }
            if (jlap.TryGetValue("distance", out token))
            {
                lap.distance = (float)token;
            }
            if (jlap.TryGetValue("calories", out token))
            {
                lap.kilojoules = (float)token;
            }
            if (jlap.TryGetValue("elevation_gain", out token))
            {
                lap.elevationGain = (float)token;
            }
            if (jlap.TryGetValue("elevation_loss", out token))
            {
                lap.elevationLoss = (float)token;
            }
            if (jlap.TryGetValue("avg_speed", out token))
            {
                lap.avgSpeed = (float)token;
            }
            if (jlap.TryGetValue("max_speed", out token))
            {
                lap.maxSpeed = (float)token;
            }
            if (jlap.TryGetValue("avg_heartrate", out token))
            {
                lap.avgHeartRate = (float)token;
            }
            if (jlap.TryGetValue("max_heartrate", out token))
            {
                lap.maxHeartRate = (float)token;
            }
            if (jlap.TryGetValue("avg_cadence", out token))
            {
                lap.avgCadence = (float)token;
            }
            if (jlap.TryGetValue("max_cadence", out token))
            {
                lap.maxCadence = (float)token;
            }
            if (jlap.TryGetValue("avg_power", out token))
            {
                lap.avgPower = (float)token;
            }
            if (jlap.TryGetValue("max_power", out token))
            {
                lap.maxPower = (float)token;
            }

            if (jlap.TryGetValue("pool_lengths", out token))
            {
                if (token is Newtonsoft.Json.Linq.JArray jarray)
                {
                    foreach (var p in jarray)
                    {
                        var jpoolLength = (Newtonsoft.Json.Linq.JObject)p;

                        // Defaults are used for any key that a pool length lacks, so a bare {}
                        // becomes a zero-length entry with an empty type and unit.
                        float start = 0;
                        float time = 0;
                        float dist = 0;
                        int strokes = 0;
                        string type = "";
                        string unit = "";
                        bool rest = false;

                        if (jpoolLength.TryGetValue("start", out token))
                        {
                            start = (float)token;
                        }
                        if (jpoolLength.TryGetValue("time", out token))
                        {
                            time = (float)token;
                        }
                        if (jpoolLength.TryGetValue("dist", out token))
                        {
                            dist = (float)token;
                        }
                        if (jpoolLength.TryGetValue("strokes", out token))
                        {
                            // Stroke counts are read as a float and then truncated, so 12.0
                            // becomes 12.
                            strokes = (int)(float)token;
                        }
                        if (jpoolLength.TryGetValue("type", out token))
                        {
                            type = token.ToString();
                        }
                        if (jpoolLength.TryGetValue("unit", out token))
                        {
                            unit = (string)token;
                        }
                        if (jpoolLength.TryGetValue("rest", out token))
                        {
                            // Rest is true only when the value truncates to 1: 1 and 1.5 give
                            // true, while 0 and 2 give false.
                            rest = (int)(float)token == 1;
                        }

                        lap.poolLengths.Add(new FitnessActivityPoolLength(start, time, dist, strokes, type, unit, rest));
                    }
                }
            }

            return lap;
        }

        public DateTime startTime;
        public float duration;
        public string notes = "";
        public float distance;
        /// <summary>
        /// Unlike the activity-level kilojoules, a lap's energy defaults to NaN when the response
        /// has no calories.
        /// </summary>
        public float kilojoules = Single.NaN;
        public float elevationGain = Single.NaN;
        public float elevationLoss = Single.NaN;
        public float avgSpeed = Single.NaN;
        public float maxSpeed = Single.NaN;
        public float avgHeartRate = Single.NaN;
        public float maxHeartRate = Single.NaN;
        public float avgCadence = Single.NaN;
        public float maxCadence = Single.NaN;
        public float avgPower = Single.NaN;
        public float maxPower = Single.NaN;
        public bool rest;
        public IList<FitnessActivityPoolLength> poolLengths = new List<FitnessActivityPoolLength>();

        /// <summary>
        /// Private, so laps are only built through Create, which rejects entries that have no start
        /// time or duration.
        /// </summary>
        private FitnessActivityLapData(DateTime startTime, float duration)
        {
            this.startTime = startTime;
            this.duration = duration;
        }
    }
}
}
