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
        public ControlTests()
        {
            TestDb.UseNewFile();
            DataManager.InitDatabase();
            CtrlManager.Init();
            DeviceManager.Init();
            StageManager.ReloadConfig();
            DayPeriodManager.ReloadConfig();
        }

        public void Dispose()
        {
            StageManager.Stop();
            DayPeriodManager.Stop();
        }

        /// <summary>Lets the background writes of CommitRuntimeParams land.</summary>
        static void Settle() => Thread.Sleep(1500);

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

        [Fact]
        public void ManualValuesSurviveStageModeOnAndOff()
        {
            // Home page keypads, then ParamWin.
            ConfigData.UpdateValue("BLOWING_TIME", 7.0);
            CtrlManager.ReloadBlowingParams();
            ConfigData.UpdateValue("BLOWING_GAP", 4.0);
            CtrlManager.ReloadBlowingParams();
            ConfigData.UpdateValue("AUTO_DOSING_USE", 100.0);
            CtrlManager.UpdateDosing();

            EnableStages(1000, 20);
            Assert.Equal(5, CtrlManager.BlowingMinute);
            Settle();

            // As StageConfigWin turns it off, with no day periods.
            ConfigData.UpdateValue("STAGE_ENABLED", "False");
            StageManager.ReloadConfig();
            CtrlManager.StopDevices();
            StageManager.RestoreManualParams();
            Settle();

            Assert.Equal(7, CtrlManager.BlowingMinute);
            Assert.Equal(4, CtrlManager.BlowingGap);
            Assert.Equal(100 * 60, CtrlManager.DosingSecond);
            Assert.Equal(7, CtrlManager.ActiveParams.BlowingTime);
            Assert.Equal(100, CtrlManager.ActiveParams.DosingUse);
            Assert.Equal("7", ConfigData.GetOne("BLOWING_TIME"));
            Assert.Equal("4", ConfigData.GetOne("BLOWING_GAP"));
            Assert.Equal("100", ConfigData.GetOne("AUTO_DOSING_USE"));
        }

        [Fact]
        public void PigAgeGrowsOncePerDayNotPerReload()
        {
            EnableStages(1000, 20);
            StageManager.Start();
            // The first tick after start counts as a new day.
            Assert.True(Wait.Until(() => StageManager.PigAge == 21, 3000));

            StageManager.ReloadConfig();
            Thread.Sleep(1500);
            StageManager.ReloadConfig();
            Thread.Sleep(1500);
            Assert.Equal(21, StageManager.PigAge);
            Assert.Equal("21", ConfigData.GetOne("STAGE_PIG_AGE"));

            // The date changes: the last check was yesterday.
            typeof(StageManager).GetField("mLastCheckedDate", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, DateTime.Now.Date.AddDays(-1));
            Assert.True(Wait.Until(() => StageManager.PigAge == 22, 3000));
            Assert.True(Wait.Until(() => ConfigData.GetOne("STAGE_PIG_AGE") == "22", 3000));
        }

        [Fact]
        public void DayPeriodInForceCommitsItsOwnValues()
        {
            // Two periods over the whole day (the default window 08:00-08:00); the second starts at
            // the next full minute, or the one after when this one is nearly over.
            DateTime now = DateTime.Now;
            if (now.Hour == 23 && now.Minute >= 58) Thread.Sleep((60 - now.Second + 1) * 1000 + 60000);
            now = DateTime.Now;
            DateTime boundary = now.Date.AddHours(now.Hour).AddMinutes(now.Minute + (now.Second > 50 ? 2 : 1));
            string at = boundary.ToString("HH:mm");
            var periods = new List<DayPeriod>
            {
                new DayPeriod { Name = "正常", Start = "00:00", End = at, BlowingTime = 5, BlowingGap = 3, DosingTop = 10, SprinklerRun = 60, SprinklerGap = 60 },
                new DayPeriod { Name = "加强", Start = at, End = "00:00", BlowingTime = 8, BlowingGap = 2, DosingTop = 15, SprinklerRun = 90, SprinklerGap = 45 },
            };
            DayPeriodManager.Start();

            // Stage mode off: the values as entered.
            Assert.True(DayPeriodManager.Save(true, periods, out string error), error);
            Assert.Equal(0, DayPeriodManager.CurrentPeriodIndex);
            var p = CtrlManager.ActiveParams;
            Assert.Equal((5, 3, 10, 60, 60), (p.BlowingTime, p.BlowingGap, p.DosingTop, p.SprinklerRun, p.SprinklerGap));
            Assert.Equal(5, CtrlManager.BlowingMinute);

            // Stage mode on with 1500 pigs (x1.5), converted as the previews convert them.
            EnableStages(1500, 20);
            p = CtrlManager.ActiveParams;
            Assert.Equal((8, 2, 15, 90, 40), (p.BlowingTime, p.BlowingGap, p.DosingTop, p.SprinklerRun, p.SprinklerGap));
            Assert.Equal(180, p.DosingUse);

            // Once the clock passes the second period's start.
            Assert.True(Wait.Until(() => DateTime.Now >= boundary.AddSeconds(3), 200000));
            p = CtrlManager.ActiveParams;
            Assert.Equal(1, DayPeriodManager.CurrentPeriodIndex);
            Assert.Equal((12, 1, 22, 135, 30), (p.BlowingTime, p.BlowingGap, p.DosingTop, p.SprinklerRun, p.SprinklerGap));
            Settle();
        }
    }
}
