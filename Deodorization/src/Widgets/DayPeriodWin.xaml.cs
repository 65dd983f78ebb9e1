/*
 * Lets the user view, add, edit and delete a list of daily time periods and save them with an
 * on/off flag. On load it copies the stored periods into a private working list. If none are
 * stored, it builds a two-period default plan from the configured blowing window and sprinkler
 * settings. The add, edit and delete buttons change only that working list and then rebuild the
 * grid and preview. Nothing reaches DayPeriodManager until the OK handler checks and saves it, and
 * mIsUpdating keeps the checkbox handlers quiet while LoadData sets the checkbox.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using NortaRo;
using PrilaNia;
using TtUI;

namespace Deodorization.Widgets
{
    public partial class DayPeriodWin : Window
    {
        /// <summary>
        /// True only while LoadData fills the controls, so setting vEnabled from code does not
        /// trigger the "click save to apply" toasts.
        /// </summary>
        private bool mIsUpdating = false;
        /// <summary>
        /// Working copy that the grid buttons edit; it is separate from DayPeriodManager.Periods,
        /// so closing without saving leaves the stored periods as they were.
        /// </summary>
        private List<DayPeriod> mPeriods = new List<DayPeriod>();

        public DayPeriodWin()
        {
            InitializeComponent();
            // Loading waits for Loaded so that the named controls exist and can be filled.
            Loaded += (s, e) => LoadData();
        }

        private void LoadData()
        {
            mIsUpdating = true;
            // CloneList builds new DayPeriod objects, so edits made in this window never change
            // the manager's own entries.
            mPeriods = CloneList(DayPeriodManager.Periods);

            // 无已存数据时:用项目原有「开启窗」生成 2 段起始等分方案（管理员优化后再保存）
            if (mPeriods.Count == 0)
            {
                string bStart = ConfigData.GetOne("BLOWING_START");
                string bEnd = ConfigData.GetOne("BLOWING_END");
                if (string.IsNullOrEmpty(bStart)) bStart = "08:00";
                if (string.IsNullOrEmpty(bEnd)) bEnd = "22:30";
                int startMin = DayPeriod.ParseMinutes(bStart);
                int endMin = DayPeriod.ParseMinutes(bEnd);
                // For an ordinary window the split is the plain midpoint, for example 08:00 (480)
                // to 22:30 (1350) gives 915, which is 15:15.
                int mid = (startMin + endMin) / 2;
                // Equal start and end mean the whole day, which Validate splits from 00:00, so
                // the plan is 00:00 to 12:00 and 12:00 to 00:00.
                if (startMin == endMin) { bStart = bEnd = "00:00"; mid = 720; }
                // When the end is before the start, the window wraps past midnight, so the
                // split is the midpoint counted across midnight, for example 22:00 to 06:00 gives
                // 120, which is 02:00.
                else if (endMin < startMin) mid = (startMin + endMin + 1440) / 2 % 1440; // 跨零点窗取中点
                // 喷淋参数未配置或小于 1 时使用默认 60
                int sprRun; int.TryParse(ConfigData.GetOne("SPRINKLER_RUN"), out sprRun);
                int sprGap; int.TryParse(ConfigData.GetOne("SPRINKLER_GAP"), out sprGap);
                // TryParse sets the value to 0 when the setting is missing or not numeric, so
                // those cases land in these checks.
                if (sprRun < 1) sprRun = 60;
                if (sprGap < 1) sprGap = 60;
                // The two default periods meet exactly at mid; the second one runs longer, with a
                // shorter gap and a larger dosing value than the first.
                mPeriods.Add(new DayPeriod { Name = "正常", Start = bStart, End = DayPeriod.FormatMinutes(mid),
                    BlowingTime = 5, BlowingGap = 3, DosingTop = 10,
                    SprinklerRun = sprRun, SprinklerGap = sprGap });
                mPeriods.Add(new DayPeriod { Name = "加强", Start = DayPeriod.FormatMinutes(mid), End = bEnd,
                    BlowingTime = 8, BlowingGap = 2, DosingTop = 15,
                    SprinklerRun = sprRun, SprinklerGap = sprGap });
            }
            // The checkbox is set while mIsUpdating is still true, so its Checked and Unchecked
            // handlers return early.
            vEnabled.IsChecked = DayPeriodManager.IsEnabled;

            // 顶部显示设备开启窗摘要
            string winStart = ConfigData.GetOne("BLOWING_START");
            string winEnd = ConfigData.GetOne("BLOWING_END");
            vWindowText.Text = string.Format("设备开启窗: {0} — {1}", winStart, winEnd);

            // The flag is cleared before the grid refresh, so checkbox changes the user makes from
            // here on are handled.
            mIsUpdating = false;
            RefreshGrid();
        }

        /// <summary>
        /// Copies every field into a fresh DayPeriod; a null source gives an empty list, which
        /// makes LoadData build the default plan.
        /// </summary>
        private static List<DayPeriod> CloneList(List<DayPeriod> src)
        {
            List<DayPeriod> result = new List<DayPeriod>();
            if (src == null) return result;
            foreach (var p in src)
            {
                result.Add(new DayPeriod
                {
                    Name = p.Name,
                    Start = p.Start,
                    End = p.End,
                    BlowingTime = p.BlowingTime,
                    BlowingGap = p.BlowingGap,
                    DosingTop = p.DosingTop,
                    SprinklerRun = p.SprinklerRun,
                    SprinklerGap = p.SprinklerGap
                });
            }
            return result;
        }

        private void RefreshGrid()
        {
            // Clearing ItemsSource first forces the grid to read the list again, since a plain
            // List raises no change notifications.
            vGrid.ItemsSource = null;
            vGrid.ItemsSource = mPeriods;
            UpdatePreview();
        }

        /// <summary>
        /// When StageManager is enabled, each period's values are scaled by a multiplier taken from
        /// the current pig count; otherwise the entered values are shown unchanged.
        /// </summary>
        private void UpdatePreview()
        {
            bool stageEnabled = StageManager.IsEnabled;
            double mult = stageEnabled ? StageCalculator.GetMultiplier(StageManager.PigCount) : 1.0;

            var lines = new List<string>();
            foreach (var p in mPeriods)
            {
                int blowingTime = stageEnabled ? StageCalculator.GetActualBlowingTime(p.BlowingTime, mult) : p.BlowingTime;
                int blowingGap = stageEnabled ? StageCalculator.GetActualBlowingGap(p.BlowingGap, mult) : p.BlowingGap;
                int dosingTop = stageEnabled ? StageCalculator.GetActualDosingTop(p.DosingTop, mult) : p.DosingTop;
                lines.Add(string.Format("{0} {1}-{2}：开机{3}min/间隔{4}min/加药{5}s",
                    p.Name ?? "", p.Start, p.End, blowingTime, blowingGap, dosingTop));
            }

            string mode = stageEnabled
                ? string.Format("阶段开启，按猪只 {0} 头（×{1:F1}）换算：\n", StageManager.PigCount, mult)
                : "阶段关闭，使用绝对参数：\n";
            vPreviewText.Text = mode + string.Join("\n", lines);
        }

        private void vEnabled_Checked(object sender, RoutedEventArgs e)
        {
            // Ignores the change made by LoadData; a user toggle only reminds them to save,
            // because the flag is stored by vOk_Click alone.
            if (mIsUpdating) return;
            Toast.Show("勾选后请点击保存生效");
            UpdatePreview();
        }

        private void vEnabled_Unchecked(object sender, RoutedEventArgs e)
        {
            if (mIsUpdating) return;
            Toast.Show("取消后请点击保存生效");
        }

        private void vAdd_Click(object sender, RoutedEventArgs e)
        {
            // The limit is checked before the editor opens, so the user cannot fill in a period
            // that could not be added.
            if (mPeriods.Count >= DayPeriodManager.MAX_PERIODS)
            {
                Toast.Show(string.Format("最多 {0} 段", DayPeriodManager.MAX_PERIODS));
                return;
            }
            var win = new DayPeriodEditWin(null);
            win.ShowDialog();
            // A null Result means the editor was closed without confirming, so the list is left
            // unchanged.
            if (win.Result != null)
            {
                mPeriods.Add(win.Result);
                RefreshGrid();
            }
        }

        private void vEdit_Click(object sender, RoutedEventArgs e)
        {
            DayPeriod item = vGrid.SelectedItem as DayPeriod;
            if (item == null) { Toast.Show("请先选择一个时段"); return; }
            var win = new DayPeriodEditWin(item);
            win.ShowDialog();
            if (win.Result != null)
            {
                // The edited result replaces the selected entry at the same index, so the order of
                // the periods is kept.
                int idx = mPeriods.IndexOf(item);
                mPeriods[idx] = win.Result;
                RefreshGrid();
            }
        }

        private void vDelete_Click(object sender, RoutedEventArgs e)
        {
            DayPeriod item = vGrid.SelectedItem as DayPeriod;
            if (item == null) { Toast.Show("请先选择一个时段"); return; }
            // The prompt uses the start time when the period has no name.
            if (Choose.Show("确认删除时段 " + (item.Name ?? item.Start) + "？") != MessageBoxResult.OK) return;
            mPeriods.Remove(item);
            RefreshGrid();
        }

        private void vOk_Click(object sender, RoutedEventArgs e)
        {
            // Checks run only when enabling: first the minimum count, then Validate against the
            // blowing window. Turning the feature off saves the list without these checks.
            bool enabled = vEnabled.IsChecked == true;
            if (enabled && mPeriods.Count < DayPeriodManager.MIN_PERIODS)
            {
                Toast.Show(string.Format("启用时至少需要 {0} 段", DayPeriodManager.MIN_PERIODS));
                return;
            }
            if (enabled)
            {
                string err = DayPeriodManager.Validate(mPeriods, ConfigData.GetOne("BLOWING_START"), ConfigData.GetOne("BLOWING_END"));
                if (err != null) { Toast.Show(err); return; }
            }

            string error;
            // On any failure the window stays open with the working list intact, so the user can
            // correct it and try again.
            if (!DayPeriodManager.Save(enabled, mPeriods, out error))
            {
                Toast.Show(error ?? "保存失败");
                return;
            }
            Toast.Show(enabled ? "时间阶段已启用" : "时间阶段已关闭");
            Close();
        }

        private void vClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing here throws away the working list; the stored periods stay as they were.
            Close();
        }
    }
}
