/*
 * Lets the operator edit stage settings for the deodorization control: pig count, pig age, the
 * stage list and the flags that turn the stage feature, automatic stage switching and daily age
 * increment on or off. Each change goes through StageManager and is written to
 * PrilaNia.ConfigData. After most changes, LoadData reads the state back, so the window shows what
 * StageManager holds and not what was typed. The mIsUpdating flag marks programmatic check-box
 * changes so their Checked/Unchecked handlers return early. UpdatePreview shows the effective
 * parameters of one stage, scaled by the multiplier StageCalculator derives from the pig count.
 */
using NortaRo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TtUI;

namespace Deodorization.Widgets
{
    public partial class StageConfigWin : Window
    {
        /// <summary>
        /// True while code, not the user, sets check boxes. Setting IsChecked raises
        /// Checked/Unchecked, and without this flag those handlers would prompt and rewrite config
        /// again.
        /// </summary>
        private bool mIsUpdating;

        public StageConfigWin()
        {
            InitializeComponent();
            // Loading waits for Loaded so that StageManager is read once the window's controls
            // exist.
            this.Loaded += (s, e) => LoadData();
        }

        private void LoadData()
        {
            // The flag covers only the check-box assignments. It is cleared before the grid and
            // preview are filled because those raise no toggle events.
            mIsUpdating = true;
            vPigCount.Text = StageManager.PigCount.ToString();
            vPigAge.Text = StageManager.PigAge.ToString();
            vStageEnabled.IsChecked = StageManager.IsEnabled;
            vAutoSwitch.IsChecked = StageManager.IsAutoSwitch;
            vAgeAutoInc.IsChecked = StageManager.IsAgeAutoInc;
            mIsUpdating = false;
            vStageGrid.ItemsSource = StageManager.Stages;
            UpdatePreview();
        }

        private void vStageEnabled_Checked(object sender, RoutedEventArgs e)
        {
            if (mIsUpdating)
            {
                return;
            }
            // The user is asked first. On OK the manual parameters are snapshotted before
            // STAGE_ENABLED is written and reloaded, so the snapshot holds the values in effect
            // before the reload.
            if (Choose.Show("启用阶段功能将保存当前手动参数作为基准，确认启用？") == MessageBoxResult.OK)
            {
                StageManager.SnapshotManualParams();
                PrilaNia.ConfigData.UpdateValue("STAGE_ENABLED", "True");
                StageManager.ReloadConfig();
                Toast.Show("阶段功能已启用");
                LoadData();
            }
            else
            {
                // On Cancel the box is unchecked again under the guard, so vStageEnabled_Unchecked
                // returns at once and shows no second prompt.
                mIsUpdating = true;
                vStageEnabled.IsChecked = false;
                mIsUpdating = false;
            }
        }

        private void vStageEnabled_Unchecked(object sender, RoutedEventArgs e)
        {
            if (mIsUpdating)
            {
                return;
            }
            if (Choose.Show("关闭阶段功能将恢复之前保存的手动参数，确认关闭？") == MessageBoxResult.OK)
            {
                PrilaNia.ConfigData.UpdateValue("STAGE_ENABLED", "False");
                StageManager.ReloadConfig();
                // Devices are stopped in both branches below. The parameters then come from the
                // day-period schedule if it is enabled, or else from the manual snapshot.
                CtrlManager.StopDevices();
                if (DayPeriodManager.IsEnabled)
                {
                    StageManager.ApplyCurrentEffective();
                    Toast.Show("阶段功能已关闭；时间阶段仍启用，参数按当前时段生效");
                }
                else
                {
                    StageManager.RestoreManualParams();
                    Toast.Show("阶段功能已关闭，已停止设备并恢复手动参数");
                }
                LoadData();
            }
            else
            {
                // On Cancel the box is checked again under the guard, so vStageEnabled_Checked
                // does not run its enable path.
                mIsUpdating = true;
                vStageEnabled.IsChecked = true;
                mIsUpdating = false;
            }
        }

        private void vStageGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the selection is cleared, for example after the grid's ItemsSource is reset,
            // the preview falls back to the current stage.
            StageConfig selected = vStageGrid.SelectedItem as StageConfig;
            if (selected != null)
            {
                UpdatePreview(selected);
            }
            else
            {
                UpdatePreview();
            }
        }

        /// <summary>
        /// With no argument the preview shows StageManager.CurrentStage. If that is also null, only
        /// a placeholder text appears. Every displayed value is the stage's stored value passed
        /// through StageCalculator with one multiplier taken from the current pig count.
        /// </summary>
        private void UpdatePreview(StageConfig stage = null)
        {
            if (stage == null)
            {
                stage = StageManager.CurrentStage;
            }
            if (stage == null)
            {
                vPreviewText.Text = "无激活阶段";
                return;
            }
            int pigCount = StageManager.PigCount;
            double multiplier = StageCalculator.GetMultiplier(pigCount);
            int actualBlowTime = StageCalculator.GetActualBlowingTime(stage.BlowingTime, multiplier);
            int actualBlowGap = StageCalculator.GetActualBlowingGap(stage.BlowingGap, multiplier);
            int actualDosTop = StageCalculator.GetActualDosingTop(stage.DosingTop, multiplier);
            int actualDosUse = StageCalculator.GetActualDosingUse(stage.DosingUse, multiplier);
            int actualSprRun = StageCalculator.GetActualSprinklerRun(stage.SprinklerRun, multiplier);
            int actualSprGap = StageCalculator.GetActualSprinklerGap(stage.SprinklerGap, multiplier);
            string sprInfo = stage.SprinklerEnabled
                ? string.Format("开启（运行{0}秒/间隔{1}秒）", actualSprRun, actualSprGap)
                : "关闭";
            // The {4:F1} format prints the multiplier with one decimal, so 1.24 shows as 1.2.
            // Sprinkler figures appear only when the stage has the sprinkler enabled.
            vPreviewText.Text = string.Format(
                "当前阶段: {0} (猪龄{1}-{2}天)\n" +
                "数量: {3}头 | 倍率: ×{4:F1} | 输送: {5}min/{6}min | 加药: {7}s/{8}min | 喷淋: {9}",
                stage.Name, stage.AgeStart, stage.AgeEnd,
                pigCount, multiplier,
                actualBlowTime, actualBlowGap, actualDosTop, actualDosUse,
                sprInfo
            );
        }

        private void vPigCountConfirm_Click(object sender, RoutedEventArgs e)
        {
            int num;
            // Text that is not an integer restores the box from StageManager, so the box never
            // keeps an unapplied value.
            if (!int.TryParse(vPigCount.Text, out num))
            {
                Toast.Show("请输入有效数量（100–1500）");
                vPigCount.Text = StageManager.PigCount.ToString();
                return;
            }
            // Range checking is done by DayPeriodManager.ValidatePigCount. It returns null for a
            // valid count, or else a message that is shown as is.
            string error = DayPeriodManager.ValidatePigCount(num);
            if (error != null)
            {
                Toast.Show(error);
                vPigCount.Text = StageManager.PigCount.ToString();
                return;
            }
            // The count is set in StageManager and then persisted under STAGE_PIG_COUNT. Only the
            // preview is refreshed, because the multiplier depends on the count.
            StageManager.SetPigCount(num);
            PrilaNia.ConfigData.UpdateValue("STAGE_PIG_COUNT", num.ToString());
            UpdatePreview();
            Toast.Show(string.Format("猪只数量已更新为 {0} 头", num));
        }

        private void vDayPeriod_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the day-period window closes, so LoadData afterwards picks
            // up whatever that window changed.
            DayPeriodWin win = new DayPeriodWin();
            win.ShowDialog();
            LoadData();
            UpdatePreview();
        }

        /// <summary>
        /// Pig age has no range check here and needs confirmation. This handler writes no
        /// ConfigData key for it, so storing the age is left to StageManager.SetPigAge, which also
        /// picks the matching stage.
        /// </summary>
        private void vPigAgeConfirm_Click(object sender, RoutedEventArgs e)
        {
            int num;
            if (!int.TryParse(vPigAge.Text, out num))
            {
                Toast.Show("请输入有效天龄");
                vPigAge.Text = StageManager.PigAge.ToString();
                return;
            }
            if (Choose.Show(string.Format("确认将天龄修改为 {0} 天？\n系统将自动匹配对应阶段参数", num)) == MessageBoxResult.OK)
            {
                StageManager.SetPigAge(num);
                LoadData();
                UpdatePreview();
                Toast.Show(string.Format("天龄已更新为 {0} 天", num));
            }
            else
            {
                vPigAge.Text = StageManager.PigAge.ToString();
            }
        }

        private void vAutoSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (mIsUpdating)
            {
                return;
            }
            // Each toggle handler follows the same order: write the flag, have StageManager reload
            // the config, then reread it with LoadData. The box therefore shows the value
            // StageManager actually holds.
            PrilaNia.ConfigData.UpdateValue("STAGE_AUTO_SWITCH", "True");
            StageManager.ReloadConfig();
            LoadData();
            Toast.Show("天龄自动切换已开启");
        }

        private void vAutoSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            if (mIsUpdating)
            {
                return;
            }
            PrilaNia.ConfigData.UpdateValue("STAGE_AUTO_SWITCH", "False");
            StageManager.ReloadConfig();
            LoadData();
            Toast.Show("天龄自动切换已关闭");
        }

        private void vAgeAutoInc_Checked(object sender, RoutedEventArgs e)
        {
            if (mIsUpdating)
            {
                return;
            }
            PrilaNia.ConfigData.UpdateValue("STAGE_AGE_AUTO_INC", "True");
            StageManager.ReloadConfig();
            LoadData();
            Toast.Show("天龄每日递增已开启");
        }

        private void vAgeAutoInc_Unchecked(object sender, RoutedEventArgs e)
        {
            if (mIsUpdating)
            {
                return;
            }
            PrilaNia.ConfigData.UpdateValue("STAGE_AGE_AUTO_INC", "False");
            StageManager.ReloadConfig();
            LoadData();
            Toast.Show("天龄每日递增已关闭");
        }

        private void vAdd_Click(object sender, RoutedEventArgs e)
        {
            // A null argument opens the editor for a new stage. The list changes only when the
            // editor leaves a non-null Result.
            StageEditWin win = new StageEditWin(null);
            win.ShowDialog();
            if (win.Result != null)
            {
                var list = StageManager.Stages;
                // This mutates StageManager's own list in place and then persists the whole list.
                list.Add(win.Result);
                SaveStages();
                // ItemsSource is set to null and back. Assigning the same list reference again
                // would not change the property, and the grid would not re-read its rows.
                vStageGrid.ItemsSource = null;
                vStageGrid.ItemsSource = list;
            }
        }

        private void vEdit_Click(object sender, RoutedEventArgs e)
        {
            StageConfig selected = vStageGrid.SelectedItem as StageConfig;
            if (selected != null)
            {
                StageEditWin win = new StageEditWin(selected);
                win.ShowDialog();
                if (win.Result != null)
                {
                    var list = StageManager.Stages;
                    // The edited stage replaces the selected object at the same position, so the
                    // stage order is kept.
                    int idx = list.IndexOf(selected);
                    list[idx] = win.Result;
                    SaveStages();
                    vStageGrid.ItemsSource = null;
                    vStageGrid.ItemsSource = list;
                }
            }
            else
            {
                Toast.Show("请先选择一个阶段");
            }
        }

        private void vDelete_Click(object sender, RoutedEventArgs e)
        {
            StageConfig selected = vStageGrid.SelectedItem as StageConfig;
            if (selected != null)
            {
                if (Choose.Show("确认删除阶段 " + selected.Name + "？") == MessageBoxResult.OK)
                {
                    // Removal is by reference to the selected object, then the full list is saved
                    // under STAGE_DATA again.
                    StageManager.Stages.Remove(selected);
                    SaveStages();
                    vStageGrid.ItemsSource = null;
                    vStageGrid.ItemsSource = StageManager.Stages;
                }
            }
            else
            {
                Toast.Show("请先选择一个阶段");
            }
        }

        private void vApply_Click(object sender, RoutedEventArgs e)
        {
            StageConfig selected = vStageGrid.SelectedItem as StageConfig;
            if (selected != null)
            {
                // The stage is applied by its position in StageManager.Stages, not by object.
                int index = StageManager.Stages.IndexOf(selected);
                // The button is disabled while the apply runs, so a second click cannot start
                // another apply at the same time.
                vApply.IsEnabled = false;
                vApply.Content = "应用中...";
                StageManager.ApplyStageAsync(index, (bool success, string error) =>
                {
                    // The 500 ms delay runs before the UI updates, and that continuation can run
                    // off the UI thread. Every control change therefore goes through
                    // Dispatcher.Invoke. The button is re-enabled whether the apply succeeded or
                    // failed.
                    Task.Delay(500).ContinueWith(_ =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            vApply.IsEnabled = true;
                            vApply.Content = "应用当前阶段";
                            if (success)
                            {
                                Toast.Show("阶段切换成功");
                                UpdatePreview();
                                LoadData();
                            }
                            else
                            {
                                Toast.Show("阶段应用失败，参数已临时生效但未持久化！\n" + error);
                            }
                        });
                    });
                });
            }
            else
            {
                Toast.Show("请先选择一个阶段");
            }
        }

        private void SaveStages()
        {
            // The entire stage list is serialized to JSON and stored under one key. Add, edit and
            // delete all call this after changing the list in memory.
            PrilaNia.ConfigData.UpdateValue("STAGE_DATA", JsonConvert.SerializeObject(StageManager.Stages));
        }

        private void vClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
