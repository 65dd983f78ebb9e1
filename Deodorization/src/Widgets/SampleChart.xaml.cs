/*
 * Charts one hour of stored samples: four NH3 readings as separate series plus a 0/1 blowing
 * state. The hour and date pickers select the window, the previous and next buttons step it by an
 * hour across midnight, and each change rebuilds every series through loadData. A flag stops the
 * pickers' change events from reloading while the code itself is moving them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PrilaNia;
using PrilaNia.Models;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Helpers;
using Newtonsoft.Json;

namespace Deodorization.Widgets
{
    /// <summary>
    /// SampleChart.xaml 的交互逻辑
    /// </summary>
    public partial class SampleChart : Window
    {
        /// <summary>
        /// False during initial setup and while previous or next change hour and date together, so
        /// those changes do not each trigger loadData; every such path then calls loadData once
        /// itself.
        /// </summary>
        private bool mCanLoad;
        public SampleChart()
        {
            InitializeComponent();
            vTop.MouseLeftButtonDown += (w, t) => { DragMove(); };
            vClose.Click += (w, t) => { Close(); };
            this.Loaded += (w, t) => 
            {
                for (int i = 0; i < 24; i++)
                {
                    vHour.Items.Add(string.Format("{0}点", i));
                }
                // These assignments fire the change handlers, but mCanLoad is still false, so only
                // the explicit loadData below runs.
                vHour.SelectedIndex = DateTime.Now.Hour;
                vDate.SelectedDate = DateTime.Now.Date;
                loadData();
                mCanLoad = true;
            };

            vDate.SelectedDateChanged += (w, t) => 
            {
                if (mCanLoad)
                {
                    loadData();
                }
            };
            vHour.SelectionChanged += (w, t) => 
            {
                if (mCanLoad)
                {
                    loadData();
                }
            };

            vPre.Click += (w, t) => 
            {
                mCanLoad = false;
                // Wraps across midnight, so going back from hour 0 gives hour 23 of the previous
                // day.
                if(vHour.SelectedIndex == 0)
                {
                    vHour.SelectedIndex = 23;
                    vDate.SelectedDate = vDate.SelectedDate.Value.AddDays(-1);
                }
                else
                {
                    vHour.SelectedIndex = vHour.SelectedIndex - 1;
                }
                loadData();
                mCanLoad = true;
            };

            vNext.Click += (w, t) =>
            {
                mCanLoad = false;
                if (vHour.SelectedIndex == 23)
                {
                    vHour.SelectedIndex = 0;
                    vDate.SelectedDate = vDate.SelectedDate.Value.AddDays(1);
                }
                else
                {
                    vHour.SelectedIndex = vHour.SelectedIndex + 1;
                }
                loadData();
                mCanLoad = true;
            };
        }

        private void loadData()
        {
            try
            {
                var vValue = vHour.SelectedIndex;
                // Hour index 14 gives a window from 14:00 to 15:00 of the selected day. If no date
                // is selected, Value throws and the outer catch shows the toast.
                var vStart = vDate.SelectedDate.Value.AddHours(vValue);
                var vEnd = vStart.AddHours(1);
                // Axis values are DateTime ticks, so the formatter turns them back into times, and
                // a value outside DateTime's range yields an empty label.
                vX.LabelFormatter = value =>
                {
                    try
                    {
                        var d = new DateTime((long)value);
                        return d.ToString("HH:mm:ss");
                    }
                    catch
                    {
                        return string.Empty;
                    }
                };
                // A step of five minutes in ticks gives twelve separators across the one-hour
                // axis.
                vX.Separator.Step = TimeSpan.FromMinutes(5).Ticks;
                vX.MinValue = vStart.Ticks;
                vX.MaxValue = vEnd.Ticks;
                var samples = SampleData.GetList(vStart, vEnd);
                var v0 = new ChartValues<DateTimePoint>();
                var v1 = new ChartValues<DateTimePoint>();
                var v2 = new ChartValues<DateTimePoint>();
                var v3 = new ChartValues<DateTimePoint>();
                var vD = new ChartValues<DateTimePoint>();
                foreach (var item in samples)
                {
                    // A sample that fails to parse, or whose Created value does not convert, is
                    // skipped, and the remaining samples are still plotted.
                    try
                    {
                        var vJson = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(item.Data);
                        // A missing or null key becomes -1, and that reading is then left out of
                        // its series.
                        var nh3One = vJson?.Value<double?>("NH3One") ?? -1;
                        var nh3Two = vJson?.Value<double?>("NH3Two") ?? -1;
                        var nh3Three = vJson?.Value<double?>("NH3Three") ?? -1;
                        var nh3Four = vJson?.Value<double?>("NH3Four") ?? -1;
                        var isBlowing = vJson?.Value<bool?>("IsBlowing") ?? false;
                        var vDateTime = Convert.ToDateTime(item.Created);
                        if (nh3One != -1)
                        {
                            v0.Add(new DateTimePoint(vDateTime, nh3One));
                        }
                        if (nh3Two != -1)
                        {
                            v1.Add(new DateTimePoint(vDateTime, nh3Two));
                        }
                        if (nh3Three != -1)
                        {
                            v2.Add(new DateTimePoint(vDateTime, nh3Three));
                        }
                        if (nh3Four != -1)
                        {
                            v3.Add(new DateTimePoint(vDateTime, nh3Four));
                        }
                        // The blowing series gets a point for every parsed sample, 1 while blowing
                        // and 0 otherwise, even when no NH3 values are present.
                        vD.Add(new DateTimePoint(vDateTime, isBlowing ? 1 : 0));
                    }
                    catch
                    {
                    }
                }
                // Each series is replaced as a whole rather than appended to, so data from the
                // previous hour never remains.
                vN0.Values = v0;
                vN1.Values = v1;
                vN2.Values = v2;
                vN3.Values = v3;
                vT.Values = vD;
            }
            catch (Exception)
            {
                // The chart keeps the series it already had; only the toast reports the failure.
                TtUI.Toast.Show("查询失败");
            }
        }
    }
}
