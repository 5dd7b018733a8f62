// Stand-in of the braretia.mobi online sync service: the REST API the online sync plug-in calls
// (sign-up, sign-in, athlete, fitnessActivities, metrics, userNotes, gear), on 127.0.0.1, in memory.
// A new account gets a trial of TrialDays days; once it has run out, sign-in reports read-only and
// every write is refused (403).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyncService
{
    /// <summary>
    /// The stub keeps all its data in memory: accounts, sessions, items, photos, metrics and notes
    /// last only while the process runs. Requests are served one at a time on a single background
    /// thread.
    /// </summary>
    public class SyncServer : IDisposable
    {
        /// <summary>
        /// Each account made by sign-up gets this fixed trial length; only AddAccount can set
        /// another end.
        /// </summary>
        public const int TrialDays = 30;
        public const string SessionName = "BRARETIASESS";

        static readonly string[] metricNames = { "weight", "bodyFat", "restingHeartrate", "maximumHeartrate" };

        class Item
        {
            public long Id;
            public JObject Data;
            public DateTime Created;
            public DateTime Changed;
        }

        class Note
        {
            public string Text;
            public DateTime Changed;
        }

        class Account
        {
            public long Uid;
            public string Email;
            public string Password;
            public string Name;
            public string Username;
            public string LicenseId;
            public string Language;
            public DateTime TrialEnds;
            public string DefaultPrivacy = "private";
            public JObject Properties = new JObject();
            public Dictionary<long, Item> Activities = new Dictionary<long, Item>();
            public Dictionary<long, DateTime> DeletedActivities = new Dictionary<long, DateTime>();
            public Dictionary<long, Item> Gear = new Dictionary<long, Item>();
            public Dictionary<long, DateTime> DeletedGear = new Dictionary<long, DateTime>();
            public Dictionary<long, byte[]> Photos = new Dictionary<long, byte[]>();
            public Dictionary<long, int> PhotoVersions = new Dictionary<long, int>();
            public Dictionary<string, SortedDictionary<DateTime, double>> Metrics = new Dictionary<string, SortedDictionary<DateTime, double>>();
            public SortedDictionary<DateTime, Note> Notes = new SortedDictionary<DateTime, Note>();

            public bool ReadOnly
            {
                get { return DateTime.UtcNow >= TrialEnds; }
            }
        }

        class HttpError : Exception
        {
            public int Status;

            public HttpError(int status, string message) : base(message)
            {
                Status = status;
            }
        }

        readonly HttpListener listener = new HttpListener();
        readonly object sync = new object();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sign-in adds a session, and nothing here removes one. A session id therefore stays valid
        /// until the process ends.
        /// </summary>
        readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
        long nextId = 1000;
        DateTime lastStamp = DateTime.MinValue;
        Thread thread;

        public SyncServer(int port)
        {
            // The stub listens only on the loopback address, on the port it is given.
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
        }

        /// <summary>
        /// Root of the API, ending with '/'.
        /// </summary>
        public string BaseUrl { get; private set; }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Run) { IsBackground = true, Name = "SyncServer" };
            thread.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// An account whose trial ends at the given time (for tests: e.g. one already expired).
        /// </summary>
        public void AddAccount(string email, string name, string password, DateTime trialEndsUtc)
        {
            lock (sync)
            {
                CreateAccount(email, name, password, "", "en", trialEndsUtc);
            }
        }

        void Run()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status = 200;
            string contentType = "application/json; charset=utf-8";
            byte[] output;
            try
            {
                string body;
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                object result;
                lock (sync)
                {
                    result = Dispatch(request, body);
                }
                if (result is byte[])
                {
                    output = (byte[])result;
                    contentType = "image/jpeg";
                }
                else
                {
                    output = Encoding.UTF8.GetBytes(((JToken)result).ToString(Formatting.None));
                }
            }
            catch (HttpError e)
            {
                status = e.Status;
                output = Encoding.UTF8.GetBytes(new JObject(new JProperty("status", "error"), new JProperty("message", e.Message)).ToString(Formatting.None));
            }
            catch (Exception e)
            {
                status = 400;
                output = Encoding.UTF8.GetBytes(new JObject(new JProperty("status", "error"), new JProperty("message", e.Message)).ToString(Formatting.None));
            }
            Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.PathAndQuery, status);
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = output.Length;
            response.OutputStream.Write(output, 0, output.Length);
            response.OutputStream.Close();
        }

        object Dispatch(HttpListenerRequest request, string body)
        {
            string method = request.HttpMethod;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            string resource = path[0];

            if (resource == "login" && method == "POST")
                return Login(Parse(body));
            if (resource == "athlete" && path.Length == 1 && method == "POST")
                return Signup(Parse(body));
            if (resource == "gear" && path.Length == 4 && path[2] == "photo" && method == "GET")
                return GetPhoto(ParseId(path[1]), path[3]);

            Account account = SignedInAccount(request);
            if (method != "GET" && account.ReadOnly)
                throw new HttpError(403, "The trial has run out: this account is read-only.");

            switch (resource)
            {
                case "athlete":
                    if (path.Length == 2 && method == "PUT")
                        return SetAthleteProperties(account, path[1], Parse(body));
                    break;
                case "fitnessActivities":
                    return Items(account, request, method, path, body, "fitnessActivities", account.Activities, account.DeletedActivities);
                case "gear":
                    if (path.Length == 3 && path[2] == "photo" && method == "PUT")
                        return SetPhoto(account, ParseId(path[1]), Parse(body));
                    return Items(account, request, method, path, body, "gear", account.Gear, account.DeletedGear);
                case "metrics":
                    if (method == "GET")
                        return GetMetrics(account);
                    if (method == "POST")
                        return UpdateMetrics(account, Parse(body));
                    break;
                case "userNotes":
                    if (method == "GET")
                        return GetNotes(account, request);
                    if (method == "POST")
                        return UpdateNotes(account, ParseToken(body));
                    break;
            }
            throw new HttpError(404, "Not found: " + method + " " + request.Url.AbsolutePath);
        }

        #region Accounts

        Account CreateAccount(string email, string name, string password, string licenseId, string language, DateTime trialEnds)
        {
            Account account = new Account();
            account.Uid = ++nextId;
            account.Email = email;
            account.Name = name;
            account.Password = password;
            account.LicenseId = licenseId;
            account.Language = language;
            account.TrialEnds = trialEnds;
            string username = email.Split('@')[0].ToLowerInvariant();
            if (accounts.Values.Any(a => a.Username == username))
                username += account.Uid;
            account.Username = username;
            foreach (string metric in metricNames)
                account.Metrics[metric] = new SortedDictionary<DateTime, double>();
            accounts[email] = account;
            return account;
        }

        JToken Signup(JObject data)
        {
            string email = (string)data["email"] ?? "";
            string password = (string)data["password"] ?? "";
            if (email.Length == 0 || password.Length == 0)
                return SignupError("invalid", "An email address and a password are needed.");
            if (accounts.ContainsKey(email))
                return SignupError("email_exists", "An account with this email address already exists.");
            CreateAccount(email, (string)data["name"] ?? "", password, (string)data["license_id"] ?? "",
                          (string)data["language"] ?? "", DateTime.UtcNow.AddDays(TrialDays));
            return new JObject(new JProperty("status", "ok"), new JProperty("trial_days", TrialDays));
        }

        static JToken SignupError(string type, string message)
        {
            return new JObject(new JProperty("status", "error"), new JProperty("error_type", type), new JProperty("message", message));
        }

        JToken Login(JObject data)
        {
            Account account;
            if (!accounts.TryGetValue((string)data["email"] ?? "", out account) || account.Password != (string)data["password"])
                throw new HttpError(401, "Wrong email address or password.");
            string sessid = Guid.NewGuid().ToString("N");
            sessions[sessid] = account;
            return new JObject(
                new JProperty("uid", account.Uid.ToString(CultureInfo.InvariantCulture)),
                new JProperty("email", account.Email),
                new JProperty("session_name", SessionName),
                new JProperty("sessid", sessid),
                new JProperty("read_only", account.ReadOnly),
                new JProperty("picture", null),
                new JProperty("full_name", account.Name),
                new JProperty("username", account.Username),
                new JProperty("default_privacy", account.DefaultPrivacy));
        }

        Account SignedInAccount(HttpListenerRequest request)
        {
            Cookie cookie = request.Cookies[SessionName];
            Account account;
            if (cookie == null || !sessions.TryGetValue(cookie.Value, out account))
                throw new HttpError(401, "Not signed in.");
            return account;
        }

        JToken SetAthleteProperties(Account account, string username, JObject data)
        {
            if (username != account.Username)
                throw new HttpError(403, "Not this account's athlete.");
            account.Properties.Merge(data);
            return new JObject(new JProperty("status", "ok"));
        }

        #endregion

        #region Activities and gear

        object Items(Account account, HttpListenerRequest request, string method, string[] path, string body,
                     string resource, Dictionary<long, Item> items, Dictionary<long, DateTime> deleted)
        {
            if (path.Length == 1)
            {
                if (method == "GET")
                    return ListItems(request, resource, items, deleted);
                if (method == "POST")
                {
                    Item item = new Item { Id = ++nextId, Data = Parse(body) };
                    item.Created = item.Changed = Stamp();
                    items[item.Id] = item;
                    return new JObject(new JProperty("uris", new JArray(Uri(resource, item.Id))));
                }
            }
            else if (path.Length == 2)
            {
                long id = ParseId(path[1]);
                Item item;
                if (!items.TryGetValue(id, out item))
                    throw new HttpError(404, "No such item: " + id);
                switch (method)
                {
                    case "GET":
                        JObject data = (JObject)item.Data.DeepClone();
                        if (resource == "gear")
                        {
                            data["id"] = item.Id;
                            data["photoUrl"] = account.Photos.ContainsKey(id) ? Uri("gear", id) + "/photo/" + account.PhotoVersions[id] : "";
                        }
                        return data;
                    case "PUT":
                        item.Data = Parse(body);
                        item.Changed = Stamp();
                        return new JObject(new JProperty("status", "ok"));
                    case "DELETE":
                        items.Remove(id);
                        deleted[id] = Stamp();
                        if (resource == "gear")
                            account.Photos.Remove(id);
                        return new JObject(new JProperty("status", "ok"));
                }
            }
            throw new HttpError(404, "Not found: " + method + " " + request.Url.AbsolutePath);
        }

        JToken ListItems(HttpListenerRequest request, string resource, Dictionary<long, Item> items, Dictionary<long, DateTime> deleted)
        {
            DateTime after = ModifiedAfter(request);
            List<Item> changed = items.Values.Where(i => i.Changed > after).OrderBy(i => i.Changed).ToList();
            JArray list = new JArray();
            foreach (Item item in Page(request, changed))
            {
                JObject info = new JObject();
                if (resource == "gear")
                {
                    info["id"] = item.Id;
                    info["guid"] = (string)item.Data["guid"] ?? "";
                }
                else
                {
                    info["start_time"] = item.Data["start_time"];
                    info["type"] = item.Data["type"];
                }
                info["name"] = (string)item.Data["name"] ?? "";
                info["created"] = Iso(item.Created);
                info["changed"] = Iso(item.Changed);
                info["uri"] = Uri(resource, item.Id);
                list.Add(info);
            }
            return new JObject(
                new JProperty("size", changed.Count),
                new JProperty("items", list),
                new JProperty("deleted", new JArray(deleted.Where(d => d.Value > after).Select(d => Uri(resource, d.Key)))));
        }

        JToken SetPhoto(Account account, long id, JObject data)
        {
            Item item;
            if (!account.Gear.TryGetValue(id, out item))
                throw new HttpError(404, "No such item: " + id);
            string photo = (string)data["photo"];
            if (photo == null)
            {
                account.Photos.Remove(id);
            }
            else
            {
                account.Photos[id] = Convert.FromBase64String(photo);
                int version;
                account.PhotoVersions.TryGetValue(id, out version);
                account.PhotoVersions[id] = version + 1;
            }
            item.Changed = Stamp();
            return new JObject(new JProperty("status", "ok"));
        }

        object GetPhoto(long id, string version)
        {
            foreach (Account account in accounts.Values)
            {
                if (account.Photos.ContainsKey(id) && account.PhotoVersions[id].ToString(CultureInfo.InvariantCulture) == version)
                    return account.Photos[id];
            }
            throw new HttpError(404, "No such photo.");
        }

        #endregion

        #region Metrics and notes

        JToken GetMetrics(Account account)
        {
            JObject result = new JObject();
            foreach (KeyValuePair<string, SortedDictionary<DateTime, double>> metric in account.Metrics)
            {
                result[metric.Key] = new JArray(metric.Value.Select(v => new JArray(Iso(v.Key), v.Value)));
            }
            return result;
        }

        JToken UpdateMetrics(Account account, JObject data)
        {
            foreach (KeyValuePair<string, JToken> metric in data)
            {
                SortedDictionary<DateTime, double> values;
                if (!account.Metrics.TryGetValue(metric.Key, out values))
                    account.Metrics[metric.Key] = values = new SortedDictionary<DateTime, double>();
                foreach (JArray entry in (JArray)metric.Value)
                {
                    DateTime date = ParseDate((string)entry[0]);
                    if (entry[1].Type == JTokenType.Null)
                        values.Remove(date);
                    else
                        values[date] = (double)entry[1];
                }
            }
            return new JObject(new JProperty("status", "ok"));
        }

        JToken GetNotes(Account account, HttpListenerRequest request)
        {
            DateTime after = ModifiedAfter(request);
            List<KeyValuePair<DateTime, Note>> changed = account.Notes.Where(n => n.Value.Changed > after).OrderBy(n => n.Value.Changed).ToList();
            JArray list = new JArray();
            foreach (KeyValuePair<DateTime, Note> note in Page(request, changed))
            {
                list.Add(new JObject(
                    new JProperty("date", note.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    new JProperty("changed", Iso(note.Value.Changed)),
                    new JProperty("text", note.Value.Text)));
            }
            return new JObject(new JProperty("size", changed.Count), new JProperty("items", list));
        }

        JToken UpdateNotes(Account account, JToken data)
        {
            foreach (JObject entry in (JArray)data)
            {
                DateTime date = DateTime.ParseExact((string)entry["date"], "dd-MM-yyyy", CultureInfo.InvariantCulture);
                // An empty text deletes the note; it is listed with its empty text.
                account.Notes[date] = new Note { Text = (string)entry["text"] ?? "", Changed = Stamp() };
            }
            return new JObject(new JProperty("status", "ok"));
        }

        #endregion

        #region Helpers

        string Uri(string resource, long id)
        {
            return BaseUrl + resource + "/" + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The current time, later than any time handed out before, so that changes keep their order.
        /// </summary>
        DateTime Stamp()
        {
            DateTime now = DateTime.UtcNow;
            if (now <= lastStamp)
                now = lastStamp.AddTicks(1);
            lastStamp = now;
            return now;
        }

        static string Iso(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
        }

        static DateTime ParseDate(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        // The page the request asks for (page and pageSize), of items sorted by change.
        static IEnumerable<T> Page<T>(HttpListenerRequest request, List<T> changed)
        {
            int pageSize = int.Parse(request.QueryString["pageSize"], CultureInfo.InvariantCulture);
            int page = int.Parse(request.QueryString["page"], CultureInfo.InvariantCulture);
            return changed.Skip(page * pageSize).Take(pageSize);
        }

        static DateTime ModifiedAfter(HttpListenerRequest request)
        {
            string text = request.QueryString["modifiedAfter"];
            return text == null ? DateTime.MinValue : ParseDate(text);
        }

        static long ParseId(string text)
        {
            long id;
            if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id))
                throw new HttpError(404, "No such item: " + text);
            return id;
        }

        /// <summary>
        /// Reads a request body, keeping date strings as they were sent.
        /// </summary>
        static JObject Parse(string body)
        {
            return (JObject)ParseToken(body);
        }

        static JToken ParseToken(string body)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        #endregion
    }
}
