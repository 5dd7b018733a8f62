/*
 * Shared base of the service clients. It resolves the API root, builds JSON requests that carry
 * the session cookie and a serialized body, and reads each response whole as a string. Nested
 * types hold the privacy levels, the session cookie, and the id parsed from a created item's uri.
 * ObjectSerializer is a write-only JsonConverter base whose helpers omit null or NaN values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service {
  class RemoteService {
    public enum Privacy {
      None,
      Default,
      Private,
      Friends,
      Public
    }

    /// <summary>
    /// The session cookie handed out at sign in, sent with each request.
    /// </summary>
    public class LoginCookie {
      public string Name;
      public string Value;

      public LoginCookie(string name, string value) {
        this.Name = name;
        this.Value = value;
      }

      public override string ToString() {
        return Name + "=" + Value;
      }
    }

    public class CreateResult {
      public string Uri;
      public long Id;

      public CreateResult(string uri) {
        this.Uri = uri;
        // Id is the text after the last '/', e.g. ".../gear/42" gives 42. A uri without '/' or
        // ending in one leaves Id at 0, and a tail that is not numeric makes XmlConvert throw
        // FormatException.
        int pos = uri.LastIndexOf('/');
        if (pos != -1 && pos + 1 < uri.Length)
          this.Id = System.Xml.XmlConvert.ToInt64(uri.Substring(pos + 1));
      }
    }

    /// <summary>
    /// Base of the post data serializers: writes the named values the service reads.
    /// </summary>
    public abstract class ObjectSerializer : JsonConverter {
      public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
        throw new NotSupportedException();
      }

      /// <summary>
      /// Local time of the utc time with its offset, e.g. 2014-03-01T10:15:00+01:00
      /// </summary>
      protected string ToDateTime(DateTime utc, TimeSpan tzOffset) {
        // The UTC time is shifted by the offset and its kind dropped, because DateTimeOffset
        // rejects a UTC-kind time with a non-zero offset. For example, 09:15 UTC with +01:00
        // becomes 10:15+01:00.
        DateTime local = DateTime.SpecifyKind(utc.Add(tzOffset), DateTimeKind.Unspecified);
        return new DateTimeOffset(local, tzOffset).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
      }

      protected void WriteNameStringValue(JsonWriter writer, string name, string value) {
        if (value == null)
          return;
        writer.WritePropertyName(name);
        writer.WriteValue(value);
      }

      protected void WriteNameDoubleValue(JsonWriter writer, string name, double value) {
        if (double.IsNaN(value))
          return;
        writer.WritePropertyName(name);
        writer.WriteValue(value);
      }

      protected void WriteNameFloatValue(JsonWriter writer, string name, float value) {
        if (float.IsNaN(value))
          return;
        writer.WritePropertyName(name);
        writer.WriteValue(value);
      }

      protected void WriteNameFloatZeroValue(JsonWriter writer, string name, float value) {
        // Unlike WriteNameFloatValue, zero is left out just like NaN.
        if (float.IsNaN(value) || value == 0)
          return;
        writer.WritePropertyName(name);
        writer.WriteValue(value);
      }

      /// <summary>
      /// Always written: an int has no missing value to skip.
      /// </summary>
      protected void WriteNameIntValue(JsonWriter writer, string name, int value) {
        writer.WritePropertyName(name);
        writer.WriteValue(value);
      }
    }

    private const string defaultUrl = "https://braretia.mobi/api/";

    /// <summary>
    /// Root of the service's API, ending with '/'.
    /// </summary>
    protected static string baseUrl {
      get {
        // The BRARETIA_SYNC_URL environment variable overrides the default root. A '/' is appended
        // when missing, so relative paths such as "gear" join on correctly.
        string url = Environment.GetEnvironmentVariable("BRARETIA_SYNC_URL");
        if (url == null || url.Length == 0)
          return defaultUrl;
        return url.EndsWith("/") ? url : url + "/";
      }
    }

    /// <summary>
    /// Page size sent as pageSize by GearService.GetGear.
    /// </summary>
    public static int FetchSize = 50;

    /// <summary>
    /// Photo urls of images already stored by the service contain one of these.
    /// </summary>
    public static string ApiBaseDomain {
      // Host of baseUrl, so it follows the environment override as well.
      get { return new Uri(baseUrl).Host; }
    }
    public static string AWSUrl = "amazonaws.com";

    protected static HttpWebRequest CreateJSONRequest(string url, string method, LoginCookie cookie, object body) {
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
      req.Method = method;
      req.Accept = "application/json";
      // Without a cookie, no Cookie header is added; with one, the header holds the single
      // name=value pair.
      if (cookie != null)
        req.Headers.Add(HttpRequestHeader.Cookie, cookie.ToString());
      if (body != null) {
        // The body is written while the request is built, so the request stream is already used
        // and the caller only sends it with ReadToEnd. ContentLength is the UTF-8 byte count, not
        // the character count.
        byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
        req.ContentType = "application/json; charset=utf-8";
        req.ContentLength = data.Length;
        using (Stream stream = req.GetRequestStream()) {
          stream.Write(data, 0, data.Length);
        }
      }
      return req;
    }

    /// <summary>
    /// Sends the request and returns the response body. An HTTP error status throws a WebException.
    /// </summary>
    protected static string ReadToEnd(HttpWebRequest req) {
      // Disposing the response and the reader releases the connection even when reading throws.
      using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
      using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
        return reader.ReadToEnd();
      }
    }
  }
}
