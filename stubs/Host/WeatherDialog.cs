// Stand-in of the host program: its weather window (location, forecast, weather of an activity).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Measurement;
using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.Common.Visuals.Fitness;
using Button = ZoneFiveSoftware.Common.Visuals.Button;

namespace BrareTia
{
    /// <summary>
    /// The user types a location, the provider resolves it (and may rewrite it); the window shows the
    /// forecast for the coming days and the weather at the start of the chosen activity.
    /// The location is kept in the preferences.
    /// </summary>
    public class WeatherDialog : Form
    {
        /// <summary>
        /// The stub always asks each provider for five days, starting today.
        /// </summary>
        private const int forecastDays = 5;

        public WeatherDialog(IList<IWeatherProvider> providers, Preferences preferences, IActivity activity)
        {
            this.preferences = preferences;
            this.activity = activity;

            Text = "Weather";
            Size = new Size(560, 360);
            StartPosition = FormStartPosition.CenterParent;

            provider.DropDownStyle = ComboBoxStyle.DropDownList;
            provider.DisplayMember = "Name";
            provider.Width = 200;
            foreach (IWeatherProvider p in providers)
                provider.Items.Add(p);
            provider.SelectedIndex = 0;
            provider.SelectedIndexChanged += delegate { ShowWeather(); };

            location.Width = 200;
            location.Text = preferences.WeatherLocation;
            Button find = new Button();
            find.Text = "Find";
            find.Click += OnFind;
            Button refresh = new Button();
            refresh.Text = "Refresh";
            refresh.Click += delegate { ShowWeather(); };
            Button close = new Button();
            close.Text = "Close";
            close.Click += delegate { Close(); };

            FlowLayoutPanel top = new FlowLayoutPanel();
            top.Dock = DockStyle.Top;
            top.Height = 64;
            top.Controls.Add(new Label { Text = "Provider:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            top.Controls.Add(provider);
            top.SetFlowBreak(provider, true);
            top.Controls.Add(new Label { Text = "Location:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            top.Controls.Add(location);
            top.Controls.Add(find);
            top.Controls.Add(refresh);
            top.Controls.Add(close);

            forecast.Dock = DockStyle.Fill;
            forecast.RowSeparatorLines = true;
            forecast.Columns.Add(new TreeList.Column("Day", "Day", 120, StringAlignment.Near));
            forecast.Columns.Add(new TreeList.Column("High", "High", 70, StringAlignment.Far));
            forecast.Columns.Add(new TreeList.Column("Low", "Low", 70, StringAlignment.Far));
            forecast.Columns.Add(new TreeList.Column("Conditions", "Conditions", 240, StringAlignment.Near));

            activityWeather.Dock = DockStyle.Bottom;
            activityWeather.Height = 40;
            activityWeather.Padding = new Padding(6);

            Controls.Add(forecast);
            Controls.Add(activityWeather);
            Controls.Add(top);
            ShowWeather();
        }

        private IWeatherProvider Provider
        {
            get { return (IWeatherProvider)provider.SelectedItem; }
        }

        private void OnFind(object sender, EventArgs e)
        {
            string text = location.Text;
            if (Provider.ResolveLocation(ref text))
            {
                location.Text = text;
                preferences.WeatherLocation = text;
            }
            ShowWeather();
        }

        private void ShowWeather()
        {
            List<ForecastRow> rows = new List<ForecastRow>();
            for (int i = 0; i < forecastDays; i++)
            {
                DateTime day = DateTime.Today.AddDays(i);
                float high, low;
                WeatherConditions.Type conditions;
                string conditionsText;
                // The stub passes an empty string as the provider's second argument here, and null
                // as the last argument to GetWeatherInfo below.
                if (Provider.GetForecastInfo(location.Text, "", day, out high, out low, out conditions, out conditionsText))
                    rows.Add(new ForecastRow(day, TemperatureText(high), TemperatureText(low), conditionsText.Length > 0 ? conditionsText : conditions.ToString()));
                else
                    rows.Add(new ForecastRow(day, "", "", "no forecast"));
            }
            forecast.RowData = rows;

            if (activity == null)
            {
                activityWeather.Text = "No activity chosen.";
                return;
            }
            string start = activity.StartTime.ToLocalTime().ToString("g");
            IWeatherInfo info = Provider.GetWeatherInfo(location.Text, "", activity.StartTime, null);
            if (info == null)
                activityWeather.Text = "Weather at the activity's start (" + start + "): not known.";
            else
                activityWeather.Text = string.Format("Weather at the activity's start ({0}): {1}, {2}", start,
                    info.ConditionsText.Length > 0 ? info.ConditionsText : info.Conditions.ToString(), TemperatureText(info.TemperatureCelsius));
        }

        private static string TemperatureText(float celsius)
        {
            return float.IsNaN(celsius) ? "" : Temperature.ToString(celsius, Temperature.Units.Celsius, "N0u");
        }

        /// <summary>
        /// A row of the forecast list; the list shows the properties named by its columns.
        /// </summary>
        private class ForecastRow
        {
            public ForecastRow(DateTime day, string high, string low, string conditions)
            {
                Day = day.ToString("ddd d MMM");
                High = high;
                Low = low;
                Conditions = conditions;
            }

            public string Day { get; private set; }
            public string High { get; private set; }
            public string Low { get; private set; }
            public string Conditions { get; private set; }
        }

        private Preferences preferences;
        private IActivity activity;
        private ComboBox provider = new ComboBox();
        private TextBox location = new TextBox();
        private TreeList forecast = new TreeList();
        private Label activityWeather = new Label();
    }
}
