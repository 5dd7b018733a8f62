// Stand-in of the weather site the weather provider plug-in asks: its location search
// (getForecast?query=...) and its forecast pages, served on 127.0.0.1 from the places
// and day values in places.txt, dated from today, in the markup the plug-in reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace WeatherSite
{
    public class Site
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<Place> places = new List<Place>();
        private Thread thread;

        public Site(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            ReadPlaces();
        }

        /// <summary>
        /// The site's address, without a final slash.
        /// </summary>
        public string BaseUrl { get; private set; }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private class Place
        {
            public string Name;
            public string Page;
            public string Unit;
            public SortedDictionary<int, string[]> Days = new SortedDictionary<int, string[]>();
        }

        private void ReadPlaces()
        {
            using (Stream stream = typeof(Site).Assembly.GetManifestResourceStream("WeatherSite.places.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    string[] f = line.Split(';');
                    Place place = places.Find(p => p.Name == f[0]);
                    if (place == null)
                    {
                        place = new Place { Name = f[0], Page = "/" + f[1] + ".html", Unit = f[2] };
                        places.Add(place);
                    }
                    place.Days[int.Parse(f[3])] = new string[] { f[4], f[5], f[6] };
                }
            }
        }

        private void Serve()
        {
            while (true)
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
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            Uri url = context.Request.Url;
            Console.WriteLine(context.Request.HttpMethod + " " + url.PathAndQuery);
            string html = null;
            if (url.AbsolutePath.EndsWith("/getForecast"))
            {
                html = Search(HttpUtility.ParseQueryString(url.Query)["query"] ?? "");
            }
            else
            {
                Place place = places.Find(p => p.Page == url.AbsolutePath);
                if (place != null)
                    html = ForecastPage(place);
            }

            HttpListenerResponse response = context.Response;
            if (html == null)
            {
                response.StatusCode = 404;
                html = "<html><body>Not found</body></html>";
            }
            byte[] body = Encoding.UTF8.GetBytes(html);
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        /// <summary>
        /// The places whose name holds the query: none, the one place's forecast page,
        /// or a list of links to the places' forecast pages.
        /// </summary>
        private string Search(string query)
        {
            string q = query.Trim().ToLowerInvariant();
            List<Place> found = places.FindAll(p => p.Name.ToLowerInvariant().Contains(q));
            if (found.Count == 1)
                return ForecastPage(found[0]);

            StringBuilder html = new StringBuilder("<html><head><title>Search results</title></head><body>\n");
            if (found.Count == 0)
            {
                html.Append("<p>No cities match your search for \"" + HttpUtility.HtmlEncode(query) + "\".</p>\n");
            }
            else
            {
                html.Append("<ul id=\"results\">\n");
                foreach (Place place in found)
                    html.Append("<li><a href=\"" + place.Page + "\">" + HttpUtility.HtmlEncode(place.Name) + "</a></li>\n");
                html.Append("</ul>\n");
            }
            return html.Append("</body></html>\n").ToString();
        }

        /// <summary>
        /// The forecast from today on, one block per day.
        /// </summary>
        private string ForecastPage(Place place)
        {
            StringBuilder html = new StringBuilder();
            html.Append("<html><head><title>" + HttpUtility.HtmlEncode(place.Name) + " Forecast</title></head><body>\n");
            html.Append("<h1>" + HttpUtility.HtmlEncode(place.Name) + "</h1>\n");
            html.Append("<div id=\"fct_days\">\n");
            foreach (KeyValuePair<int, string[]> day in place.Days)
            {
                DateTime date = DateTime.Today.AddDays(day.Key);
                html.Append("<div id=\"fct_day_" + day.Key + "\">\n");
                html.Append("<div class=\"fctDayDate\">" + date.ToString("dddd, MMMM d", CultureInfo.InvariantCulture) + "</div>\n");
                html.Append("<div class=\"fctHiLow\"><span class=\"hi\">" + day.Value[0] + "</span> | " + day.Value[1] + "&deg;" + place.Unit + "</div>\n");
                html.Append("<div class=\"fctDayConditions\">" + HttpUtility.HtmlEncode(day.Value[2]) + "</div>\n");
                html.Append("</div>\n");
            }
            html.Append("</div>\n<div id=\"fct_details\"></div>\n</body></html>\n");
            return html.ToString();
        }
    }
}
