/*
 * Reads the sign-in response JSON. uid, email, session_name and sessid are required, and the last
 * two form the session cookie; the other keys are optional and keep their defaults when absent.
 * The password is not in the response, so the caller's value is stored as given.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service {
  /// <summary>
  /// The account a sign in returns.
  /// </summary>
  class LoginInfo {
    public string Uid;
    public string Email;
    public string Password;
    public RemoteService.LoginCookie Cookie;
    public bool ReadOnly;
    public string Picture;
    public string FullName;
    public string Username;
    public RemoteService.Privacy DefaultPrivacy = RemoteService.Privacy.Default;

    public LoginInfo(string json, string password) {
      var t = JObject.Parse(json);
      this.Uid = t["uid"].ToString();
      this.Email = t["email"].ToString();
      this.Password = password;
      this.Cookie = new RemoteService.LoginCookie(t["session_name"].ToString(), t["sessid"].ToString());

      JToken value;
      if (t.TryGetValue("read_only", out value))
        this.ReadOnly = (bool)value;
      // A JSON null picture leaves Picture null.
      if (t.TryGetValue("picture", out value) && value.Type != JTokenType.Null)
        this.Picture = value.ToString();
      if (t.TryGetValue("full_name", out value))
        this.FullName = value.ToString();
      if (t.TryGetValue("username", out value))
        this.Username = value.ToString();
      // The name is matched to a Privacy member ignoring case, e.g. "friends" gives
      // Privacy.Friends; an unknown name throws ArgumentException.
      if (t.TryGetValue("default_privacy", out value))
        this.DefaultPrivacy = (RemoteService.Privacy)Enum.Parse(typeof(RemoteService.Privacy), value.ToString(), true);
    }
  }
}
