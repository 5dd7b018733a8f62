/*
 * These tests drive the weather provider plug-in end to end. The constructor starts a local
 * weather site on a free loopback port, points the plug-in at it through BRARETIA_WEATHER_URL, and
 * loads the plug-in assembly through a PluginHost, so the tests get the provider the way the host
 * does. Tests cover location resolution, forecast lookup, page parsing, the per-location data file
 * and option persistence, checking both returned values and the plug-in's ServerUrl. Forecast
 * lookups are polled until data arrives. Dialogs opened during resolution are answered by a
 * WinForms timer that ticks inside the dialog's modal message loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using BrareTia;
using Xunit;
using ZoneFiveSoftware.BrareTia.Weather.Wunderground;
using ZoneFiveSoftware.BrareTia.Weather.Wunderground.Database;
using ZoneFiveSoftware.Common.Visuals.Fitness;
using Cond = ZoneFiveSoftware.Common.Data.Fitness.WeatherConditions.Type;

namespace Tests
{
    /// <summary>
    /// The weather provider plug-in as the host loads it, against the stand-in weather site, started in-process.
    /// One collection: the plug-in keeps its state in Plugin.Instance.
    /// </summary>
    [Collection("Weather")]
    public class WeatherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own site on its
        /// own port.
        /// </summary>
        private readonly WeatherSite.Site site;
        private readonly Plugin plugin;
        private readonly IWeatherProvider provider;

        public WeatherTests()
        {
            site = new WeatherSite.Site(FreePort());
            site.Start();
            // The variable is set before Load, so anything the plug-in reads from it at load time
            // already sees this site's address.
            Environment.SetEnvironmentVariable("BRARETIA_WEATHER_URL", site.BaseUrl);
            PluginHost plugins = new PluginHost(new HostApplication());
            plugins.Load(typeof(Plugin).Assembly);
            // Read after Load; tests set and check ServerUrl on this instance directly.
            plugin = Plugin.Instance;
            // The first provider the host registered from the assembly.
            provider = plugins.WeatherProviders[0];
        }

        public void Dispose()
        {
            site.Stop();
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the listener is stopped right away so the
            // site can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private string SearchUrl(string query)
        {
            // The query is appended as given, so callers pass it already encoded.
            return site.BaseUrl + "/cgi-bin/findweather/getForecast?query=" + query;
        }

        /// <summary>Polls the provider until the background download has put the day in.</summary>
        private bool WaitForecast(DateTime day, out float high, out float low, out Cond cond, out string text)
        {
            // Makes up to 101 calls with 100 ms sleeps, about ten seconds in all, and returns the
            // last result, which is false if the day never appeared.
            for (int i = 0; ; i++)
            {
                bool ok = provider.GetForecastInfo("", "", day, out high, out low, out cond, out text);
                if (ok || i == 100)
                    return ok;
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void TypedLocationGivesTheSiteForecast()
        {
            // the search URL is the one the cache names its file after: "boston%2c+ma"
            string location = "boston, ma";
            Assert.True(provider.ResolveLocation(ref location));
            Assert.Equal("Boston, MA", location);
            // The comma becomes %2c and the space becomes +, matching the encoding the plug-in
            // builds from the typed text.
            Assert.Equal(SearchUrl("boston%2c+ma"), plugin.ServerUrl);

            float high, low; Cond cond; string text;
            Assert.True(WaitForecast(DateTime.Today.AddDays(1), out high, out low, out cond, out text));
            // The page gives 68 F, and (68 - 32) * 5 / 9 = 20.0 C, compared to one decimal.
            Assert.Equal(20.0, high, 1);    // 68 F
            Assert.Equal(11.1, low, 1);     // 52 F
            Assert.Equal(Cond.ChanceRain, cond);

            // A time on today's date yields a WeatherInfo built from today's forecast. A date 30
            // days back has no data and yields null.
            IWeatherInfo info = provider.GetWeatherInfo("", "", DateTime.Today.AddHours(7), null);
            Assert.Equal(23.9, info.TemperatureCelsius, 1);   // the day's high, 75 F
            Assert.Equal(Cond.PartClouds, info.Conditions);
            Assert.Null(provider.GetWeatherInfo("", "", DateTime.Today.AddDays(-30), null));
        }

        [Fact]
        public void BlankLocationClearsTheForecast()
        {
            // A non-empty URL is set first so that clearing it is observable.
            plugin.ServerUrl = SearchUrl("boston");
            string location = "  ";
            Assert.True(provider.ResolveLocation(ref location));
            Assert.Equal("", location);
            Assert.Equal("", plugin.ServerUrl);
            float high, low; Cond cond; string text;
            // On failure the out values are NaN and Unspecified rather than stale data.
            Assert.False(provider.GetForecastInfo("", "", DateTime.Today, out high, out low, out cond, out text));
            Assert.True(float.IsNaN(high));
            Assert.Equal(Cond.Unspecified, cond);
        }

        [Fact]
        public void SeveralMatchesAskTheUserToChoose()
        {
            string location = "Springfield", title = null;
            // The choice list is the form's second control. Index 1 picks the Massachusetts match,
            // and that match's page URL becomes ServerUrl.
            bool ok = AnswerDialog(() => provider.ResolveLocation(ref location), form =>
            {
                title = form.Text;
                ((ListBox)form.Controls[1]).SelectedIndex = 1;
                form.DialogResult = DialogResult.OK;
            });
            Assert.True(ok);
            Assert.Equal("Choose Location", title);
            Assert.Equal("Springfield, MA", location);
            Assert.Equal(site.BaseUrl + "/US/MA/Springfield.html", plugin.ServerUrl);

            location = "Springfield";
            // Cancelling returns false and leaves both the typed text and the earlier URL in
            // place.
            Assert.False(AnswerDialog(() => provider.ResolveLocation(ref location), form => form.DialogResult = DialogResult.Cancel));
            Assert.Equal("Springfield", location);
            Assert.Equal(site.BaseUrl + "/US/MA/Springfield.html", plugin.ServerUrl);
        }

        [Fact]
        public void UnknownLocationAndServerDownLeaveTheUrl()
        {
            plugin.ServerUrl = SearchUrl("boston");
            string location = "Atlantis", text = null;
            // The unknown-location message box is read, then closed so ResolveLocation can return.
            Assert.False(AnswerDialog(() => provider.ResolveLocation(ref location), form => { text = MessageText(form); form.Close(); }));
            Assert.StartsWith("Sorry, the location \"Atlantis\" was unable to be found.", text);
            // With the site down, the same call now fails at the network level. The message must
            // have its placeholder filled in.
            site.Stop();
            Assert.False(AnswerDialog(() => provider.ResolveLocation(ref location), form => { text = MessageText(form); form.Close(); }));
            Assert.StartsWith("The Weather Underground server could not be reached at this moment: ", text);
            Assert.DoesNotContain("{0}", text);
            Assert.Equal("Atlantis", location);
            Assert.Equal(SearchUrl("boston"), plugin.ServerUrl);
        }

        [Fact]
        public void PagesParseToDayForecasts()
        {
            // Fahrenheit page, six days from today
            IDictionary<DateTime, DayForecastInfo> days = WeatherService.FetchForecast(site.BaseUrl + "/US/MA/Boston.html");
            // The Boston page lists six days.
            Assert.Equal(6, days.Count);
            DayForecastInfo today = days[DateTime.Today];
            // 75 F becomes 23.89 C and 55 F becomes 12.78 C.
            Assert.Equal(23.89, today.HighCelsius, 2);
            Assert.Equal(12.78, today.LowCelsius, 2);
            Assert.Equal(Cond.PartClouds, today.Conditions);
            Assert.Equal("", today.ConditionsText);

            // Celsius page: values kept, negative low read
            days = WeatherService.FetchForecast(site.BaseUrl + "/global/stations/71623.html");
            // Values from a Celsius page are kept without conversion.
            Assert.Equal(21, days[DateTime.Today].HighCelsius, 2);
            Assert.Equal(12, days[DateTime.Today].LowCelsius, 2);
            Assert.Equal(-3, days[DateTime.Today.AddDays(4)].LowCelsius, 2);

            // a page without the forecast block gives nothing
            Assert.Empty(WeatherService.FetchForecast(SearchUrl("Atlantis")));

            // a day not named by its weekday, or without conditions, leaves the days after it
            Func<string, string, string> day = (label, conditions) => "<div id=\"fct_day_\"><div class=\"fctDayDate\">" + label
                + ", May 1</div><div class=\"fctHiLow\"><span>68</span> | 52&deg;F</div>" + conditions + "</div>";
            Func<int, string> weekday = n => DateTime.Today.AddDays(n).ToString("dddd", CultureInfo.InvariantCulture);
            // The page holds Tonight, then weekday +1 with Rain, weekday +2 with no conditions
            // block, and weekday +3 with Fog.
            string page = "<div id=\"fct_days\">" + day("Tonight", "<div class=\"fctDayConditions\">Clear</div>")
                + day(weekday(1), "<div class=\"fctDayConditions\">Rain</div>") + day(weekday(2), "")
                + day(weekday(3), "<div class=\"fctDayConditions\">Fog</div>") + "</div><div id=\"fct_details\">";
            // ProcessHtml is private and static, so it is reached by reflection and given the page
            // string directly.
            days = (IDictionary<DateTime, DayForecastInfo>)typeof(WeatherService).GetMethod("ProcessHtml", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { page });
            // Tonight is dropped, but the day without conditions neither stops the parse nor is
            // dropped, so the offsets come out as 1, 2, 3.
            Assert.Equal(new[] { 1, 2, 3 }, days.Keys.Select(d => (d - DateTime.Today).Days).OrderBy(n => n));
            Assert.Equal(Cond.Fog, days[DateTime.Today.AddDays(3)].Conditions);
        }

        /// <summary>
        /// Each row gives a page, a day offset from today, the expected condition and the leftover
        /// text. The leftover is the part of the condition words not consumed by the match, so
        /// "Rain and Snow" gives Snow with "Rain and".
        /// </summary>
        [Theory]
        [InlineData("/US/MA/Boston.html", 1, Cond.ChanceRain, "")]            // Chance of Rain
        [InlineData("/US/MA/Boston.html", 2, Cond.Rain, "")]
        [InlineData("/US/MA/Boston.html", 3, Cond.MostClouds, "")]            // Mostly Cloudy
        [InlineData("/US/MA/Boston.html", 5, Cond.ChanceThunder, "")]         // Chance of T-storms
        [InlineData("/US/IL/Springfield.html", 1, Cond.ScatterClouds, "")]    // Scattered Clouds
        [InlineData("/US/IL/Springfield.html", 2, Cond.Thunder, "storm")]     // Thunderstorm
        [InlineData("/US/IL/Springfield.html", 3, Cond.LightRain, "")]
        [InlineData("/US/IL/Springfield.html", 4, Cond.Overcast, "")]
        [InlineData("/US/IL/Springfield.html", 5, Cond.Clear, "Mostly")]      // Mostly Sunny
        [InlineData("/US/MA/Springfield.html", 0, Cond.Clouds, "")]           // Cloudy
        [InlineData("/US/MA/Springfield.html", 1, Cond.HeavyRain, "")]
        [InlineData("/US/MA/Springfield.html", 2, Cond.Fog, "")]
        [InlineData("/US/MA/Springfield.html", 5, Cond.Haze, "")]
        [InlineData("/global/stations/10382.html", 2, Cond.Snow, "Rain and")] // Rain and Snow
        public void ConditionWordsGiveConditions(string page, int day, Cond cond, string rest)
        {
            DayForecastInfo info = WeatherService.FetchForecast(site.BaseUrl + page)[DateTime.Today.AddDays(day)];
            Assert.Equal(cond, info.Conditions);
            Assert.Equal(rest, info.ConditionsText);
        }

        [Fact]
        public void LocationDataMergesAndKeepsDays()
        {
            // A unique temporary file keeps runs from sharing data.
            string file = Path.Combine(Path.GetTempPath(), "weather-" + Guid.NewGuid() + ".xml");
            DateTime today = DateTime.Today;
            try
            {
                // The constructor takes the low first and the high second, as the later reads
                // show. With 15 passed, the day 20 back is absent when the file is read, while the
                // day 10 back stays.
                LocationData.Write(file, new Dictionary<DateTime, DayForecastInfo>
                {
                    { today.AddDays(-20), new DayForecastInfo(1, 5, Cond.Fog, "") },
                    { today.AddDays(-10), new DayForecastInfo(float.NaN, 7, Cond.Unspecified, "Mostly") },
                    { today, new DayForecastInfo(2, 8, Cond.Rain, "") },
                }, 15);
                // Today is replaced by the newer values, tomorrow is added, and the older days
                // stay.
                LocationData.Write(file, new Dictionary<DateTime, DayForecastInfo>
                {
                    { today, new DayForecastInfo(3, 9, Cond.Clear, "x") },
                    { today.AddDays(1), new DayForecastInfo(4, 10, Cond.Snow, "") },
                }, 15);
                LocationData.Write(file, new Dictionary<DateTime, DayForecastInfo>(), 15);  // nothing new: file untouched

                IDictionary<DateTime, DayForecastInfo> read = LocationData.Read(file);
                // Keys come back in date order.
                Assert.Equal(new[] { today.AddDays(-10), today, today.AddDays(1) }, new List<DateTime>(read.Keys).ToArray());
                // A NaN low written to the file reads back as NaN.
                Assert.True(float.IsNaN(read[today.AddDays(-10)].LowCelsius));
                Assert.Equal(Cond.Unspecified, read[today.AddDays(-10)].Conditions);
                Assert.Equal("Mostly", read[today.AddDays(-10)].ConditionsText);
                Assert.Equal(9, read[today].HighCelsius);
                Assert.Equal(Cond.Clear, read[today].Conditions);
                Assert.Equal("x", read[today].ConditionsText);
                Assert.Equal(Cond.Snow, read[today.AddDays(1)].Conditions);
            }
            finally
            {
                File.Delete(file);
            }
            // A missing file reads as an empty dictionary, not an error.
            Assert.Empty(LocationData.Read(file));
        }

        [Fact]
        public void OptionsKeepTheLocation()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement node = doc.CreateElement("plugin");
            // With no location resolved in this test, WriteOptions adds no url attribute.
            plugin.WriteOptions(doc, node);
            Assert.False(node.HasAttribute("url"));

            node.SetAttribute("url", SearchUrl("Berlin"));
            // A fresh Plugin reads the options, yet the provider loaded by the host is what gets
            // polled, and it reports the Berlin forecast.
            Plugin restarted = new Plugin();
            restarted.ReadOptions(doc, new XmlNamespaceManager(doc.NameTable), node);
            Assert.Equal(SearchUrl("Berlin"), restarted.ServerUrl);
            float high, low; Cond cond; string text;
            Assert.True(WaitForecast(DateTime.Today, out high, out low, out cond, out text));
            Assert.Equal(18, high, 2);
            Assert.Equal(Cond.Overcast, cond);
        }

        /// <summary>
        /// Runs action; the first dialog it opens is handed to answer, which must close it.
        /// </summary>
        private static T AnswerDialog<T>(Func<T> action, Action<Form> answer)
        {
            // The count taken before the action lets a tick recognise a newly opened form.
            int before = System.Windows.Forms.Application.OpenForms.Count;
            bool answered = false;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                FormCollection forms = System.Windows.Forms.Application.OpenForms;
                // The Visible check defers answering until the dialog is shown. The flag makes
                // sure only the first dialog is answered.
                if (!answered && forms.Count > before && forms[forms.Count - 1].Visible)
                {
                    answered = true;
                    answer(forms[forms.Count - 1]);
                }
            };
            timer.Start();
            try
            {
                // The action blocks in the dialog's modal loop, and the timer ticks run on that
                // loop.
                T ret = action();
                Assert.True(answered, "no dialog was shown");
                return ret;
            }
            finally
            {
                // Disposing stops the timer even if the action or the assertion throws.
                timer.Dispose();
            }
        }

        /// <summary>The text of Mono's message box form.</summary>
        private static string MessageText(Form form)
        {
            // The text is read from the private msgbox_text field by reflection.
            return (string)form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
        }
    }
}
