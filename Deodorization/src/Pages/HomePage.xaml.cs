/*
 * Drives a dashboard page that shows blowing, water, dosing, sprinkler, NH3 sensor, stage and
 * day-period status and sends manual commands to CtrlManager. The constructor builds the spinner
 * storyboard and wires handlers. On Loaded it reads the blowing settings from ConfigData and
 * starts a 200 ms DispatcherTimer whose ticks call updateView, which polls CtrlManager,
 * DeviceManager, StageManager and DayPeriodManager and redraws every control; Unloaded stops that
 * timer. Manual-action handlers first call checkStageMode and return if stage mode is on. Numeric
 * settings are edited through setKeyboard, which persists the entered value and then asks
 * CtrlManager to reload its blowing parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using NortaRo;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PrilaNia;
using Deodorization.Widgets;
using TtUI;

namespace Deodorization.Pages
{
    /// <summary>
    /// HomePage.xaml 的交互逻辑
    /// </summary>
    public partial class HomePage : UserControl
    {
        /// <summary>
        /// Built by initRun, and started or stopped only by updateView, with mIsBegin recording
        /// whether it is currently running.
        /// </summary>
        private Storyboard mRunSb;
        private bool mIsBegin = false;
        private DispatcherTimer mTimer;
        /// <summary>
        /// Placeholder bounds for the numeric pad, replaced on Loaded by BLOWING_TIME_MAX and
        /// BLOWING_GAP_MIN from ConfigData.
        /// </summary>
        private int mBlowingTimeMax = 10;
        private int mBlowingGapMin = 3;
        public HomePage()
        {
            InitializeComponent();

            // Must run after InitializeComponent, because it targets vRunPic, which comes from the
            // XAML.
            initRun();

            this.Loaded += (w, t) =>
            {
                // All five blowing keys are fetched in one call, and each value is read through
                // ToString, then int.Parse where a number is needed.
                Dictionary<string, object> config = ConfigData.GetByKeys(new List<string> { "BLOWING_TYPE", "BLOWING_TIME", "BLOWING_GAP", "BLOWING_GAP_MIN", "BLOWING_TIME_MAX" });
                mBlowingGapMin = int.Parse(config["BLOWING_GAP_MIN"].ToString());
                mBlowingTimeMax = int.Parse(config["BLOWING_TIME_MAX"].ToString());

                vBlowingMinute.Content = config["BLOWING_TIME"].ToString();
                // Setting SelectedIndex here raises SelectionChanged when the index changes, so
                // the handler below writes BLOWING_TYPE back to ConfigData.
                vBlowNum.SelectedIndex = int.Parse(config["BLOWING_TYPE"].ToString());
                vBlowingGap.Content = config["BLOWING_GAP"].ToString();

                // The first refresh happens immediately, so the page does not wait 200 ms for its
                // first update. Its last steps overwrite the two button texts just set with
                // CtrlManager.BlowingMinute and BlowingGap.
                updateView();
                // A new timer is created on each Loaded, and the Unloaded handler stops whichever
                // one mTimer holds last.
                mTimer = new DispatcherTimer();
                mTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
                mTimer.Tick += (s, e) =>
                {
                    updateView();
                };
                mTimer.Start();
            };
            this.Unloaded += (w, t) =>
            {
                if (mTimer != null)
                {
                    mTimer.Stop();
                }

            };

            vBlowingStart.Click += (w, t) =>
            {
                // The same TimeWin dialog edits either the blowing start time or the end time,
                // depending on the IsStart flag, true here and false below.
                TimeWin win = new Widgets.TimeWin();
                win.IsStart(true);
                win.ShowDialog();
            };
            vBlowingEnd.Click += (w, t) =>
            {
                TimeWin win = new Widgets.TimeWin();
                win.IsStart(false);
                win.ShowDialog();
            };
            vDosingSupply.Click += (w, t) =>
            {
                SupplyWin win = new SupplyWin();
                win.ShowDialog();
            };

            vSprinklerBox.MouseLeftButtonUp += (w, t) =>
            {
                SprinklerCtrl win = new SprinklerCtrl();
                win.ShowDialog();
            };


            vBlowingMinute.Click += (w, t) =>
            {
                // Blowing minutes are entered with place 0, a minimum of 1 and the maximum read
                // from BLOWING_TIME_MAX.
                setKeyboard(w as UIElement, 0, 1, mBlowingTimeMax);
            };
            vBlowingGap.Click += (w, t) =>
            {
                // The gap uses BLOWING_GAP_MIN as its lower bound and a fixed upper bound of 9999.
                setKeyboard(w as UIElement, 0, mBlowingGapMin, 9999);
            };
            vDosing.Click += (w, t) =>
            {
                // In stage mode checkStageMode shows a toast and returns true, so no manual
                // command reaches CtrlManager.
                if (checkStageMode()) return;
                try
                {

                    // The button is disabled during the call. It is re-enabled after it even on an
                    // exception, whose message is shown.
                    vDosing.IsEnabled = false;
                    string str = CtrlManager.ManualDosing();
                    if (!string.IsNullOrEmpty(str))
                    {
                        Toast.Show(str);
                    }
                    
                }
                catch (Exception err)
                {
                    Toast.Show(err.Message);
                }
                vDosing.IsEnabled = true;
            };
            vWater.Click += (w, t) =>
            {
                if (checkStageMode()) return;
                try
                {

                    vWater.IsEnabled = false;
                    // A non-empty string returned by CtrlManager is shown to the user as a toast.
                    string str = CtrlManager.ManualWater();
                    if (!string.IsNullOrEmpty(str))
                    {
                        Toast.Show(str);
                    }
                    
                }
                catch (Exception err)
                {
                    Toast.Show(err.Message);
                }
                vWater.IsEnabled = true;
            };
            vBlowing.Click += (w, t) =>
            {
                if (checkStageMode()) return;
                try
                {
                    // The button toggles: while blowing runs it stops it, otherwise it starts it
                    // with the values shown on the page. vBlowing's checked state is not set here;
                    // the next updateView tick reads CtrlManager.IsBlowing back into it.
                    if (CtrlManager.IsBlowing)
                    {
                        CtrlManager.StopBlowing();
                    }
                    else
                    {
                        // The arguments are minutes, the vBlowNum index, then gap minutes, all
                        // parsed from the button text. A parse failure shows its message.
                        string str = CtrlManager.StartBlowing(int.Parse(vBlowingMinute.Content.ToString()), vBlowNum.SelectedIndex, int.Parse(vBlowingGap.Content.ToString()));
                        if (!string.IsNullOrEmpty(str))
                        {
                            Toast.Show(str);
                        }
                    }
                    

                }
                catch (Exception err)
                {
                    Toast.Show(err.Message);
                }
            };
            vAutoDosing.Click += (w, t) =>
            {

                if (checkStageMode()) return;
                try
                {
                    // The handler does not set the button state itself; updateView reflects
                    // CtrlManager.AutoDosing on its next tick, and exceptions are swallowed.
                    CtrlManager.ChangeAutoDosing();

                }
                catch (Exception err)
                {

                }
            };
            vAutoWater.Click += (w, t) =>
            {
                
                if (checkStageMode()) return;
                try
                {
                    CtrlManager.ChangeAutoWater();
                }
                catch (Exception err)
                {
                   
                }
            };

            vBlowNum.SelectionChanged += (w, t) =>
            {
                try
                {
                    // Index 0 stores 0 and every other index stores 1, so the stored type is only
                    // ever 0 or 1.
                    if (vBlowNum.SelectedIndex == 0)
                    {
                        ConfigData.UpdateValue("BLOWING_TYPE", 0);
                    }
                    else
                    {
                        ConfigData.UpdateValue("BLOWING_TYPE", 1);
                    }


                }
                catch (Exception err)
                {

                }
            };
        }

        /// <summary>
        /// Opens the numeric pad modally, starting at 0 with the given place and min/max bounds. On
        /// Ok the entered value becomes the button text and is saved under BLOWING_TIME or
        /// BLOWING_GAP, chosen by which button was passed in.
        /// </summary>
        private void setKeyboard(UIElement control, int place, double min, double max)
        {
            NumKey win = new NumKey();
            win.SetNum(0);
            win.SetPlace(place);
            win.SetMin(min);
            win.SetMax(max);
            win.Ok += (s, w) =>
            {
                (control as Button).Content = w.ToString();
                if (control == this.vBlowingMinute)
                {

                    ConfigData.UpdateValue("BLOWING_TIME", w);
                }
                else if (control == this.vBlowingGap)
                {

                    ConfigData.UpdateValue("BLOWING_GAP", w);
                }
                // Runs for any control passed in, whether or not a value was saved above, so
                // CtrlManager picks up the new setting before the pad closes.
                CtrlManager.ReloadBlowingParams();
                win.Close();
            };
            win.ShowDialog();
        }


        /// <summary>
        /// Called on every timer tick, it rewrites the whole page from the managers' current state.
        /// Everything sits in one try block, so an exception skips the rest of that tick, and the
        /// next tick starts over from the top.
        /// </summary>
        private void updateView()
        {
            
            try
            {

                vSprinklerBox.Visibility= CtrlManager.IsSprinklerOn? Visibility.Visible : Visibility.Collapsed;
                vBlowing.IsChecked = CtrlManager.IsBlowing;
                if (CtrlManager.IsBlowing)
                {
                    // The spinner starts only during active conveying, meaning blowing that is
                    // neither in a gap nor paused, and is stopped on entering a gap or pause.
                    // mIsBegin keeps Begin from being called on every 200 ms tick, which would
                    // restart the rotation from 0.
                    if (!mIsBegin && !CtrlManager.IsBlowingGap && !CtrlManager.IsBlowingPause)
                    {
                        mRunSb.Begin();
                        mIsBegin = true;
                    }
                    else if (mIsBegin)
                    {
                        if (CtrlManager.IsBlowingGap || CtrlManager.IsBlowingPause)
                        {
                            mRunSb.Stop();
                            mIsBegin = false;
                        }
                    }

                    // isShow ends up false only in the pause case, which drives the countdown
                    // below.
                    bool isShow = false;
                    if (CtrlManager.IsBlowingPause)
                    {
                        vBlowing.Content = "暂停";
                    }
                    else if (CtrlManager.IsBlowingGap)
                    {
                        vBlowing.Content = "间隔";
                        isShow = true;
                    }
                    else
                    {
                        vBlowing.Content = "输送";
                        isShow = true;
                    }
                    // A countdown is shown for the active and gap phases only. A pause shows
                    // 00:00:00. Whole days count as hours, so 25 h remaining reads 25:00:00.
                    if (isShow && DateTime.Now < CtrlManager.BlowingReachTime)
                    {
                        TimeSpan left = CtrlManager.BlowingReachTime - DateTime.Now;
                        this.vCountDown.Text = ((int)left.TotalHours).ToString("00") + left.ToString(@"\:mm\:ss");
                    }
                    else
                    {
                        this.vCountDown.Text = "00:00:00";
                    }

                    // These locks can be overridden later in the same tick by the stage-mode and
                    // non-stage blocks, which decide the final enabled state.
                    vBlowingGap.IsEnabled = false;
                    vBlowingMinute.IsEnabled = false;
                    vBlowNum.IsEnabled = false;
                }
                else
                {
                    // When blowing is off the spinner is stopped once, and the parameter controls
                    // are re-enabled.
                    if (mIsBegin)
                    {
                        mRunSb.Stop();
                        mIsBegin = false;
                    }
                    this.vCountDown.Text = "00:00:00";
                    vBlowing.Content = "输送";
                    vBlowingGap.IsEnabled = true;
                    vBlowingMinute.IsEnabled = true;
                    vBlowNum.IsEnabled = true;
                }

                // Both schedule times are formatted as two-digit hours and minutes.
                vBlowingStartTime.Text = CtrlManager.BlowingStart.ToString(@"hh\:mm");
                vBlowingEndTime.Text = CtrlManager.BlowingEnd.ToString(@"hh\:mm");

                vWaterHigh.IsChecked = CtrlManager.WaterHigh;
                vWaterLow.IsChecked = CtrlManager.WaterLow;
                vWater.IsChecked = CtrlManager.IsWater;
                vAutoWater.IsChecked = CtrlManager.AutoWater;

                // Gives the remaining auto-dosing share of DosingSecond as a percentage to one
                // decimal; for example, 45 left of 120 gives 37.5, shown as "37.5%".
                vDosingPercent.Value = Math.Round((CtrlManager.AutoDosingSurplus * 100.0 / CtrlManager.DosingSecond), 1);
                vDosingText.Text = vDosingPercent.Value.ToString() + "%";
                vDosing.IsChecked = CtrlManager.IsDosing;
                vAutoDosing.IsChecked = CtrlManager.AutoDosing;
                vSupplyRemaining.Text = CtrlManager.DosingSupplyRemaining.ToString();
                // The remaining-supply box shows only for a count above 0, and the supply button
                // only at exactly 0, so a negative count hides both.
                vSupplyRemainingBox.Visibility = CtrlManager.DosingSupplyRemaining > 0 ? Visibility.Visible : Visibility.Collapsed;
                vDosingSupply.Visibility = CtrlManager.DosingSupplyRemaining == 0 ? Visibility.Visible : Visibility.Collapsed;

                vAir.Visibility = CtrlManager.IsAir ? Visibility.Visible : Visibility.Collapsed;

                int nh3Num = 0;
                // Each of the four NH3 channels follows the same pattern, using channel keys 1 to
                // 4 in the Fault and Value maps. A channel with no Fault entry, or one flagged as
                // faulted, shows "--" instead of a reading.
                if (DeviceManager.IsNh3One)
                {
                    nh3Num++;
                    this.vNh3OneBox.Visibility = Visibility.Visible;
                    if (!DeviceManager.GetNh3().Fault.ContainsKey(1) || DeviceManager.GetNh3().Fault[1])
                    {
                        this.vNh3One.Text = "--";
                    }
                    else
                    {
                        this.vNh3One.Text = string.Format("{0}", DeviceManager.GetNh3().Value[1]);
                    }
                }
                else
                {
                    // Hidden rather than Collapsed, so the box keeps its layout slot.
                    this.vNh3OneBox.Visibility = Visibility.Hidden;
                }
                if (DeviceManager.IsNh3Two)
                {
                    nh3Num++;
                    this.vNh3TwoBox.Visibility = Visibility.Visible;
                    if (!DeviceManager.GetNh3().Fault.ContainsKey(2) || DeviceManager.GetNh3().Fault[2])
                    {
                        this.vNh3Two.Text = "--";
                    }
                    else
                    {
                        this.vNh3Two.Text = string.Format("{0}", DeviceManager.GetNh3().Value[2]);
                    }
                }
                else
                {
                    this.vNh3TwoBox.Visibility = Visibility.Hidden;
                }
                if (DeviceManager.IsNh3Three)
                {
                    nh3Num++;
                    this.vNh3ThreeBox.Visibility = Visibility.Visible;
                    if (!DeviceManager.GetNh3().Fault.ContainsKey(3) || DeviceManager.GetNh3().Fault[3])
                    {
                        this.vNh3Three.Text = "--";
                    }
                    else
                    {
                        this.vNh3Three.Text = string.Format("{0}", DeviceManager.GetNh3().Value[3]);
                    }
                }
                else
                {
                    this.vNh3ThreeBox.Visibility = Visibility.Hidden;
                }
                if (DeviceManager.IsNh3Four)
                {
                    nh3Num++;
                    this.vNh3FourBox.Visibility = Visibility.Visible;
                    if (!DeviceManager.GetNh3().Fault.ContainsKey(4) || DeviceManager.GetNh3().Fault[4])
                    {
                        this.vNh3Four.Text = "--";
                    }
                    else
                    {
                        this.vNh3Four.Text = string.Format("{0}", DeviceManager.GetNh3().Value[4]);
                    }
                }
                else
                {
                    this.vNh3FourBox.Visibility = Visibility.Hidden;
                }
                // Only when all four sensors are present do the boxes shrink to 110 wide; with 0
                // to 3 present they use 150.
                if (nh3Num == 4)
                {
                    vNh3OneBox.Width = 110;
                    vNh3TwoBox.Width = 110;
                    vNh3ThreeBox.Width = 110;
                    vNh3FourBox.Width = 110;
                }
                else
                {
                    
                    vNh3OneBox.Width = 150;
                    vNh3TwoBox.Width = 150;
                    vNh3ThreeBox.Width = 150;
                    vNh3FourBox.Width = 150; 
                }

                vSprinklerOpenLabel.IsChecked = CtrlManager.IsSprinklerOpen;
                vSprinklerWork.IsChecked = CtrlManager.IsSprinklerOpen && !CtrlManager.IsSprinklerGap && !CtrlManager.IsSprinklerPause;
                // SprinklerRun is split into minutes and seconds, for example 150 into 2 and 30.
                // Each unit label is hidden when its part is 0, so 120 hides the seconds label.
                int runMinute = CtrlManager.SprinklerRun / 60;
                int runSecond = CtrlManager.SprinklerRun % 60;
                vSprinklerRunMinute.Text = runMinute.ToString();
                vSprinklerRun.Text = runSecond.ToString();
                if (runMinute == 0)
                {
                    vSprinklerRunM.Visibility = Visibility.Hidden;
                }
                else
                {
                    vSprinklerRunM.Visibility = Visibility.Visible;
                }
                if (runSecond == 0)
                {
                    vSprinklerRunS.Visibility = Visibility.Hidden;
                }
                else
                {
                    vSprinklerRunS.Visibility = Visibility.Visible;
                }


                // The gap value is split the same way as the run time above.
                int gapMinute = CtrlManager.SprinklerGap / 60;
                int gapSecond = CtrlManager.SprinklerGap % 60;
                vSprinklerGapMinute.Text = gapMinute.ToString();
                vSprinklerGap.Text = gapSecond.ToString();
                if (gapMinute == 0)
                {
                    vSprinklerGapM.Visibility = Visibility.Hidden;
                }
                else
                {
                    vSprinklerGapM.Visibility = Visibility.Visible;
                }
                if (gapSecond == 0)
                {
                    vSprinklerGapS.Visibility = Visibility.Hidden;
                }
                else
                {
                    vSprinklerGapS.Visibility = Visibility.Visible;
                }
                vSprinklerOpen.Text = CtrlManager.IsSprinklerOpen ? "开启" : "关闭";
                // The countdown box shows only while the sprinkler is open.
                vSprinklerTimeBox.Visibility = CtrlManager.IsSprinklerOpen ? Visibility.Visible : Visibility.Collapsed;
                // Pause takes priority. An open sprinkler with a gap of 0 or less shows the
                // constantly-on text; otherwise it shows the seconds left until SprinklerNextTime,
                // clamped to "0". If the sprinkler is neither paused nor open, the text is left as
                // it was.
                if (CtrlManager.IsSprinklerPause)
                {
                    vSprinklerTime.Text = "暂停";
                }
                else if (CtrlManager.IsSprinklerOpen)
                {
                    if (CtrlManager.SprinklerGap <= 0)
                    {
                        vSprinklerTime.Text = "常开";

                    }
                    else
                    {
                        int limit = (int)(CtrlManager.SprinklerNextTime - DateTime.Now).TotalSeconds;
                        vSprinklerTime.Text = limit > 0 ? limit.ToString() : "0";
                    }
                }

                // Stage mode UI control
                if (StageManager.IsEnabled)
                {
                    // The main row is 360 high in stage mode and 400 otherwise, presumably to make
                    // room for the stage tag line.
                    this.vMainRow.Height = new GridLength(360);
                    vBlowingMinute.IsEnabled = false;
                    vBlowingGap.IsEnabled = false;
                    vBlowNum.IsEnabled = false;
                    vBlowingStart.IsEnabled = false;
                    vBlowingEnd.IsEnabled = false;
                    vBlowing.IsEnabled = false;
                    vDosing.IsEnabled = false;
                    vAutoDosing.IsEnabled = false;
                    vAutoWater.IsEnabled = false;
                    vDosingSupply.IsEnabled = false;
                    vSprinklerBox.IsEnabled = false;

                    var stage = StageManager.CurrentStage;
                    if (stage != null)
                    {
                        // The multiplier comes from the pig count and is shown to one decimal, so
                        // 2 appears as "×2.0".
                        double mult = StageCalculator.GetMultiplier(StageManager.PigCount);
                        vStageTag.Text = $"🐖 {stage.Name} ×{mult:F1}";
                        vStageTagBox.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // With no current stage the text is cleared, but the tag box's visibility
                        // is not changed here.
                        vStageTag.Text = string.Empty;
                    }
                    vStagePigCount.Text = $"数量:{StageManager.PigCount}";
                    vStagePigAge.Text = $"天龄:{StageManager.PigAge}";
                }
                else
                {
                    this.vMainRow.Height = new GridLength(400);
                    // Blowing parameters stay locked while blowing runs.
                    vBlowingMinute.IsEnabled = !CtrlManager.IsBlowing;
                    vBlowingGap.IsEnabled = !CtrlManager.IsBlowing;
                    vBlowNum.IsEnabled = !CtrlManager.IsBlowing;
                    // Outside stage mode every action control is re-enabled, undoing the
                    // stage-mode locks on the tick after the mode is switched off.
                    vBlowingStart.IsEnabled = true;
                    vBlowingEnd.IsEnabled = true;
                    vBlowing.IsEnabled = true;
                    vDosing.IsEnabled = true;
                    vAutoDosing.IsEnabled = true;
                    vAutoWater.IsEnabled = true;
                    vDosingSupply.IsEnabled = true;
                    vSprinklerBox.IsEnabled = true;
                    vStageTagBox.Visibility = Visibility.Hidden;
                }

                // Show the current day period after the stage tag.
                if (DayPeriodManager.IsEnabled)
                {
                    int idx = DayPeriodManager.CurrentPeriodIndex;
                    var periods = DayPeriodManager.Periods;
                    // An index outside the period list leaves the tag as the stage block set it.
                    if (idx >= 0 && idx < periods.Count)
                    {
                        var p = periods[idx];
                        string pText = $"⏱ {p.Name ?? "时段"} {p.Start}-{p.End}";
                        // The stage block above rewrites or clears vStageTag.Text earlier in this
                        // same tick, so the period text is appended only once.
                        if (StageManager.IsEnabled && !string.IsNullOrEmpty(vStageTag.Text))
                        {
                            vStageTag.Text = vStageTag.Text + " | " + pText;
                        }
                        else
                        {
                            vStageTag.Text = pText;
                        }
                        vStageTagBox.Visibility = Visibility.Visible;
                    }
                }

                // The clock, refreshed every tick, uses a 24-hour format.
                this.vTimeText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Overwrites the button texts each tick with CtrlManager's live values, including
                // those restored on Loaded and those typed in setKeyboard.
                vBlowingMinute.Content = CtrlManager.BlowingMinute.ToString();
                vBlowingGap.Content = CtrlManager.BlowingGap.ToString();

            }
            catch (Exception err)
            {
            }

        }

        /// <summary>
        /// Builds a one-second 0-to-360 rotation of vRunPic that repeats forever, targeting the
        /// Angle of the RotateTransform installed as its RenderTransform. The storyboard is only
        /// created here; updateView begins and stops it.
        /// </summary>
        private void initRun()
        {
            RotateTransform rotateTransform = new RotateTransform();
            vRunPic.RenderTransform = rotateTransform;
            DoubleAnimation da = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };
            mRunSb = new Storyboard();
            mRunSb.Children.Add(da);
            Storyboard.SetTarget(da, vRunPic);
            Storyboard.SetTargetProperty(da, new PropertyPath("RenderTransform.Angle"));
        }

        private void vStageTag_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the stage configuration dialog modally.
            Widgets.StageConfigWin win = new Widgets.StageConfigWin();
            win.ShowDialog();
        }

        /// <summary>
        /// Returns true, after showing a toast, when stage mode is on; callers then return without
        /// acting.
        /// </summary>
        private bool checkStageMode()
        {
            if (StageManager.IsEnabled)
            {
                Toast.Show("阶段模式下参数由模板自动管理\n请关闭阶段功能后手动调整");
                return true;
            }
            return false;
        }
    }
}
