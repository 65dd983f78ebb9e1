/*
 * Edits one day period in a dialog. The constructor fills eight text boxes, either from a given
 * period or from defaults, and every text change rebuilds a preview of the effective values. The
 * preview scales the values by the multiplier for StageManager.PigCount only while
 * StageManager.IsEnabled is true; otherwise it shows the raw numbers. OK checks the times and
 * numbers, stores a new DayPeriod in Result and closes. Any other way of closing leaves Result
 * null, and the caller reads it after ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NortaRo;
using TtUI;
using ZXing;
using ZXing.Common;

namespace Deodorization.Widgets
{
    public partial class DayPeriodEditWin : Window
    {
        /// <summary>
        /// Stays null unless vOk_Click passes every check, so a null after ShowDialog means the
        /// edit was cancelled.
        /// </summary>
        public DayPeriod Result { get; private set; }
        private DayPeriod mSource;

        public DayPeriodEditWin(DayPeriod source)
        {
            InitializeComponent();
            mSource = source;
            // For a new period (source is null) the fields are filled with defaults that pass the
            // vOk_Click checks.
            if (source != null)
            {
                vName.Text = source.Name ?? "";
                // A missing Start or End falls back to the same 08:00 and 16:00 used for a new
                // period.
                vStart.Text = source.Start ?? "08:00";
                vEnd.Text = source.End ?? "16:00";
                vBlowingTime.Text = source.BlowingTime.ToString();
                vBlowingGap.Text = source.BlowingGap.ToString();
                vDosingTop.Text = source.DosingTop.ToString();
                vSprinklerRun.Text = source.SprinklerRun.ToString();
                vSprinklerGap.Text = source.SprinklerGap.ToString();
            }
            else
            {
                vName.Text = "";
                vStart.Text = "08:00";
                vEnd.Text = "16:00";
                vBlowingTime.Text = "5";
                vBlowingGap.Text = "3";
                vDosingTop.Text = "10";
                vSprinklerRun.Text = "60";
                vSprinklerGap.Text = "60";
            }

            // The handlers are attached only after the fields are filled, so filling them does not
            // rebuild the preview once per field.
            foreach (var t in new TextBox[] { vName, vStart, vEnd, vBlowingTime, vBlowingGap, vDosingTop, vSprinklerRun, vSprinklerGap })
                t.TextChanged += (s, e) => UpdatePreview();
            // This single call builds the preview for the initial values.
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // These fallbacks are only for the preview; vOk_Click rejects unparsable values
            // instead.
            int bt; if (!int.TryParse(vBlowingTime.Text, out bt)) bt = 5;
            int bg; if (!int.TryParse(vBlowingGap.Text, out bg)) bg = 3;
            int dt; if (!int.TryParse(vDosingTop.Text, out dt)) dt = 10;
            int sr; if (!int.TryParse(vSprinklerRun.Text, out sr)) sr = 0;
            int sg; if (!int.TryParse(vSprinklerGap.Text, out sg)) sg = 0;

            bool stageEnabled = StageManager.IsEnabled;
            // When stages are off, the StageCalculator calls are skipped entirely, so the preview
            // shows the typed numbers unchanged.
            double mult = stageEnabled ? StageCalculator.GetMultiplier(StageManager.PigCount) : 1.0;
            int blowingTime = stageEnabled ? StageCalculator.GetActualBlowingTime(bt, mult) : bt;
            int blowingGap = stageEnabled ? StageCalculator.GetActualBlowingGap(bg, mult) : bg;
            int dosingTop = stageEnabled ? StageCalculator.GetActualDosingTop(dt, mult) : dt;
            int sprinklerRun = stageEnabled ? StageCalculator.GetActualSprinklerRun(sr, mult) : sr;
            int sprinklerGap = stageEnabled ? StageCalculator.GetActualSprinklerGap(sg, mult) : sg;

            // The first placeholder names the mode: stage multiplier when stages are on, absolute
            // values when they are off.
            vPreviewText.Text = string.Format("生效（{0}）：开机 {1} min / 间隔 {2} min / 加药 {3} s / 喷淋 {4}s·{5}s",
                stageEnabled ? "阶段倍率" : "绝对值", blowingTime, blowingGap, dosingTop, sprinklerRun, sprinklerGap);
        }

        /// <summary>
        /// The range check below is what enforces HH:mm; normalized uses ParseMinutes on the whole
        /// text, and any part after a second colon is ignored.
        /// </summary>
        private bool TryParseTime(string text, out string normalized)
        {
            normalized = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // This is computed before the range check but used only when that check passes.
            int m = DayPeriod.ParseMinutes(text.Trim());
            // 还原成 HH:mm，非法则放弃
            string[] parts = text.Trim().Split(':');
            // Text without a colon, such as 0800, splits into one part and is rejected.
            if (parts.Length < 2) return false;
            int h; if (!int.TryParse(parts[0], out h) || h < 0 || h > 23) return false;
            int mm; if (!int.TryParse(parts[1], out mm) || mm < 0 || mm > 59) return false;
            normalized = DayPeriod.FormatMinutes(m);
            return true;
        }

        private void vOk_Click(object sender, RoutedEventArgs e)
        {
            // Start is checked before End, so only the first bad field is reported. The two times
            // are not compared here, so equal or wrapping times pass.
            string start; if (!TryParseTime(vStart.Text, out start)) { Toast.Show("开始时间格式应为 HH:mm"); return; }
            string end; if (!TryParseTime(vEnd.Text, out end)) { Toast.Show("结束时间格式应为 HH:mm"); return; }

            // Blowing and dosing must be at least 1, but the sprinkler values may be 0.
            int bt; if (!int.TryParse(vBlowingTime.Text, out bt) || bt < 1) { Toast.Show("开机时长须 ≥1 分钟"); return; }
            int bg; if (!int.TryParse(vBlowingGap.Text, out bg) || bg < 1) { Toast.Show("间隔时长须 ≥1 分钟"); return; }
            int dt; if (!int.TryParse(vDosingTop.Text, out dt) || dt < 1) { Toast.Show("加药时长须 ≥1 秒"); return; }
            int sr; if (!int.TryParse(vSprinklerRun.Text, out sr) || sr < 0) { Toast.Show("喷淋运行时长不能为负"); return; }
            int sg; if (!int.TryParse(vSprinklerGap.Text, out sg) || sg < 0) { Toast.Show("喷淋间隔时长不能为负"); return; }

            // A blank name becomes the range, for example 08:00-16:00. A new object is built, so
            // the source period passed in is not changed.
            Result = new DayPeriod
            {
                Name = string.IsNullOrWhiteSpace(vName.Text) ? start + "-" + end : vName.Text.Trim(),
                Start = start,
                End = end,
                BlowingTime = bt,
                BlowingGap = bg,
                DosingTop = dt,
                SprinklerRun = sr,
                SprinklerGap = sg
            };
            Close();
        }

        private void vClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing here leaves Result null, which the caller treats as a cancel.
            Close();
        }
    }
}
