/*
 * Dialog that edits one StageConfig: it fills its fields from the given source, or keeps the form
 * defaults when the source is null. Every input change refreshes a preview that scales the entered
 * values by the multiplier for the current pig count. OK parses the same fields with the same
 * fallback defaults and stores the entered, unscaled values in Result. Result stays null if the
 * dialog is closed any other way.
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
    public partial class StageEditWin : Window
    {
        public StageConfig Result { get; private set; }

        private StageConfig mSource;

        public StageEditWin(StageConfig source)
        {
            InitializeComponent();

            mSource = source;

            // A null source means a new stage, so the fields keep whatever the XAML gives them.
            if (source != null)
            {
                vName.Text = source.Name;
                vAgeStart.Text = source.AgeStart.ToString();
                vAgeEnd.Text = source.AgeEnd.ToString();
                vBlowingTime.Text = source.BlowingTime.ToString();
                vBlowingGap.Text = source.BlowingGap.ToString();
                vDosingTop.Text = source.DosingTop.ToString();
                vDosingUse.Text = source.DosingUse.ToString();
                vSprinklerRun.Text = source.SprinklerRun.ToString();
                vSprinklerGap.Text = source.SprinklerGap.ToString();
                vSprinklerEnabled.IsChecked = source.SprinklerEnabled;
            }

            // wire preview updates
            vName.TextChanged += (s, e) => UpdatePreview();
            // The handlers are attached only after the fields are filled, so filling them does not
            // run the preview once per field.
            vAgeStart.TextChanged += (s, e) => UpdatePreview();
            vAgeEnd.TextChanged += (s, e) => UpdatePreview();
            vBlowingTime.TextChanged += (s, e) => UpdatePreview();
            vBlowingGap.TextChanged += (s, e) => UpdatePreview();
            vDosingTop.TextChanged += (s, e) => UpdatePreview();
            vDosingUse.TextChanged += (s, e) => UpdatePreview();
            vSprinklerRun.TextChanged += (s, e) => UpdatePreview();
            vSprinklerGap.TextChanged += (s, e) => UpdatePreview();
            vSprinklerEnabled.Checked += (s, e) => UpdatePreview();
            vSprinklerEnabled.Unchecked += (s, e) => UpdatePreview();

            // One explicit call shows the preview for the values just loaded.
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // Text that does not parse falls back to the same defaults vOk_Click uses, so an empty
            // blowing-time field previews as 10, just as it would be saved.
            int bt; if (!int.TryParse(vBlowingTime.Text, out bt)) bt = 10;
            int bg; if (!int.TryParse(vBlowingGap.Text, out bg)) bg = 10;
            int dt; if (!int.TryParse(vDosingTop.Text, out dt)) dt = 10;
            int du; if (!int.TryParse(vDosingUse.Text, out du)) du = 120;
            int sr; if (!int.TryParse(vSprinklerRun.Text, out sr)) sr = 0;
            int sg; if (!int.TryParse(vSprinklerGap.Text, out sg)) sg = 60;

            int pigCount = StageManager.PigCount;
            // The multiplier comes from the live pig count, so the preview shows scaled values
            // while Result will hold the values as entered.
            double mult = StageCalculator.GetMultiplier(pigCount);

            int actualBt = StageCalculator.GetActualBlowingTime(bt, mult);
            int actualBg = StageCalculator.GetActualBlowingGap(bg, mult);
            int actualDt = StageCalculator.GetActualDosingTop(dt, mult);
            int actualDu = StageCalculator.GetActualDosingUse(du, mult);
            int actualSr = StageCalculator.GetActualSprinklerRun(sr, mult);
            int actualSg = StageCalculator.GetActualSprinklerGap(sg, mult);
            // The scaled run and gap times appear only when the sprinkler is checked.
            string sprStatus = vSprinklerEnabled.IsChecked == true ? "开启（运行" + actualSr + "秒/间隔" + actualSg + "秒）" : "关闭";

            vPreviewText.Text = $"当前数量: {pigCount}头 | 倍率: ×{mult:F1} | 输送: {actualBt}min/{actualBg}min | 加药: {actualDt}s/{actualDu}min | 喷淋: {sprStatus}";
        }

        private void vOk_Click(object sender, RoutedEventArgs e)
        {
            // The name is the only required field; a blank or whitespace-only name keeps the
            // dialog open.
            if (string.IsNullOrWhiteSpace(vName.Text))
            {
                Toast.Show("请输入阶段名称");
                return;
            }
            // An age that does not parse becomes 0.
            int ageStart; if (!int.TryParse(vAgeStart.Text, out ageStart)) ageStart = 0;
            int ageEnd; if (!int.TryParse(vAgeEnd.Text, out ageEnd)) ageEnd = 0;
            int bt; if (!int.TryParse(vBlowingTime.Text, out bt)) bt = 10;
            int bg; if (!int.TryParse(vBlowingGap.Text, out bg)) bg = 10;
            int dt; if (!int.TryParse(vDosingTop.Text, out dt)) dt = 10;
            int du; if (!int.TryParse(vDosingUse.Text, out du)) du = 120;
            int sr; if (!int.TryParse(vSprinklerRun.Text, out sr)) sr = 0;
            int sg; if (!int.TryParse(vSprinklerGap.Text, out sg)) sg = 60;

            // The name is trimmed; the sprinkler flag is true only when the box is definitely
            // checked, not when its state is indeterminate.
            Result = new StageConfig
            {
                Name = vName.Text.Trim(),
                AgeStart = ageStart,
                AgeEnd = ageEnd,
                BlowingTime = bt,
                BlowingGap = bg,
                DosingTop = dt,
                DosingUse = du,
                SprinklerRun = sr,
                SprinklerGap = sg,
                SprinklerEnabled = vSprinklerEnabled.IsChecked == true
            };
            // Result is set before Close, so a caller that reads it after ShowDialog sees the new
            // stage.
            Close();
        }

        private void vClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing here leaves Result null, which tells the caller nothing was confirmed.
            Close();
        }
    }
}
