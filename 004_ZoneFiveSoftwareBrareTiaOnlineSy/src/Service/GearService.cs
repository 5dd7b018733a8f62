/*
 * Wraps the service's gear endpoints under baseUrl plus "gear": listing changed gear page by page,
 * fetching one item, and creating, updating, deleting and setting the photo of an item. Each call
 * builds and sends one JSON request through RemoteService's CreateJSONRequest and ReadToEnd.
 * Json.NET parses the responses into GetGearListResult, GearData or CreateResult. Uploads wrap the
 * item in GearPostData, whose attribute routes serialization to GearPostDataSerializer. That
 * serializer writes an IEquipmentItem field by field and maps parents and activities to remote ids
 * through the sync info classes. An HTTP error status surfaces as a WebException from ReadToEnd.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Measurement;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service {
  class GearService : RemoteService {
    private const string serviceUrl = "gear";

    public class GearInfo {
      public string name;
      public long id;
      public string guid;
      public string uri;
      public DateTime created;
      public DateTime changed;

      /// <summary>
      /// All six keys are required. A missing key gives null from the indexer, and the cast or
      /// ToString then throws, so one malformed entry fails the whole page.
      /// </summary>
      public GearInfo(JToken info) {
        this.name = info["name"].ToString();
        this.id = (long)info["id"];
        this.guid = info["guid"].ToString();
        this.uri = info["uri"].ToString();
        this.created = (DateTime)info["created"];
        this.changed = (DateTime)info["changed"];
      }
    }

    public class GetGearListResult {
      public int TotalGear;
      public IList<GearInfo> GearItems = new List<GearInfo>();
      public IList<string> DeletedGearUris = new List<string>();

      public GetGearListResult(string json) {
        JObject response = JObject.Parse(json);
        // XmlConvert parses with invariant rules and throws on text that is not an integer.
        TotalGear = XmlConvert.ToInt32(response["size"].ToString());
        foreach (JToken item in (JArray)response["items"])
          GearItems.Add(new GearInfo(item));

        JToken deleted;
        // A missing "deleted" key, or one that is not an array, leaves DeletedGearUris empty.
        if (response.TryGetValue("deleted", out deleted) && deleted is JArray) {
          foreach (JToken uri in (JArray)deleted)
            DeletedGearUris.Add(uri.ToString());
        }
      }
    }

    /// <summary>
    /// One gear item as the service holds it.
    /// </summary>
    public class GearData {
      public long id;
      public long partOf;
      public string brand = "";
      public string model = "";
      public string type = "";
      public float weight = float.NaN;
      public Weight.Units weightUnits = Weight.Units.Kilogram;
      public DateTime purchaseDate;
      public string purchaseLocation = "";
      public float purchasePrice = float.NaN;
      public string notes = "";
      public bool inUse;
      public string useUnits = "";
      public float expectedLife = float.NaN;
      public float priorUse = float.NaN;
      public IList<long> activities = new List<long>();
      public string photoUrl; // null: unknown, "": no photo

      /// <summary>
      /// Only id is required; every other key is optional and keeps the default above when absent.
      /// NaN marks a number the service did not send, as distinct from 0.
      /// </summary>
      public GearData(string json) {
        JObject t = JObject.Parse(json);
        this.id = (long)t["id"];

        JToken value;
        if (t.TryGetValue("partOf", out value))
          this.partOf = (long)value;
        if (t.TryGetValue("brand", out value))
          this.brand = value.ToString();
        if (t.TryGetValue("model", out value))
          this.model = value.ToString();
        if (t.TryGetValue("type", out value))
          this.type = value.ToString();
        if (t.TryGetValue("weight", out value))
          this.weight = (float)value;
        if (t.TryGetValue("weightUnits", out value))
          this.weightUnits = (Weight.Units)Enum.Parse(typeof(Weight.Units), value.ToString(), true);
        if (t.TryGetValue("purchaseDate", out value))
          this.purchaseDate = (DateTime)value;
        if (t.TryGetValue("purchaseLocation", out value))
          this.purchaseLocation = value.ToString();
        if (t.TryGetValue("purchasePrice", out value))
          this.purchasePrice = (float)value;
        if (t.TryGetValue("notes", out value))
          this.notes = value.ToString();
        if (t.TryGetValue("inUse", out value))
          this.inUse = (bool)value;
        if (t.TryGetValue("useUnits", out value))
          this.useUnits = value.ToString();
        if (t.TryGetValue("expectedLife", out value))
          this.expectedLife = (float)value;
        if (t.TryGetValue("priorUse", out value))
          this.priorUse = (float)value;
        // A value that is not an array is skipped, leaving the list empty; each element must
        // convert to a long.
        if (t.TryGetValue("activities", out value) && value is JArray) {
          foreach (JToken nid in (JArray)value)
            this.activities.Add((long)nid);
        }
        // A JSON null and a missing key both leave photoUrl null, while an empty string is kept as
        // "".
        if (t.TryGetValue("photoUrl", out value) && value.Type != JTokenType.Null)
          this.photoUrl = value.ToString();
      }
    }

    public class GearPostDataSerializer : ObjectSerializer {
      public override bool CanConvert(Type objectType) {
        return typeof(GearPostData).IsAssignableFrom(objectType);
      }

      public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
        // The JsonConverter attribute on GearPostData selects this converter, so value is a
        // GearPostData here.
        IEquipmentItem item = (value as GearPostData).item;

        writer.WriteStartObject();
        WriteNameStringValue(writer, "guid", item.ReferenceId);
        WriteNameStringValue(writer, "name", item.Name);
        if (item.PartOf != null) {
          writer.WritePropertyName("partOf");
          // partOf carries the parent's remote id from its EquipmentSyncInfo, not the local
          // ReferenceId that goes out as guid.
          writer.WriteValue(new EquipmentSyncInfo(item.PartOf).RemoteId);
        }
        WriteNameStringValue(writer, "type", item.Type);
        WriteNameStringValue(writer, "brand", item.Brand);
        WriteNameStringValue(writer, "model", item.Model);
        // WriteNameFloatValue omits NaN values and WriteNameStringValue omits null strings, so
        // absent data is left out instead of being sent as null.
        WriteNameFloatValue(writer, "weight", item.WeightKilograms);
        WriteNameStringValue(writer, "weightUnits", item.WeightUnits.ToString());
        writer.WritePropertyName("purchaseDate");
        // purchaseDate is always written, in Json.NET's default DateTime form.
        writer.WriteValue(item.DatePurchased);
        WriteNameStringValue(writer, "purchaseLocation", item.PurchaseLocation);
        WriteNameFloatValue(writer, "purchasePrice", item.PurchasePrice);
        WriteNameStringValue(writer, "notes", item.Notes);
        writer.WritePropertyName("inUse");
        writer.WriteValue(item.InUse);

        // Same order as the life modes are read locally: months, hours, then distance.
        if (!float.IsNaN(item.ExpectedLifeMonths)) {
          // Months win over hours, and hours win over distance. For example, months NaN and hours
          // 500 send useUnits TIME with expectedLife 500. priorUse is sent only in the distance
          // case.
          WriteNameStringValue(writer, "useUnits", "AGE");
          WriteNameFloatValue(writer, "expectedLife", item.ExpectedLifeMonths);
        } else if (!float.IsNaN(item.ExpectedLifeHours)) {
          WriteNameStringValue(writer, "useUnits", "TIME");
          WriteNameFloatValue(writer, "expectedLife", item.ExpectedLifeHours);
        } else {
          WriteNameStringValue(writer, "useUnits", "DISTANCE");
          WriteNameFloatValue(writer, "expectedLife", item.ExpectedLifeKilometers);
          WriteNameFloatValue(writer, "priorUse", item.ExtraKilometersUsed);
        }

        // Activities not uploaded yet are linked at a later sync.
        writer.WritePropertyName("activities");
        writer.WriteStartArray();
        foreach (IActivity activity in item.ActivitiesUsedWith) {
          // Only a RemoteId above zero is written; activities with zero or a negative id are
          // skipped.
          long nid = new ActivitySyncInfo(activity).RemoteId;
          if (nid > 0)
            writer.WriteValue(nid);
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
      }
    }

    [JsonConverter(typeof(GearPostDataSerializer))]
    public class GearPostData {
      public IEquipmentItem item;

      public GearPostData(IEquipmentItem item) {
        this.item = item;
      }
    }

    private class GearPhotoData {
      public string photo;

      /// <summary>
      /// A null photo leaves the field null, and Json.NET writes it as "photo": null, which is what
      /// SetPhoto sends for an item without a photo.
      /// </summary>
      public GearPhotoData(byte[] photo) {
        if (photo != null)
          this.photo = Convert.ToBase64String(photo);
      }
    }

    /// <summary>
    /// The url of the item's photo, or null when it has none.
    /// </summary>
    public static string PhotoUrl(IEquipmentItem item) {
      if (item.Photo == null)
        return null;
      return item.Photo.Url;
    }

    /// <summary>
    /// Without modified, a fixed cutoff date is used. XmlConvert writes the time in UTC form, and
    /// FetchSize and page choose the slice of the list.
    /// </summary>
    public static GetGearListResult GetGear(LoginCookie cookie, int page, DateTime? modified) {
      DateTime modifiedAfter = new DateTime(2010, 1, 1);
      if (modified.HasValue) modifiedAfter = modified.Value;
      string url = baseUrl + serviceUrl + "?pageSize=" + FetchSize + "&page=" + page + "&modifiedAfter=" + XmlConvert.ToString(modifiedAfter, XmlDateTimeSerializationMode.Utc);
      HttpWebRequest req = CreateJSONRequest(url, "GET", cookie, null);
      return new GetGearListResult(ReadToEnd(req));
    }

    /// <summary>
    /// uri is used as the full request url, e.g. a GearInfo.uri from a listing; it is not joined to
    /// baseUrl.
    /// </summary>
    public static GearData GetGearItem(LoginCookie cookie, string uri) {
      HttpWebRequest req = CreateJSONRequest(uri, "GET", cookie, null);
      return new GearData(ReadToEnd(req));
    }

    public static CreateResult CreateGear(LoginCookie cookie, IEquipmentItem item) {
      string url = baseUrl + serviceUrl;
      HttpWebRequest req = CreateJSONRequest(url, "POST", cookie, new GearPostData(item));
      JObject response = JObject.Parse(ReadToEnd(req));

      string uri = "";
      JToken uris;
      // The new item's uri is the first entry of the response's uris array; without one, uri stays
      // "" and CreateResult leaves Id at 0.
      if (response.TryGetValue("uris", out uris) && uris is JArray && ((JArray)uris).Count > 0)
        uri = ((JArray)uris)[0].ToString();
      return new CreateResult(uri);
    }

    /// <summary>
    /// The body is the same full serialization that CreateGear sends. The response is read only to
    /// complete the request and raise errors.
    /// </summary>
    public static void UpdateGear(LoginCookie cookie, long id, IEquipmentItem item) {
      string url = baseUrl + serviceUrl + "/" + id;
      HttpWebRequest req = CreateJSONRequest(url, "PUT", cookie, new GearPostData(item));
      ReadToEnd(req);
    }

    /// <summary>
    /// Uploads the item's photo, or removes the photo on the service when the item has none.
    /// </summary>
    public static void SetPhoto(LoginCookie cookie, long id, IEquipmentItem item) {
      byte[] photo = null;
      string photoUrl = PhotoUrl(item);
      if (photoUrl != null) {
        // The photo is downloaded from its url before any request to the service is built, so a
        // failed download throws before anything is sent.
        using (WebClient client = new WebClient()) {
          photo = client.DownloadData(photoUrl);
        }
      }
      string url = baseUrl + serviceUrl + "/" + id + "/photo";
      HttpWebRequest req = CreateJSONRequest(url, "PUT", cookie, new GearPhotoData(photo));
      ReadToEnd(req);
    }

    public static void DeleteGear(LoginCookie cookie, long id) {
      string url = baseUrl + serviceUrl + "/" + id;
      HttpWebRequest req = CreateJSONRequest(url, "DELETE", cookie, null);
      ReadToEnd(req);
    }
  }
}
