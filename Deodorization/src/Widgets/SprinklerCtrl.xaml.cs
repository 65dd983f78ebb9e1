/*
 * Dialog for sprinkler settings. On load it shows whether the sprinkler is open and splits the
 * stored run and gap durations into minute and second buttons. It also shows the start and end
 * times as hour and minute. Each button opens a NumKey pad. On OK, the edited part is recombined
 * with its sibling button's text into a seconds total or an hour:minute string, saved through
 * ConfigData, and pushed to CtrlManager. While open is checked, the four duration buttons are
 * disabled.
 */
using System;
using System.Windows;
using NortaRo;
using TtUI;

namespace Deodorization.Widgets {
    /// <summary>
    /// SprinklerCtrl.xaml 的交互逻辑
    /// </summary>
    public partial class SprinklerCtrl : Window {

        public SprinklerCtrl() {
            InitializeComponent();
            vClose.Click += (w, t) => {
                this.Close();
            };
            vTop.MouseLeftButtonDown += (w, t) => {
                DragMove();
            };

            this.Loaded += (w, t) => {
                // An exception at any step stops the remaining display updates and is swallowed,
                // leaving later controls at their markup defaults.
                try {
                    #region === 数据显示 ===
                    vOpen.IsChecked = CtrlManager.IsSprinklerOpen;
                    // A whole-second count such as 125 shows as 2 minutes here and 5 seconds on
                    // vRun.
                    vRunMinute.Content = CtrlManager.SprinklerRun / 60;
                    vRun.Content = CtrlManager.SprinklerRun % 60;
                    vGapMinute.Content = CtrlManager.SprinklerGap / 60;
                    vGap.Content = CtrlManager.SprinklerGap % 60;
                    // Duration editing is locked while the sprinkler is open; the open toggle
                    // below applies the same rule.
                    if(vOpen.IsChecked.Value) {
                        vRun.IsEnabled = false;
                        vRunMinute.IsEnabled = false;
                        vGap.IsEnabled = false;
                        vGapMinute.IsEnabled = false;
                    }
                    else {
                        vRun.IsEnabled = true;
                        vRunMinute.IsEnabled = true;
                        vGap.IsEnabled = true;
                        vGapMinute.IsEnabled = true;
                    }

                    vStartHour.Content = CtrlManager.SprinklerStart.ToString("hh");
                    vStartMinute.Content = CtrlManager.SprinklerStart.ToString("mm");
                    vEndHour.Content = CtrlManager.SprinklerEnd.ToString("hh");
                    vEndMinute.Content = CtrlManager.SprinklerEnd.ToString("mm");
                    #endregion
                }
                catch(Exception) { }
            };

            vRun.Click += (w, t) => {
                NumKey key = new NumKey();
                key.SetPlace(0);
                key.SetMin(0);
                // The seconds part is limited to 0–59 and the minutes part to 0–999, so the
                // largest run is 999 × 60 + 59 = 59999 seconds.
                key.SetMax(59);
                key.Ok += (s, e) => {
                    vRun.Content = e.ToString();

                    // Requires the minute button to already hold integer text. For example,
                    // minutes 3 and seconds 20 save as 200.
                    int second = int.Parse(vRunMinute.Content.ToString()) * 60 + int.Parse(vRun.Content.ToString());

                    //保存
                    PrilaNia.ConfigData.UpdateValue("SPRINKLER_RUN", second);
                    // Run, gap and open changes call ChangeSprinkler, while start and end changes
                    // call UpdateSprinkler.
                    CtrlManager.ChangeSprinkler();

                    //释放
                    key.Close();
                };
                // ShowDialog blocks until the OK handler closes the pad or the user dismisses it.
                key.ShowDialog();
            };

            vRunMinute.Click += (w, t) => {
                NumKey key = new NumKey();
                key.SetPlace(0);
                key.SetMin(0);
                key.SetMax(999);
                key.Ok += (s, e) => {
                    vRunMinute.Content = e.ToString();

                    // Same recombination as the seconds button, reading vRun for the seconds part.
                    int second = int.Parse(vRunMinute.Content.ToString()) * 60 + int.Parse(vRun.Content.ToString());

                    //保存
                    PrilaNia.ConfigData.UpdateValue("SPRINKLER_RUN", second);
                    CtrlManager.ChangeSprinkler();

                    //释放
                    key.Close();
                };
                key.ShowDialog();
            };

            vGap.Click += (w, t) => {
                NumKey key = new NumKey();
                key.SetPlace(0);
                key.SetMin(0);
                key.SetMax(59);
                key.Ok += (s, e) => {
                    vGap.Content = e.ToString();

                    // Gap seconds are combined the same way as run; for example, gap minutes 10
                    // and seconds 0 save as 600.
                    int second = int.Parse(vGapMinute.Content.ToString()) * 60 + int.Parse(vGap.Content.ToString());

                    //保存
                    PrilaNia.ConfigData.UpdateValue("SPRINKLER_GAP", second);
                    CtrlManager.ChangeSprinkler();

                    //释放
                    key.Close();
                };
                key.ShowDialog();
            };

            vGapMinute.Click += (w, t) => {
                NumKey key = new NumKey();
                key.SetPlace(0);
                key.SetMin(0);
                key.SetMax(999);
                key.Ok += (s, e) => {
                    vGapMinute.Content = e.ToString();

                    // Reads vGap's current seconds text, so it depends on the load step or an
                    // earlier edit having set it.
                    int second = int.Parse(vGapMinute.Content.ToString()) * 60 + int.Parse(vGap.Content.ToString());

                    //保存
                    PrilaNia.ConfigData.UpdateValue("SPRINKLER_GAP", second);
                    CtrlManager.ChangeSprinkler();

                    //释放
                    key.Close();
                };
                key.ShowDialog();
            };

            vOpen.Click += (w, t) => {
                try {
                    //保存
                    PrilaNia.ConfigData.UpdateValue("SPRINKLER_OPEN", vOpen.IsChecked.Value.ToString());
                    CtrlManager.ChangeSprinkler();

                    // The lock is applied after saving, so a save that throws skips it and the
                    // catch swallows the error.
                    if(vOpen.IsChecked.Value) {
                        vRun.IsEnabled = false;
                        vRunMinute.IsEnabled = false;
                        vGap.IsEnabled = false;
                        vGapMinute.IsEnabled = false;
                    }
                    else {
                        vRun.IsEnabled = true;
                        vRunMinute.IsEnabled = true;
                        vGap.IsEnabled = true;
                        vGapMinute.IsEnabled = true;
                    }
                }
                catch(Exception) { }
            };

            vStartHour.Click += (w, t) => {
                NumKey key = new NumKey();
                key.SetPlace(0);
                // Hours are limited to 0–23 and minutes (below) to 0–59.
                key.SetMax(23);
                key.SetMin(0);
                key.Ok += (s, e) => {
                    // The "00" format pads to two digits, so hour 7 with minute 30 is saved as
                    // "07:30".
                    vStartHour.Content = e.ToString("00");
                    string time = string.Format("{0}:{1}", vStartHour.Content.ToString(), vStartMinute.Content.ToString());
                    PrilaNia.ConfigData.UpdateValue("SPRINKLER_START", time);
                    CtrlManager.UpdateSprinkler();

                    //释放
                    key.Close();

                };
                key.ShowDialog();
            };

            vStartMinute.Click += (w, t) => {
                NumKey key = new NumKey();
                key.SetPlace(0);
                key.SetMax(59);
                key.SetMin(0);
                key.Ok += (s, e) => {
                    // The new minute is combined with the current start-hour button text.
                    vStartMinute.Content = e.ToString("00");

                    //保存
                    string time = string.Format("{0}:{1}", vStartHour.Content.ToString(), vStartMinute.Content.ToString());
                    PrilaNia.ConfigData.UpdateValue("SPRINKLER_START", time);
                    CtrlManager.UpdateSprinkler();

                    //释放
                    key.Close();
                };
                key.ShowDialog();
            };

            vEndHour.Click += (w, t) => {
                NumKey key = new NumKey();
                key.SetPlace(0);
                key.SetMax(23);
                key.SetMin(0);
                key.Ok += (s, e) => {
                    // End times are saved under their own key in the same hour:minute form as
                    // start times.
                    vEndHour.Content = e.ToString("00");

                    //保存
                    string time = string.Format("{0}:{1}", vEndHour.Content.ToString(), vEndMinute.Content.ToString());
                    PrilaNia.ConfigData.UpdateValue("SPRINKLER_END", time);
                    CtrlManager.UpdateSprinkler();

                    //释放
                    key.Close();
                };
                key.ShowDialog();
            };

            vEndMinute.Click += (w, t) => {
                NumKey key = new NumKey();
                key.SetPlace(0);
                key.SetMax(59);
                key.SetMin(0);
                key.Ok += (s, e) => {
                    // The minute is padded, for example 5 becomes "05", before it is combined with
                    // the end hour.
                    vEndMinute.Content = e.ToString("00");

                    //保存
                    string time = string.Format("{0}:{1}", vEndHour.Content.ToString(), vEndMinute.Content.ToString());
                    PrilaNia.ConfigData.UpdateValue("SPRINKLER_END", time);
                    // Like the start edits, this calls UpdateSprinkler rather than
                    // ChangeSprinkler.
                    CtrlManager.UpdateSprinkler();

                    //释放
                    key.Close();
                };
                key.ShowDialog();
            };
        }
    }
}
