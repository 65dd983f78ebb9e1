/*
 * Drives stage mode, day periods and the manual settings through the app's static managers. Each
 * step writes settings with ConfigData.UpdateValue, calls the matching reload or update method,
 * then checks CtrlManager's live values and the stored config. Because the managers are static,
 * state set early in a test, such as an enabled stage mode or the snapshot of manual values,
 * shapes its later steps. Values written in the background or on a later tick are waited for with
 * Settle or polled with Wait.Until.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using NortaRo;
using PrilaNia;
using Xunit;

namespace Deodorization.Tests
{
    /// <summary>Stage and day-period control, driven the way the home page and dialogs drive it.</summary>
    public class ControlTests : IDisposable
    {
        /// <summary>
        /// Runs before each test on a new database file, so no test sees settings or stage state
        /// left by another.
        /// </summary>
        public ControlTests()
        {
            TestDb.UseNewFile();
            DataManager.InitDatabase();
            CtrlManager.Init();
            DeviceManager.Init();
            StageManager.ReloadConfig();
            DayPeriodManager.ReloadConfig();
        }

        /// <summary>
        /// Called after every test, including tests that never called Start, so what Start began
        /// ends with the test.
        /// </summary>
        public void Dispose()
        {
            StageManager.Stop();
            DayPeriodManager.Stop();
        }

        /// <summary>Lets the background writes of CommitRuntimeParams land.</summary>
        static void Settle() => Thread.Sleep(1500);

        /// <summary>
        /// Writes stages, herd size and age in one update, then snapshots the manual values before
        /// STAGE_ENABLED turns on. The snapshot must come first so RestoreManualParams can later
        /// put back the values from before stage mode.
        /// </summary>
        static void EnableStages(int pigCount, int pigAge)
        {
            ConfigData.UpdateValue(new Dictionary<string, object>
            {
                { "STAGE_DATA", JsonConvert.SerializeObject(StageManager.GetDefaultStages()) },
                { "STAGE_PIG_COUNT", pigCount },
                { "STAGE_PIG_AGE", pigAge },
            });
            // As StageConfigWin turns stage mode on.
            StageManager.SnapshotManualParams();
            ConfigData.UpdateValue("STAGE_ENABLED", "True");
            StageManager.ReloadConfig();
        }

        /// <summary>
        /// Hand-set blowing 7/4 and dosing use 100 must come back, in the controller and in the
        /// config table, after stage mode has replaced and then released them.
        /// </summary>
        [Fact]
        public void ManualValuesSurviveStageModeOnAndOff()
        {
            // Home page keypads, then ParamWin.
            ConfigData.UpdateValue("BLOWING_TIME", 7.0);
            // Each value is followed by its own reload, as each keypad commits one value at a
            // time.
            CtrlManager.ReloadBlowingParams();
            ConfigData.UpdateValue("BLOWING_GAP", 4.0);
            CtrlManager.ReloadBlowingParams();
            ConfigData.UpdateValue("AUTO_DOSING_USE", 100.0);
            CtrlManager.UpdateDosing();

            EnableStages(1000, 20);
            // For 1000 pigs (x1.0) at age 20, the first default stage sets 5 minutes of blowing.
            Assert.Equal(5, CtrlManager.BlowingMinute);
            Settle();

            // As StageConfigWin turns it off, with no day periods.
            ConfigData.UpdateValue("STAGE_ENABLED", "False");
            StageManager.ReloadConfig();
            CtrlManager.StopDevices();
            // Puts back what EnableStages captured; Settle then lets the background writes land
            // before the table is read.
            StageManager.RestoreManualParams();
            Settle();

            Assert.Equal(7, CtrlManager.BlowingMinute);
            Assert.Equal(4, CtrlManager.BlowingGap);
            // DosingSecond holds dosing use times 60: 100 gives 6000.
            Assert.Equal(100 * 60, CtrlManager.DosingSecond);
            Assert.Equal(7, CtrlManager.ActiveParams.BlowingTime);
            Assert.Equal(100, CtrlManager.ActiveParams.DosingUse);
            // Written as the double 7.0, the value reads back as the text "7".
            Assert.Equal("7", ConfigData.GetOne("BLOWING_TIME"));
            Assert.Equal("4", ConfigData.GetOne("BLOWING_GAP"));
            Assert.Equal("100", ConfigData.GetOne("AUTO_DOSING_USE"));
        }

        [Fact]
        public void StageFollowsPigAgeCountAndChoice()
        {
            EnableStages(1000, 20);
            // Age 20 lies in the first default stage.
            Assert.Equal(0, StageManager.CurrentIndex);

            // Age 80 falls in 育肥前期 (71-110): 10 min / 3 min at x1.0.
            StageManager.SetPigAge(80);
            Assert.Equal(2, StageManager.CurrentIndex);
            Assert.Equal((10, 3), (CtrlManager.ActiveParams.BlowingTime, CtrlManager.ActiveParams.BlowingGap));
            // An age no stage covers keeps the stage.
            StageManager.SetPigAge(500);
            Assert.Equal(2, StageManager.CurrentIndex);

            // 500 pigs: x0.5, so the time halves and the gap doubles.
            StageManager.SetPigCount(500);
            // At x0.5 the time is 10 x 0.5 = 5 and the gap 3 / 0.5 = 6.
            Assert.Equal((5, 6), (CtrlManager.ActiveParams.BlowingTime, CtrlManager.ActiveParams.BlowingGap));
            StageManager.SetPigCount(50);
            // A count of 50 is refused, and the herd stays at 500.
            Assert.Equal(500, StageManager.PigCount);

            // Applying a stage by hand (StageConfigWin's apply button) stores the choice.
            StageManager.ApplyStageAsync(3, null);
            // The index and parameters are expected right after the call, but STAGE_CURRENT only
            // after a poll of up to 3 s.
            Assert.Equal(3, StageManager.CurrentIndex);
            Assert.Equal(6, CtrlManager.ActiveParams.DosingTop);
            Assert.True(Wait.Until(() => ConfigData.GetOne("STAGE_CURRENT") == "3", 3000));
        }

        /// <summary>
        /// Replays what each dialog writes and checks that the matching CtrlManager call carries it
        /// into the live values.
        /// </summary>
        [Fact]
        public void DialogSettingsReachTheController()
        {
            // TimeWin
            ConfigData.UpdateValue("BLOWING_START", "07:30");
            ConfigData.UpdateValue("BLOWING_END", "19:05");
            CtrlManager.UpdateBlowing();
            Assert.Equal(new TimeSpan(7, 30, 0), CtrlManager.BlowingStart);
            Assert.Equal(new TimeSpan(19, 5, 0), CtrlManager.BlowingEnd);

            // SupplyWin
            ConfigData.UpdateValue("DOSING_SUPPLY_REMAINING", ConfigData.GetOne("DOSING_SUPPLY_TIMES"));
            CtrlManager.UpdateDosing();
            // The refill copies the configured total into the remaining count; on a new database
            // that total is 5.
            Assert.Equal(5, CtrlManager.DosingSupplyRemaining);

            // SprinklerCtrl: 2 min 5 s on, 1 min off, then open.
            ConfigData.UpdateValue("SPRINKLER_RUN", 125);
            ConfigData.UpdateValue("SPRINKLER_GAP", 60);
            ConfigData.UpdateValue("SPRINKLER_OPEN", true.ToString());
            CtrlManager.ChangeSprinkler();
            Assert.True(CtrlManager.IsSprinklerOpen);
            Assert.Equal((125, 60, true), (CtrlManager.ActiveParams.SprinklerRun, CtrlManager.ActiveParams.SprinklerGap, CtrlManager.ActiveParams.SprinklerOpen));

            // FuncPage's sprinkler master switch.
            CtrlManager.ChangeSprinklerOn(false);
            // The master switch has its own key, SPRINKLER_ON, apart from SPRINKLER_OPEN.
            Assert.False(CtrlManager.IsSprinklerOn);
            Assert.Equal("False", ConfigData.GetOne("SPRINKLER_ON"));
        }

        [Fact]
        public void HerdMultiplierRoundsAndClamps()
        {
            // These points fit herd size / 1000 to one decimal, held between 0.1 and 1.5.
            Assert.Equal(1.2, StageCalculator.GetMultiplier(1234));
            Assert.Equal(0.1, StageCalculator.GetMultiplier(0));
            Assert.Equal(1.5, StageCalculator.GetMultiplier(3000));
            // Gaps divide by the multiplier: 5 / 1.5 = 3.33 gives 3.
            Assert.Equal(3, StageCalculator.GetActualBlowingGap(5, 1.5));
            // Runs multiply: 1 x 0.1 = 0.1 still gives 1.
            Assert.Equal(1, StageCalculator.GetActualSprinklerRun(1, 0.1));
            // A gap of 0 stays 0.
            Assert.Equal(0, StageCalculator.GetActualSprinklerGap(0, 1.0));
            // A configured gap never floors to 0, which would mean running without a pause.
            Assert.Equal(1, StageCalculator.GetActualSprinklerGap(1, 1.5));
        }

        /// <summary>
        /// Periods number at least two and run from the window start to its end without gap or
        /// overlap. Their list order need not follow the clock, a window may wrap past midnight,
        /// and a window whose start equals its end means the whole day.
        /// </summary>
        [Fact]
        public void DayPeriodsMustChainOverTheWindow()
        {
            DayPeriod P(string start, string end) => new DayPeriod { Start = start, End = end, BlowingTime = 5, BlowingGap = 3, DosingTop = 10 };

            Assert.Null(DayPeriodManager.Validate(new[] { P("08:00", "12:00"), P("12:00", "18:00") }, "08:00", "18:00"));
            Assert.Null(DayPeriodManager.Validate(new[] { P("02:00", "06:00"), P("22:00", "02:00") }, "22:00", "06:00"));
            Assert.Null(DayPeriodManager.Validate(new[] { P("12:00", "00:00"), P("00:00", "12:00") }, "08:00", "08:00"));

            Assert.Contains("数量", DayPeriodManager.Validate(new[] { P("08:00", "18:00") }, "08:00", "18:00"));
            Assert.Contains("第 1 段开始", DayPeriodManager.Validate(new[] { P("09:00", "12:00"), P("12:00", "18:00") }, "08:00", "18:00"));
            Assert.Contains("空隙或重叠", DayPeriodManager.Validate(new[] { P("08:00", "11:00"), P("12:00", "18:00") }, "08:00", "18:00"));
            Assert.Contains("最后 1 段结束", DayPeriodManager.Validate(new[] { P("08:00", "12:00"), P("12:00", "17:00") }, "08:00", "18:00"));

            // Save refuses the broken chain, reports why and leaves day periods off.
            Assert.False(DayPeriodManager.Save(true, new List<DayPeriod> { P("09:00", "12:00"), P("12:00", "08:00") }, out string error));
            Assert.NotNull(error);
            Assert.False(DayPeriodManager.IsEnabled);
        }

        [Fact]
        public void PigAgeGrowsOncePerDayNotPerReload()
        {
            EnableStages(1000, 20);
            StageManager.Start();
            // The first tick after start counts as a new day.
            Assert.True(Wait.Until(() => StageManager.PigAge == 21, 3000));

            // Reloads must not count as new days: two reloads 1.5 s apart leave age 21 in memory
            // and in the table.
            StageManager.ReloadConfig();
            Thread.Sleep(1500);
            StageManager.ReloadConfig();
            Thread.Sleep(1500);
            Assert.Equal(21, StageManager.PigAge);
            Assert.Equal("21", ConfigData.GetOne("STAGE_PIG_AGE"));

            // The date changes: the last check was yesterday.
            typeof(StageManager).GetField("mLastCheckedDate", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, DateTime.Now.Date.AddDays(-1));
            // With yesterday as the last check, the next tick adds one day; the stored value is
            // polled separately, as its write comes later.
            Assert.True(Wait.Until(() => StageManager.PigAge == 22, 3000));
            Assert.True(Wait.Until(() => ConfigData.GetOne("STAGE_PIG_AGE") == "22", 3000));
        }

        [Fact]
        public void DayPeriodInForceCommitsItsOwnValues()
        {
            // Two periods over the whole day (the default window 08:00-08:00); the second starts at
            // the next full minute, or the one after when this one is nearly over.
            DateTime now = DateTime.Now;
            // Near midnight the boundary could fall on 00:00 (at 23:58:55 it would), which leaves
            // the first period 00:00 to 00:00. Sleeping out this minute and one more moves now
            // past midnight.
            if (now.Hour == 23 && now.Minute >= 58) Thread.Sleep((60 - now.Second + 1) * 1000 + 60000);
            now = DateTime.Now;
            // The next whole minute, or the one after when fewer than 10 s remain: 10:15:52 gives
            // 10:17. This leaves the early steps time before the switch.
            DateTime boundary = now.Date.AddHours(now.Hour).AddMinutes(now.Minute + (now.Second > 50 ? 2 : 1));
            string at = boundary.ToString("HH:mm");
            var periods = new List<DayPeriod>
            {
                new DayPeriod { Name = "正常", Start = "00:00", End = at, BlowingTime = 5, BlowingGap = 3, DosingTop = 10, SprinklerRun = 60, SprinklerGap = 60 },
                new DayPeriod { Name = "加强", Start = at, End = "00:00", BlowingTime = 8, BlowingGap = 2, DosingTop = 15, SprinklerRun = 90, SprinklerGap = 45 },
            };
            DayPeriodManager.Start();

            // Enabled in the stored config and reloaded: the next tick commits the period in force.
            ConfigData.UpdateValue("DAY_PERIOD_DATA", JsonConvert.SerializeObject(periods));
            ConfigData.UpdateValue("DAY_PERIOD_ENABLED", "True");
            DayPeriodManager.ReloadConfig();
            Assert.True(Wait.Until(() => CtrlManager.ActiveParams.BlowingTime == 5 && CtrlManager.ActiveParams.BlowingGap == 3, 3000));

            // Stage mode off: the values as entered.
            Assert.True(DayPeriodManager.Save(true, periods, out string error), error);
            // Before the boundary, period 0 is in force, and with stage mode off its values apply
            // unscaled.
            Assert.Equal(0, DayPeriodManager.CurrentPeriodIndex);
            var p = CtrlManager.ActiveParams;
            Assert.Equal((5, 3, 10, 60, 60), (p.BlowingTime, p.BlowingGap, p.DosingTop, p.SprinklerRun, p.SprinklerGap));
            Assert.Equal(5, CtrlManager.BlowingMinute);

            // Stage mode on with 1500 pigs (x1.5), converted as the previews convert them.
            EnableStages(1500, 20);
            p = CtrlManager.ActiveParams;
            // Period 0 at x1.5: time 5 x 1.5 = 7.5 gives 8, gap 3 / 1.5 = 2, top 10 x 1.5 = 15,
            // run 60 x 1.5 = 90, sprinkler gap 60 / 1.5 = 40.
            Assert.Equal((8, 2, 15, 90, 40), (p.BlowingTime, p.BlowingGap, p.DosingTop, p.SprinklerRun, p.SprinklerGap));
            Assert.Equal(180, p.DosingUse);

            // Once the clock passes the second period's start.
            Assert.True(Wait.Until(() => DateTime.Now >= boundary.AddSeconds(3), 200000));
            // The 200 s limit covers the longest wait, just over two minutes to the boundary, plus
            // 3 s for a tick to switch periods.
            p = CtrlManager.ActiveParams;
            // Period 1 at x1.5: time 8 x 1.5 = 12, gap 2 / 1.5 = 1.33 gives 1, run 90 x 1.5 = 135,
            // sprinkler gap 45 / 1.5 = 30.
            Assert.Equal(1, DayPeriodManager.CurrentPeriodIndex);
            // 15 s x 1.5 = 22.5 rounds half up to 23.
            Assert.Equal((12, 1, 23, 135, 30), (p.BlowingTime, p.BlowingGap, p.DosingTop, p.SprinklerRun, p.SprinklerGap));
            // Lets the background writes finish before Dispose stops the managers.
            Settle();
        }
    }
}
