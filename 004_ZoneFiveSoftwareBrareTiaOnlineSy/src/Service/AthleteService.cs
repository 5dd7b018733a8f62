/*
 * Sends the account requests of an online sync service: login, signup and athlete profile updates.
 * Each public static method appends a path to the inherited baseUrl, wraps a small request object
 * in a JSON HTTP request through CreateJSONRequest, and reads the full reply with ReadToEnd.
 * Signup parses its reply into SignupInfo, Login passes its reply and the password to LoginInfo,
 * and the profile update ignores its reply. Profile data is written by a custom converter that
 * emits only the values that are set, plus every unit preference.
 */
using System;
using System.Net;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Visuals.Fitness;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service {
  class AthleteService : RemoteService {
    /// <summary>
    /// Each field keeps its initializer value unless the reply JSON supplies a replacement.
    /// </summary>
    public class SignupInfo {
      public int TrialDays;
      public string Status = "error"; // Default in case of horrible error
      public string ErrorType = "";
      public string ErrorMessage = "UNSPECIFIED ERROR";

      public SignupInfo(string json) {
        var t = JObject.Parse(json);
        this.Status = t["status"].ToString();

        // The optional keys error_type and message replace the defaults only when they are present
        // in the reply.
        JToken value;
        if (t.TryGetValue("error_type", out value))
          this.ErrorType = value.ToString();
        if (t.TryGetValue("message", out value))
          this.ErrorMessage = value.ToString();

        // trial_days is read only when status is "ok". The token is cast to float and then to int,
        // which truncates, so 14.9 becomes 14.
        if (this.Status == "ok" && t.TryGetValue("trial_days", out value))
          this.TrialDays = (int)(float)value;
      }
    }

    class AthleteSignupData {
      public string email = "";
      public string name = "";
      public string password = "";
      public string license_id = "";
      public string language = "";

      public AthleteSignupData(CultureInfo culture, string email, string fullname, string password, string licenseId) {
        this.email = email;
        this.name = fullname;
        this.password = password;
        this.license_id = licenseId;
        // A null or neutral culture is replaced by the current UI culture, and only its two-letter
        // code, such as "de", is sent.
        if (culture == null || culture.IsNeutralCulture)
          culture = CultureInfo.CurrentUICulture;
        this.language = culture.TwoLetterISOLanguageName;
      }
    }

    public class AthleteInfoDataSerializer : JsonConverter {
      public override bool CanConvert(Type objectType) {
        return typeof(AthleteInfoData).IsAssignableFrom(objectType);
      }

      private void WriteNameFloatValue(JsonWriter writer, string name, float value) {
        if (float.IsNaN(value))
          return;
        writer.WritePropertyName(name);
        writer.WriteValue(value);
      }

      /// <summary>
      /// Writes one flat JSON object. The language, unit and week-start keys are always written,
      /// while sex, height and date of birth appear only when they hold a value.
      /// </summary>
      public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
        AthleteInfoData info = value as AthleteInfoData;

        CultureInfo culture = info.preferences.UICulture;
        if (culture == null || culture.IsNeutralCulture)
          culture = CultureInfo.CurrentUICulture;
        // "units" is "us" only when distance is in miles. The individual unit keys below are still
        // written whatever this value is.
        bool imperial = (info.preferences.DistanceUnits == Common.Data.Measurement.Length.Units.Mile);
        DayOfWeek weekStart = info.preferences.StartOfWeek;

        writer.WriteStartObject();
        
        writer.WritePropertyName("language");
        writer.WriteValue(culture.TwoLetterISOLanguageName);
        
        if (info.sex != AthleteSex.Undefined) {
          writer.WritePropertyName("sex");
          writer.WriteValue((info.sex == AthleteSex.Female) ? "female" : "male");
        }

        // A NaN, zero or negative height is left out rather than sent.
        if (!float.IsNaN(info.heightCm) && info.heightCm > 0) {
          writer.WritePropertyName("height");
          writer.WriteValue(info.heightCm);
        }

        // The date is written as year-month-day, with month and day padded to two digits, so March
        // 7, 1985 gives "1985-3-7" → "1985-03-07". The year is not padded.
        if (info.dateOfBirth.HasValue) {
          DateTime dob = info.dateOfBirth.Value;
          writer.WritePropertyName("dateofbirth");
          writer.WriteValue(
            string.Format("{0}-{1}-{2}",
                          dob.Year,
                          dob.Month.ToString("00"),
                          dob.Day.ToString("00"))
          );
        }

        writer.WritePropertyName("units");
        writer.WriteValue(imperial ? "us" : "metric");

        // Unit values are the enum member names in lowercase.
        writer.WritePropertyName("units-distance");
        writer.WriteValue(info.preferences.DistanceUnits.ToString().ToLower());
        writer.WritePropertyName("units-elevation");
        writer.WriteValue(info.preferences.ElevationUnits.ToString().ToLower());
        writer.WritePropertyName("units-calorie");
        string energyUnit = info.preferences.EnergyUnits.ToString().ToLower();
        // The lowercased name "kilocalorie" is renamed "calorie", and every other energy unit is
        // passed through unchanged.
        if (energyUnit == "kilocalorie") energyUnit = "calorie"; 
        writer.WriteValue(energyUnit);
        writer.WritePropertyName("units-temperature");
        writer.WriteValue(info.preferences.TemperatureUnits.ToString().ToLower());
        writer.WritePropertyName("units-weight");
        writer.WriteValue(info.preferences.WeightUnits.ToString().ToLower());

        writer.WritePropertyName("week-start");
        // The week start is sent as the DayOfWeek number, from Sunday = 0 to Saturday = 6.
        writer.WriteValue((int)weekStart);

        writer.WriteEndObject();
      }

      /// <summary>
      /// Only writing is supported. Any attempt to deserialize this type throws.
      /// </summary>
      public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// The attribute makes the serializer call AthleteInfoDataSerializer instead of writing these
    /// fields directly.
    /// </summary>
    [JsonConverter(typeof(AthleteInfoDataSerializer))]
    private class AthleteInfoData {
      public AthleteSex sex;
      public float heightCm;
      public DateTime? dateOfBirth;
      public TimeZone timeZone;
      public ISystemPreferences preferences;

      public AthleteInfoData(AthleteSex sex, float heightCm, DateTime? dateOfBirth, ISystemPreferences preferences) {
        this.sex = sex;
        this.heightCm = heightCm;
        this.dateOfBirth = dateOfBirth;
        this.timeZone = TimeZone.CurrentTimeZone;
        this.preferences = preferences;
      }
    }


    class LoginData {
      public string email = "";
      public string password = "";

      public LoginData(string email, string password) {
        this.email = email;
        this.password = password;
      }
    }

    /// <summary>
    /// The login request is sent without a cookie. The password is handed to LoginInfo together
    /// with the response body.
    /// </summary>
    public static LoginInfo Login(string email, string password) {
      string url = baseUrl + "login";
      HttpWebRequest req = CreateJSONRequest(url, "POST", null, new LoginData(email, password));
      return new LoginInfo(ReadToEnd(req), password);
    }

    public static SignupInfo Signup(CultureInfo culture, string email, string fullname, string password, string licenseId) {
      string url = baseUrl + "athlete";
      HttpWebRequest req = CreateJSONRequest(url, "POST", null, new AthleteSignupData(culture, email, fullname, password, licenseId));
      return new SignupInfo(ReadToEnd(req));
    }

    /// <summary>
    /// Sends a PUT to athlete/{username} with the login cookie. The reply is read so the request
    /// completes, but its content is discarded.
    /// </summary>
    public static void SetAthleteProperties(LoginCookie cookie, string username, AthleteSex sex, float heightCm, DateTime? dateOfBirth, ISystemPreferences preferences) {
      AthleteInfoData data = new AthleteInfoData(sex, heightCm, dateOfBirth, preferences);
      string url = baseUrl + "athlete/" + username;
      HttpWebRequest req = CreateJSONRequest(url, "PUT", cookie, data);
      ReadToEnd(req);
    }
  }
}
