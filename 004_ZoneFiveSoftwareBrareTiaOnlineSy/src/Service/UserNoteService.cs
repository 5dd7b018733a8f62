/*
 * Reads and writes a user's notes through a JSON web service, building on RemoteService.
 * GetUserNotes sends a paged GET with a modified-after cutoff, reads the response body and parses
 * it into GetUserNotesResult, which turns each item into a NoteInfo. SetUserNotes wraps a
 * date-to-text dictionary in SetUserNotesPostData, whose attached converter writes it as an array
 * of date/text objects for a POST. Both calls pass the LoginCookie through to CreateJSONRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service
{
    class UserNoteService : RemoteService
    {
        private const String serviceUrl = "userNotes";

        public class NoteInfo
        {
            public DateTime date;
            public DateTime changed;
            public String text;
            public NoteInfo(JObject info)
            {
                // The parsed date is relabelled Local without any conversion, so the server's
                // wall-clock value is kept; changed keeps whatever kind the JSON parse gave it.
                date = DateTime.SpecifyKind((DateTime)info["date"], DateTimeKind.Local);
                changed = (DateTime)info["changed"];
                text = info["text"].ToString();
                // Collapsing CRLF to LF first stops existing pairs from becoming CR CR LF; for
                // example "a\r\nb\nc" becomes "a\r\nb\r\nc".
                text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"); // normalize line endings to CRLF
            }
        }

        public class GetUserNotesResult
        {
            public int TotalNotes;
            public IList<NoteInfo> NoteItems = new List<NoteInfo>();

            public GetUserNotesResult(String json)
            {
                JObject response = JObject.Parse(json);
                // TotalNotes is the server's overall count and can exceed NoteItems, which holds
                // only the items of this one page.
                TotalNotes = XmlConvert.ToInt32(response["size"].ToString());
                JArray items = (JArray)response["items"];
                foreach (JObject v in items)
                {
                    NoteItems.Add(new NoteInfo(v));
                }
            }
        }


        public static GetUserNotesResult GetUserNotes(LoginCookie cookie, int page, DateTime? modified)
        {
            // With no modified value, the query falls back to a fixed early cutoff so that older
            // notes are included too.
            DateTime modifiedAfter = new DateTime(2010, 1, 1);
            if (modified.HasValue) modifiedAfter = modified.Value;
            // The cutoff is written in UTC form, so a Local value is converted before it is sent.
            String url = baseUrl + serviceUrl + "?pageSize=" + RemoteService.FetchSize + "&page=" + page + "&modifiedAfter=" + XmlConvert.ToString(modifiedAfter, XmlDateTimeSerializationMode.Utc);
            HttpWebRequest request = CreateJSONRequest(url, "GET", cookie, null);
            String res = ReadToEnd(request);
            // create json object from response stream
            return new GetUserNotesResult(res);
        }


        public class SetUserNotesPostDataSerializer : ObjectSerializer
        {
            public override bool CanConvert(Type objectType)
            {
                return typeof(SetUserNotesPostData).IsAssignableFrom(objectType);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // The converter only writes; deserializing this type throws.
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                SetUserNotesPostData data = value as SetUserNotesPostData;
                writer.WriteStartArray();
                // Each key is written verbatim as the "date" string and its value as "text", with
                // no date formatting here.
                foreach (KeyValuePair<String, String> entry in data.userNotes)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("date");
                    writer.WriteValue(entry.Key);
                    writer.WritePropertyName("text");
                    writer.WriteValue(entry.Value);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
        }

        [JsonConverter(typeof(SetUserNotesPostDataSerializer))]
        public class SetUserNotesPostData
        {
            public IDictionary<String, String> userNotes;

            public SetUserNotesPostData(IDictionary<String, String> userNotes)
            {
                this.userNotes = userNotes;
            }
        }

        public static void SetUserNotes(LoginCookie cookie, IDictionary<String, String> userNotes)
        {
            String url = baseUrl + serviceUrl;
            SetUserNotesPostData data = new SetUserNotesPostData(userNotes);
            HttpWebRequest request = CreateJSONRequest(url, "POST", cookie, data);
            // The response is read only to finish the exchange; its content is ignored.
            ReadToEnd(request);
        }
    }
}
