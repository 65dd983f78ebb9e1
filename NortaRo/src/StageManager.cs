/*
 * Keeps the active growth stage, pig count and pig age in static fields, loads them from config
 * storage, and commits scaled parameters to CtrlManager. Start loads the config and starts a timer
 * that ticks every second. After the timer sends the deferred restart of blowing and sprinkler, it
 * ticks once a minute. On each new calendar day the tick raises the pig age, which can switch the
 * stage. When DayPeriodManager accepts an apply request, its period values win; otherwise the
 * stage values or the manual snapshot are committed. Storage writes run on background tasks and
 * report failures only to the log.
 */
using PrilaNia;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NortaRo {
    public static class StageManager {
        /// <summary>
        /// Created by Start and disposed by Stop. OnTimerTick retimes it from one second to one
        /// minute.
        /// </summary>
        static Timer mAutoCheckTimer;

        /// <summary>
        /// 猪龄上限（天）；达到后自动关闭阶段切换。
        /// </summary>
        const int MAX_PIG_AGE = 999;

        public static void Start() {
            Load();
            // Setting the last check to yesterday makes the first tick after start count today as
            // a new day, so the age goes up by one.
            mLastCheckedDate = DateTime.Now.Date.AddDays(-1);
            mIsRunning = true;
            // The first callback comes after 1 s, and callbacks repeat every 1 s until OnTimerTick
            // changes the period.
            mAutoCheckTimer = new Timer(OnTimerTick, null, 1000, 1000); // Check every 1s
            // 等网络注册完成后再补发启动
            if (mEnabled && mStages.Count > 0 && mCurrentIndex >= 0 && mCurrentIndex < mStages.Count) {
                // Blowing is not started here. The flag defers it to the first tick on which
                // NetManager.IsKey is true.
                mPendingAutoStart = true;
            }
            LogData.ToAdd("StageManager 已启动");
        }

        /// <summary>阶段配置保存后重新加载</summary>
        public static void ReloadConfig() {
            // Only the fields are reloaded. The timer and mLastCheckedDate are left as they are,
            // so day counting carries on.
            Load();
        }

        public static void Stop() {
            mIsRunning = false;
            // After this, mIsRunning is false, so any tick still in flight returns at once.
            mAutoCheckTimer?.Dispose();
            mAutoCheckTimer = null;
            LogData.ToAdd("StageManager 已停止");
        }

        static void Load() {
            lock (mLock) {
                // Only the text "True", in any letter case, turns staging on. A missing value or
                // any other text reads as off.
                mEnabled = string.Equals(ConfigData.GetOne("STAGE_ENABLED"), "True", StringComparison.OrdinalIgnoreCase);
                int.TryParse(ConfigData.GetOne("STAGE_PIG_COUNT"), out mPigCount);
                // TryParse stores 0 on failure. A missing STAGE_CURRENT therefore selects the
                // first stage, and a missing pig age starts at 0.
                int.TryParse(ConfigData.GetOne("STAGE_CURRENT"), out mCurrentIndex);
                mAutoSwitch = string.Equals(ConfigData.GetOne("STAGE_AUTO_SWITCH"), "True", StringComparison.OrdinalIgnoreCase);
                int.TryParse(ConfigData.GetOne("STAGE_PIG_AGE"), out mPigAge);
                // 天龄自增开关（未配置时默认开启）
                mAgeAutoInc = !string.Equals(ConfigData.GetOne("STAGE_AGE_AUTO_INC"), "False", StringComparison.OrdinalIgnoreCase);
                // For example, 50 is logged and kept as 50, so the apply step below is skipped. A
                // count of 0 or a missing count is logged, then becomes 1000, which is in range,
                // so the stage is still applied.
                if (mPigCount < StageCalculator.MIN_PIG_COUNT || mPigCount > StageCalculator.MAX_PIG_COUNT) {
                    LogData.ToAdd($"猪只数量 {mPigCount} 超出范围 {StageCalculator.MIN_PIG_COUNT}-{StageCalculator.MAX_PIG_COUNT}，请在阶段配置中修改；阶段参数暂不自动套用");
                    if (mPigCount < 1) mPigCount = 1000;  // 仅在完全无效时兜底
                }
                // An empty STAGE_DATA leaves the earlier list in place. JSON "null" gives an empty
                // list.
                string s = ConfigData.GetOne("STAGE_DATA");
                if (!string.IsNullOrEmpty(s)) {
                    try { mStages = JsonConvert.DeserializeObject<List<StageConfig>>(s) ?? new List<StageConfig>(); }
                    catch (Exception ex) {
                        LogData.ToAdd("阶段数据解析失败: " + ex.Message);
                        mStages = new List<StageConfig>();
                    }
                }
                // 仅在配置完好时套用当前阶段参数
                if (mEnabled && mPigCount >= StageCalculator.MIN_PIG_COUNT && mPigCount <= StageCalculator.MAX_PIG_COUNT
                    && mStages.Count > 0 && mCurrentIndex >= 0 && mCurrentIndex < mStages.Count) {
                    // Parameters are committed without restarting blowing. Start defers the
                    // restart through mPendingAutoStart.
                    applyStageInternal(mStages[mCurrentIndex], mPigCount, false);
                }
            }
        }

        private static void OnTimerTick(object state) {
            // Runs on a thread-pool thread. Nothing happens while staging is off, including the
            // deferred restart and age counting.
            if (!mIsRunning || !mEnabled) return;

            try {
                // 注册完成后补发重启恢复的送风
                if (mPendingAutoStart && NetManager.IsKey) {
                    mPendingAutoStart = false;
                    // After the deferred start, ticks come once a minute, which is still often
                    // enough to notice a date change.
                    mAutoCheckTimer?.Change(60000, 60000);
                    if (mEnabled && mStages.Count > 0 && mCurrentIndex >= 0 && mCurrentIndex < mStages.Count) {
                        var stageR = mStages[mCurrentIndex];
                        // Parameters are committed first. The CtrlManager blowing values read next
                        // are therefore taken after this commit.
                        ApplyCurrentEffective();
                        double multR = StageCalculator.GetMultiplier(mPigCount);
                        // 日作业区间启用时使用当前已下发的送风参数
                        int arR = DayPeriodManager.IsEnabled ? CtrlManager.BlowingMinute : StageCalculator.GetActualBlowingTime(stageR.BlowingTime, multR);
                        if (arR > 0 && !CtrlManager.IsBlowing) {
                            // For example, a gap of 5 at 1.2 gives 4.17, which floors to 4
                            // minutes.
                            int gapR = DayPeriodManager.IsEnabled ? CtrlManager.BlowingGap : StageCalculator.GetActualBlowingGap(stageR.BlowingGap, multR);
                            CtrlManager.StartBlowing(arR, 1, gapR);
                            LogData.ToAdd("阶段自动启动送风（注册完成后补发）");
                        }

                        // 恢复喷淋 - 只有阶段数据启用且喷淋总开关打开时才恢复
                        if (stageR.SprinklerEnabled) {
                            // The sprinkler is only turned back on when the master switch already
                            // reads on. Otherwise the skip is logged.
                            if (CtrlManager.IsSprinklerOn) {
                                CtrlManager.ChangeSprinklerOn(true);
                            } else {
                                LogData.ToAdd("重启恢复喷淋被跳过：喷淋总开关已关闭");
                            }
                        }
                    }
                }

                // 天龄自增或自动切换关闭时跳过
                if (mAgeAutoInc && mAutoSwitch) {
                    var today = DateTime.Now.Date;
                    // Only one day is added per pass, however many days have gone by. If either
                    // switch was off for several days, only one step is counted. A clock set
                    // backwards adds nothing until the date passes mLastCheckedDate again.
                    if (today > mLastCheckedDate) {
                        mLastCheckedDate = today;

                        // 天龄封顶 999 天
                        if (mPigAge >= MAX_PIG_AGE) {
                            LogData.ToAdd($"天龄已达上限{MAX_PIG_AGE}天，自动关闭切换");
                            mAutoSwitch = false;
                            ConfigData.UpdateValue("STAGE_AUTO_SWITCH", "False");
                            return;
                        }
                        int newAge = mPigAge + 1;
                        mPigAge = newAge;  // 先改内存，异步落库
                        // newAge is captured as a copy, so the background write stores this tick's
                        // value.
                        System.Threading.Tasks.Task.Run(() => {
                            try { ConfigData.UpdateValue("STAGE_PIG_AGE", newAge.ToString()); }
                            catch (Exception ex) { LogData.ToAdd("天龄保存失败: " + ex.Message); }
                        });
                        // The stage check runs on the timer thread right after the in-memory age
                        // has changed.
                        checkAndSwitchInternal(newAge);
                        LogData.ToAdd($"天龄自动递增至{newAge}天");
                    }
                }
            }
            catch (Exception ex) {
                LogData.ToAdd("StageManager 定时器异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the first stage whose inclusive age range contains the age. With the default
        /// stages, age 31 gives index 1. Ages inside no range, such as 5 or 200 with the defaults,
        /// leave the current stage unchanged, as does a match on the current index.
        /// </summary>
        static void checkAndSwitchInternal(int age) {
            if (!mEnabled || !mAutoSwitch || mStages.Count == 0) return;

            int foundIdx = -1;
            lock (mLock) {
                for (int i = 0; i < mStages.Count; i++) {
                    if (age >= mStages[i].AgeStart && age <= mStages[i].AgeEnd) { foundIdx = i; break; }
                }
            }
            if (foundIdx >= 0 && foundIdx != mCurrentIndex) {
                mCurrentIndex = foundIdx;
                // 阶段切换前先停止送风
                if (CtrlManager.IsBlowing) CtrlManager.StopBlowing();
                // autoStart true stops and restarts blowing with the new durations.
                applyStageInternal(mStages[foundIdx], mPigCount, true);
                // Persists the stage list, the index, the pig count and the age on a background
                // task.
                Save();
                LogData.ToAdd($"自动切换至[{mStages[foundIdx].Name}]，猪龄{age}天");
            }
        }

        static void applyStageInternal(StageConfig stage, int pigCount, bool autoStart = false) {
            // 防御：猪只数小于 1 时按 1 计算
            if (pigCount < 1) pigCount = 1;
            double mult = StageCalculator.GetMultiplier(pigCount);

            // 日作业区间开启时由 DayPeriodManager 按猪只数缩放下发当前时段参数；
            // 未接管时再按阶段基准计算。
            if (DayPeriodManager.IsEnabled) {
                // Dosing use still comes from the stage when daily periods take over. For example,
                // 120 s at 1.2 gives 144 s.
                int stageDoseUse = StageCalculator.GetActualDosingUse(stage.DosingUse, mult);
                bool stageSprKeep = stage.SprinklerEnabled && CtrlManager.IsSprinklerOn;
                // When TryApplyCurrent returns false, the stage values below are used instead.
                if (DayPeriodManager.TryApplyCurrent(pigCount, true, stageDoseUse, stageSprKeep, autoStart))
                    return;
            }

            int actBlow = StageCalculator.GetActualBlowingTime(stage.BlowingTime, mult);
            bool sprKeep = stage.SprinklerEnabled && CtrlManager.IsSprinklerOn;

            // The RuntimeParams constructor clamps these values again. A sprinkler run of 0 stays
            // 0.
            var p = new RuntimeParams(
                actBlow,
                StageCalculator.GetActualBlowingGap(stage.BlowingGap, mult),
                StageCalculator.GetActualDosingTop(stage.DosingTop, mult),
                StageCalculator.GetActualDosingUse(stage.DosingUse, mult),
                StageCalculator.GetActualSprinklerRun(stage.SprinklerRun, mult),
                StageCalculator.GetActualSprinklerGap(stage.SprinklerGap, mult),
                sprKeep);

            // 换批/阶段切换：替换运行态参数
            CtrlManager.CommitRuntimeParams(p);

            // 自动启动送风（切换/进入阶段后立即启动新周期）
            if (autoStart) {
                // Stopping first makes StartBlowing begin a new cycle with the new durations.
                if (CtrlManager.IsBlowing) CtrlManager.StopBlowing();
                if (actBlow > 0) {
                    CtrlManager.StartBlowing(actBlow, 1, p.BlowingGap);
                }
                // This only logs. The sprinkler state is left as CommitRuntimeParams set it
                // through sprKeep.
                if (stage.SprinklerEnabled && !CtrlManager.IsSprinklerOn) {
                    LogData.ToAdd("阶段含喷淋配置，但喷淋总开关已关闭，喷淋不运行");
                }
            }
        }

        public static void SetPigAge(int age) {
            // 限制在 0–999
            mPigAge = Math.Max(0, Math.Min(age, MAX_PIG_AGE));
            System.Threading.Tasks.Task.Run(() => {
                // The lambda reads mPigAge when it runs, so a later call made before it runs
                // stores the newer age.
                try { ConfigData.UpdateValue("STAGE_PIG_AGE", mPigAge.ToString()); }
                catch (Exception ex) { LogData.ToAdd("天龄保存失败: " + ex.Message); }
            });
            // Switches only when staging and auto switch are both on, and only if the new age
            // falls in a different stage.
            checkAndSwitchInternal(mPigAge);
        }

        public static void SetPigCount(int count) {
            // 拒绝越界写入
            if (count < StageCalculator.MIN_PIG_COUNT || count > StageCalculator.MAX_PIG_COUNT) {
                LogData.ToAdd($"猪只数量 {count} 非法，须在 {StageCalculator.MIN_PIG_COUNT}-{StageCalculator.MAX_PIG_COUNT} 之间");
                return;
            }
            // The count is kept in memory. It reaches storage only through Save, which runs after
            // an automatic stage switch.
            mPigCount = count;
            ApplyCurrentEffective();
        }

        /// <summary>
        /// 按“阶段开关 × 日作业区间开关 × 当前猪只数”重算生效参数。
        /// </summary>
        public static void ApplyCurrentEffective() {
            // A valid stage state needs staging on and an index inside the list. For example, an
            // empty list is never valid.
            bool validStageState = mEnabled && mStages.Count > 0 && mCurrentIndex >= 0 && mCurrentIndex < mStages.Count;
            int pigCount = mPigCount;
            StageConfig stageForSprinkler = validStageState ? mStages[mCurrentIndex] : null;
            double mult = StageCalculator.GetMultiplier(pigCount);
            int doseUse = validStageState
                ? StageCalculator.GetActualDosingUse(stageForSprinkler.DosingUse, mult)
                : Math.Max(1, CtrlManager.ActiveParams.DosingUse);
            bool sprKeep = validStageState
                ? (stageForSprinkler.SprinklerEnabled && CtrlManager.IsSprinklerOn)
                : CtrlManager.ActiveParams.SprinklerOpen;

            // TryApplyCurrent is asked first whatever its enabled state. If it returns true,
            // nothing more is applied here.
            if (DayPeriodManager.TryApplyCurrent(pigCount, validStageState, doseUse, sprKeep, false)) return;

            // Only when staging is invalid and daily periods are off does the manual snapshot come
            // back.
            if (validStageState) applyStageInternal(stageForSprinkler, pigCount, false);
            else if (!DayPeriodManager.IsEnabled) RestoreManualParams();
        }

        /// <summary>
        /// 异步应用阶段：立即进内存；DB 写入失败不抛，仅通过 callback 上报 UI。
        /// </summary>
        public static void ApplyStageAsync(int index, Action<bool, string> callback) {
            // An invalid index reports failure synchronously, on the caller's thread.
            if (index < 0 || index >= mStages.Count) { callback?.Invoke(false, "无效阶段索引"); return; }
            // Each call takes a new version number. Only the callback whose version is still the
            // latest one runs.
            int verAtApply = Interlocked.Increment(ref mApplyVersion);
            mCurrentIndex = index;
            // 手动切换阶段后立即启动新周期
            applyStageInternal(mStages[index], mPigCount, true);
            // The write runs under mLock so that serialization does not overlap Load replacing
            // mStages.
            Task.Run(() => {
                        try {
                            lock (mLock) {
                                ConfigData.UpdateValue("STAGE_DATA", JsonConvert.SerializeObject(mStages));
                                ConfigData.UpdateValue("STAGE_CURRENT", mCurrentIndex.ToString());
                            }
                            return (true, "");
                        }
                        catch (Exception ex) { return (false, "数据库写入失败: " + ex.Message); }
                    }).ContinueWith(t => {
                        // 已有更新的应用请求 → 跳过回调
                        if (verAtApply != mApplyVersion) return;
                        // The lambda catches its own exceptions, so the task finishes with a
                        // (success, message) tuple for Result.
                        bool ok = t.Result.Item1;
                        string err = t.Result.Item2;
                        if (!ok) LogData.ToAdd("阶段落库失败: " + err);
                        // The callback is marshalled to the WPF dispatcher thread. If there is no
                        // current Application, the callback is not invoked.
                        System.Windows.Application.Current?.Dispatcher?.Invoke(() => callback?.Invoke(ok, err));
                    });
        }

        public static void SnapshotManualParams() {
            // Stores the active values as text under the MANUAL_ keys that RestoreManualParams
            // reads back.
            RuntimeParams ap = CtrlManager.ActiveParams;
            ConfigData.UpdateValue(new System.Collections.Generic.Dictionary<string, object> {
                { "MANUAL_BLOWING_TIME", ap.BlowingTime.ToString() },
                { "MANUAL_BLOWING_GAP", ap.BlowingGap.ToString() },
                { "MANUAL_DOSING_TOP", ap.DosingTop.ToString() },
                { "MANUAL_DOSING_USE", ap.DosingUse.ToString() },
                { "MANUAL_SPRINKLER_RUN", ap.SprinklerRun.ToString() },
                { "MANUAL_SPRINKLER_GAP", ap.SprinklerGap.ToString() },
                { "MANUAL_SPRINKLER_OPEN", ap.SprinklerOpen.ToString() },
            });
            LogData.ToAdd("手动参数快照完成");
        }

        /// <summary>
        /// 恢复手动参数快照。
        /// keepStopped: 保持喷淋停止（防重启后自动启动）
        /// </summary>
        public static void RestoreManualParams(bool keepStopped = false) {
            string blow = ConfigData.GetOne("MANUAL_BLOWING_TIME");
            // The MANUAL_BLOWING_TIME key marks whether a snapshot exists at all.
            if (string.IsNullOrEmpty(blow)) {
                LogData.ToAdd("无手动参数快照，跳过恢复");
                return;
            }
            int.TryParse(blow, out int bt);
            // A missing key parses to 0. RuntimeParams lifts that to 1 for blowing and dosing and
            // keeps 0 for the sprinkler values.
            int.TryParse(ConfigData.GetOne("MANUAL_BLOWING_GAP"), out int gap);
            int.TryParse(ConfigData.GetOne("MANUAL_DOSING_TOP"), out int dTop);
            int.TryParse(ConfigData.GetOne("MANUAL_DOSING_USE"), out int dUse);
            int.TryParse(ConfigData.GetOne("MANUAL_SPRINKLER_RUN"), out int sprRun);
            int.TryParse(ConfigData.GetOne("MANUAL_SPRINKLER_GAP"), out int sprGap);
            bool sprOpen;
            // bool.TryParse accepts the "True" or "False" text that ToString wrote, and gives
            // false otherwise.
            bool.TryParse(ConfigData.GetOne("MANUAL_SPRINKLER_OPEN"), out sprOpen);
            if (keepStopped) sprOpen = false;  // 不重启喷淋

            CtrlManager.CommitRuntimeParams(new RuntimeParams(bt, gap, dTop, dUse, sprRun, sprGap, sprOpen));
            CtrlManager.AutoWater = bool.Parse(ConfigData.GetOne("AUTO_WATER"));
            CtrlManager.AutoDosing = bool.Parse(ConfigData.GetOne("AUTO_DOSING"));

            LogData.ToAdd(keepStopped ? "手动参数已恢复（设备保持停止）" : "手动参数已恢复");
        }

        private static void Save() {
            // Fire and forget: callers get no result, and failures only reach the log.
            Task.Run(() => {
                try {
                    lock (mLock) {
                        ConfigData.UpdateValue("STAGE_DATA", JsonConvert.SerializeObject(mStages));
                        ConfigData.UpdateValue("STAGE_CURRENT", mCurrentIndex.ToString());
                        ConfigData.UpdateValue("STAGE_PIG_COUNT", mPigCount.ToString());
                        ConfigData.UpdateValue("STAGE_PIG_AGE", mPigAge.ToString());
                    }
                }
                catch (Exception ex) {
                    LogData.ToAdd("阶段配置保存失败: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Builds a new list on each call. The age ranges run from 10 to 150 without gaps, so ages
        /// below 10 or above 150 match no default stage.
        /// </summary>
        public static List<StageConfig> GetDefaultStages() {
            return new List<StageConfig> {
                new StageConfig { Name = "保育前期", AgeStart = 10,  AgeEnd = 30,
                    BlowingTime = 5,   BlowingGap = 5,  DosingTop = 10,  DosingUse = 120,
                    SprinklerRun = 0,  SprinklerGap = 0, SprinklerEnabled = false },
                new StageConfig { Name = "保育后期", AgeStart = 31,  AgeEnd = 70,
                    BlowingTime = 8,   BlowingGap = 5,  DosingTop = 10,  DosingUse = 120,
                    SprinklerRun = 60, SprinklerGap = 60, SprinklerEnabled = false },
                new StageConfig { Name = "育肥前期", AgeStart = 71,  AgeEnd = 110,
                    BlowingTime = 10,  BlowingGap = 3,  DosingTop = 10,  DosingUse = 120,
                    SprinklerRun = 60, SprinklerGap = 60, SprinklerEnabled = true },
                new StageConfig { Name = "育肥后期", AgeStart = 111, AgeEnd = 150,
                    BlowingTime = 10,  BlowingGap = 3,  DosingTop = 12,  DosingUse = 90,
                    SprinklerRun = 60, SprinklerGap = 60, SprinklerEnabled = true },
            };
        }

        /// <summary>
        /// Load replaces this list as a whole under mLock. Stage lookups and saves also take the
        /// lock.
        /// </summary>
        static List<StageConfig> mStages = new List<StageConfig>();
        static volatile int mCurrentIndex = 0;
        static volatile int mPigCount = 1000;
        static volatile int mPigAge = 0;
        static volatile bool mEnabled = false;
        static volatile bool mAutoSwitch = true;
        static volatile bool mAgeAutoInc = true;  // 天龄自增开关
        /// <summary>
        /// Start sets this to yesterday. The timer then moves it to each new date.
        /// </summary>
        static DateTime mLastCheckedDate = DateTime.MinValue;  // Start 时设为昨天
        static readonly object mLock = new object();
        static volatile bool mIsRunning = false;
        /// <summary>
        /// Changed only through Interlocked.Increment in ApplyStageAsync.
        /// </summary>
        static int mApplyVersion = 0;  // ApplyStageAsync 版本号，防连续点击回退
        static volatile bool mPendingAutoStart = false;  // 启动恢复时等注册完成后补发送风

        public static bool IsEnabled => mEnabled;
        public static bool IsAutoSwitch => mAutoSwitch;
        public static bool IsAgeAutoInc => mAgeAutoInc;
        public static int CurrentIndex => mCurrentIndex;
        public static int PigCount => mPigCount;
        public static int PigAge => mPigAge;
        /// <summary>
        /// Returns the live list, so changes made by callers are what later saves serialize.
        /// </summary>
        public static List<StageConfig> Stages => mStages;
        public static StageConfig CurrentStage {
            get {
                // Returns null when the index lies outside the list, for example when the list is
                // empty.
                if (mCurrentIndex >= 0 && mCurrentIndex < mStages.Count) return mStages[mCurrentIndex];
                return null;
            }
        }
    }
}
