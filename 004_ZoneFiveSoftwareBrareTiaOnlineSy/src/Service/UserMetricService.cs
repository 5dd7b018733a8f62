/*
 * Exchanges the athlete's daily body metrics (weight, body fat, resting and maximum heart rate)
 * with the remote service's "metrics" endpoint. GetMetrics parses the server's JSON, a map from
 * metric name to [date, value] pairs, into MetricValue lists, and UpdateMetrics posts such lists
 * back through a custom converter. ServerValue and SetLocalValue convert between local athlete log
 * entries and server units: body fat is a fraction on the server and a percentage locally. NaN
 * stands for a missing or deleted value throughout.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Measurement;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service {
    internal class UserMetricService : RemoteService {
        /// <summary>
        /// The metric names both sides know; their order sets the property order in update posts,
        /// and the serializer drops names outside this list.
        /// </summary>
        public static string[] AllMetrics = {
            "weight",
            "bodyFat",
            "restingHeartrate",
            "maximumHeartrate"
        };

        /// <summary>
        /// Reads one metric from a log entry in server units; 20 percent body fat becomes 0.2, and
        /// an unknown name yields NaN.
        /// </summary>
        public static float ServerValue(IAthleteInfoEntry entry, string metricName) {
            switch (metricName) {
                case "weight":
                    return entry.WeightKilograms;
                case "bodyFat":
                    return entry.BodyFatPercentage/100;
                case "restingHeartrate":
                    return entry.RestingHeartRatePerMinute;
                case "maximumHeartrate":
                    return entry.MaximumHeartRatePerMinute;
                default:
                    return float.NaN;
            }
        }

        public static void SetLocalValue(IAthlete athlete, string metricName, DateTime local, float value) {
            // Body fat arrives as a fraction, so 0.2 becomes 20 before it is stored; NaN is left
            // as is.
            if (!float.IsNaN(value)) {
                switch (metricName) {
                    case "bodyFat":
                        value *= 100;
                        break;
                }
            }
            // Writes into the athlete's log entry for that date.
            IAthleteInfoEntry entry = athlete.InfoEntries.EntryForDate(local);
            switch (metricName) {
                case "weight":
                    entry.WeightKilograms = value;
                    if (float.IsNaN(entry.WeightKilograms)) break; /// Can't figure out how to delete these.  Plus we aren't downloading them anyways.
                    // BMI is filled in only when the entry has none and a nonzero height is known;
                    // e.g. 180 cm and 81 kg give 1.8 m and 81 / 3.24 = 25. An existing BMI is not
                    // recalculated.
                    if (float.IsNaN(entry.BMI) && !float.IsNaN(athlete.HeightCentimeters) && athlete.HeightCentimeters != 0) {
                        float height = (float)Length.Convert(athlete.HeightCentimeters, Length.Units.Centimeter, Length.Units.Meter);
                        entry.BMI = entry.WeightKilograms / (height * height);
                    }
                    break;
                case "bodyFat":
                    entry.BodyFatPercentage = value;
                    break;
                case "restingHeartrate":
                    entry.RestingHeartRatePerMinute = value;
                    break;
                case "maximumHeartrate":
                    entry.MaximumHeartRatePerMinute = value;
                    break;
            }
        }

        /// <summary>
        /// One dated reading; a NaN value marks it as deleted.
        /// </summary>
        public class MetricValue {
            public DateTime date;
            public float value;

            public MetricValue(DateTime date, float value) {
                this.date = date;
                this.value = value;
            }

            public static MetricValue DeletedValue(DateTime date) {
                return new MetricValue(date, float.NaN);
            }

            public bool IsDeleted { get { return float.IsNaN(value); } }
        }

        public class GetMetricsResult {
            public IDictionary<String, IList<MetricValue>> metrics = new Dictionary<String, IList<MetricValue>>();

            /// <summary>
            /// Expects a JSON object whose properties are each an array of two-element arrays, e.g.
            /// {"weight":[[date, 82.5]]}; each pair becomes a MetricValue in server units, in the
            /// order received.
            /// </summary>
            public GetMetricsResult(string json) {
                JObject metrics = JObject.Parse(json);

                foreach (KeyValuePair<string, JToken> kvp in metrics) {
                    string metricName = kvp.Key;
                    // Each property gets a new list, so the result holds one entry per metric name
                    // in the response.
                    this.metrics[metricName] = new List<MetricValue>();
                    JArray values = kvp.Value as JArray;
                    foreach (JToken jtoken in values) {
                        JArray kvpObj = (JArray)jtoken;
                        DateTime date = (DateTime)kvpObj[0];
                        float value = (float)kvpObj[1];
                        this.metrics[metricName].Add(new MetricValue(date, value));
                    }
                }
            }
        }

        /// <summary>
        /// Serializer for UpdateMetricsPostData to write out the date and reading as an array similar to 
        /// {"weight":[[1388188800000 ,182.8]], "bodyFat":[[1388188900000, 0.1]]}
        /// </summary>
        public class UpdateMetricsPostDataSerializer : ObjectSerializer {
            public override bool CanConvert(Type objectType) {
                return typeof(UpdateMetricsPostData).IsAssignableFrom(objectType);
            }

            /// <summary>
            /// Only writing is supported, so deserializing UpdateMetricsPostData through this
            /// converter throws.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
                UpdateMetricsPostData data = value as UpdateMetricsPostData;
                writer.WriteStartObject();
                // Iterating AllMetrics instead of the dictionary keeps a fixed property order and
                // leaves out metrics with other names.
                foreach (string metricName in AllMetrics) {
                    WriteMetricJson(data, metricName, writer);
                }
                writer.WriteEndObject();
            }

            private void WriteMetricJson(UpdateMetricsPostData pd, string metricName, JsonWriter writer) {
                // A metric absent from the dictionary is omitted entirely; a present but empty
                // list writes an empty array.
                if (pd.metrics.ContainsKey(metricName)) {
                    /// Name of the metric
                    writer.WritePropertyName(metricName);

                    /// Start of metric data
                    writer.WriteStartArray();

                    /// Each data value
                    foreach (MetricValue mv in pd.metrics[metricName]) {
                        /// Start of date/value
                        writer.WriteStartArray();

                        /// The date
                        writer.WriteValue(mv.date);

                        /// The value
                        if (mv.IsDeleted) {
                            // A deleted reading is sent as null in the value slot, e.g. [date,
                            // null].
                            writer.WriteNull();
                        } else {
                            writer.WriteValue(mv.value);
                        }

                        /// End of date/value
                        writer.WriteEndArray();
                    }

                    /// End of metric data
                    writer.WriteEndArray();
                }
            }
        }

        /// <summary>
        /// Class representing the post data to update metrics.
        /// </summary>
        [JsonConverter(typeof(UpdateMetricsPostDataSerializer))]
        public class UpdateMetricsPostData {
            /// <summary>
            /// Metric name mapped to the readings to send, held as the dictionary passed in.
            /// </summary>
            public IDictionary<String, IList<MetricValue>> metrics;

            public UpdateMetricsPostData(IDictionary<String, IList<MetricValue>> metrics) {
                this.metrics = metrics;
            }
        }

        /// <summary>
        /// Path appended to the inherited base URL for both reading and updating.
        /// </summary>
        private const string serviceUrl = "metrics";

        /// <summary>
        /// Get the daily user metrics.
        /// </summary>
        /// <param name="cookie">Authentication cookie.</param>
        /// <returns>The metrics read from the server.</returns>
        public static GetMetricsResult GetMetrics(LoginCookie cookie) {
            string url = baseUrl + serviceUrl;
            // A GET with the login cookie and no body; the whole response body is then parsed.
            HttpWebRequest req = CreateJSONRequest(url, "GET", cookie, null);
            string response = ReadToEnd(req);
            return new GetMetricsResult(response);
        }

        /// <summary>
        /// Update user metrics.
        /// </summary>
        /// <param name="cookie">Authentication cookie.</param>
        public static void UpdateMetrics(LoginCookie cookie, IDictionary<String, IList<MetricValue>> metrics) {
            string url = baseUrl + serviceUrl;
            UpdateMetricsPostData data = new UpdateMetricsPostData(metrics);
            // The post body is this object serialized through UpdateMetricsPostDataSerializer; the
            // response is read to the end and discarded.
            HttpWebRequest req = CreateJSONRequest(url, "POST", cookie, data);
            ReadToEnd(req);
        }
    }
}
