/*
 * Chooses, by clock time, which day period inside the device's blowing window is in force, and
 * commits that period's blowing, dosing and sprinkler values to CtrlManager while the controller
 * thread keeps running. The period list and enabled flag come from DAY_PERIOD_ENABLED and
 * DAY_PERIOD_DATA through Load, or from Save after Validate has checked that the periods chain end
 * to start across the window. A one-second timer matches the current index and calls
 * TryApplyCurrent when it differs from mCurrentPeriodIndex. mLock guards the list, the flag and
 * the index, and StageManager supplies the pig count, stage dosing and sprinkler state used to
 * build each commit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PrilaNia;
using Newtonsoft.Json;

namespace NortaRo
{
    /// <summary>
    /// 时间阶段管理器（main_loop 无感耦合）。
    /// 独立守护线路，档位切换仅为提交 RuntimeParams，输送 Ctrl 线程不停顿。
    /// </summary>
    public static class DayPeriodManager
    {
        /// <summary>
        /// MIN_PERIODS is enforced by Load, Validate and TryApplyCurrent; MAX_PERIODS only by
        /// Validate.
        /// </summary>
        public const int MIN_PERIODS = 2;
        public const int MAX_PERIODS = 3;
        public const int MIN_PIG = 100;
        public const int MAX_PIG = 1500;

        private static readonly object mLock = new object();
        /// <summary>
        /// Load and Save replace this list as a whole under mLock; the Periods getter hands out the
        /// current reference without taking the lock.
        /// </summary>
        private static List<DayPeriod> mPeriods = new List<DayPeriod>();
        private static bool mEnabled = false;
        /// <summary>
        /// -1 means no period is committed yet, so the next tick that matches any period treats it
        /// as a change and commits it.
        /// </summary>
        private static int mCurrentPeriodIndex = -1;
        private static Timer mBoundaryTimer;
        private static bool mIsRunning = false;

        public static bool IsEnabled { get { return mEnabled; } }

        public static List<DayPeriod> Periods { get { return mPeriods; } }

        public static int CurrentPeriodIndex { get { return mCurrentPeriodIndex; } }

        /// <summary>启动守护；开启窗内立即匹配当前档位。</summary>
        public static void Start()
        {
            Load();
            mIsRunning = true;
            // The first tick comes one second after Start; the block below commits the current
            // period at once instead of waiting for it.
            mBoundaryTimer = new Timer(OnTimerTick, null, 1000, 1000);

            if (mEnabled)
            {
                bool stageEnabled = StageManager.IsEnabled;
                int pig = StageManager.PigCount;
                StageConfig stage = StageManager.CurrentStage;
                double m = StageCalculator.GetMultiplier(pig);
                // With stages on, dosing is the stage's DosingUse scaled by the pig multiplier;
                // otherwise it is the active value, raised to at least 1.
                int dosing = stageEnabled && stage != null
                    ? StageCalculator.GetActualDosingUse(stage.DosingUse, m)
                    : Math.Max(1, CtrlManager.ActiveParams.DosingUse);
                // With stages on, the sprinkler stays open only if the stage allows it and it is
                // on now; otherwise the active setting is kept.
                bool spOpen = stageEnabled
                    ? (stage != null && stage.SprinklerEnabled && CtrlManager.IsSprinklerOn)
                    : CtrlManager.ActiveParams.SprinklerOpen;
                TryApplyCurrent(pig, stageEnabled, dosing, spOpen, forceStart: false);
            }

            LogData.ToAdd("DayPeriodManager 已启动");
        }

        public static void Stop()
        {
            mIsRunning = false;
            mBoundaryTimer?.Dispose();
            mBoundaryTimer = null;
            LogData.ToAdd("DayPeriodManager 已停止");
        }

        /// <summary>重新读库并校验。</summary>
        public static void ReloadConfig()
        {
            Load();
        }

        private static void Load()
        {
            lock (mLock)
            {
                // Compared ignoring case, so "true" or "TRUE" also enable; any other text,
                // including a missing value, disables.
                mEnabled = string.Equals(
                    ConfigData.GetOne("DAY_PERIOD_ENABLED"), "True", StringComparison.OrdinalIgnoreCase);

                string raw = ConfigData.GetOne("DAY_PERIOD_DATA");
                mPeriods = new List<DayPeriod>();
                if (!string.IsNullOrEmpty(raw))
                {
                    try
                    {
                        // A stored JSON null deserializes to null, hence the fallback to an empty
                        // list.
                        mPeriods = JsonConvert.DeserializeObject<List<DayPeriod>>(raw) ?? new List<DayPeriod>();
                    }
                    catch (Exception ex)
                    {
                        LogData.ToAdd("时间阶段数据解析失败: " + ex.Message);
                        mPeriods = new List<DayPeriod>();
                    }
                }

                // Only the in-memory flag is cleared; the stored value stays "True", so a later
                // reload checks the periods again.
                if (mEnabled && mPeriods.Count < MIN_PERIODS)
                {
                    LogData.ToAdd($"时间阶段已启用但配置不足 {MIN_PERIODS} 段，本次不接管参数");
                    mEnabled = false;
                }

                // No period counts as applied yet, so the timer commits the one in force on its
                // next tick.
                mCurrentPeriodIndex = -1;
            }
        }

        /// <summary>
        /// 校验段列表：按设备开启窗首尾相接（非 0:00 起算、非硬等分）；3.0 降序等 UI 引导，此处只判逻辑。
        /// </summary>
        public static string Validate(IList<DayPeriod> periods, string blowingStart, string blowingEnd)
        {
            if (periods == null || periods.Count < MIN_PERIODS || periods.Count > MAX_PERIODS)
                return $"时间段数量须为 {MIN_PERIODS}–{MAX_PERIODS} 段";

            // Every check below runs on the chain order, so the period numbers in the returned
            // messages count from the window start rather than from input order; null means the
            // list is valid.
            List<DayPeriod> chain = OrderFromWindow(periods, blowingStart, blowingEnd);
            for (int i = 0; i < chain.Count; i++)
            {
                // EffectiveFactor turns a zero or negative factor into 1.0, so such a period
                // passes this range check.
                double f = chain[i].EffectiveFactor;
                if (f < 0.1 || f > 5.0)
                    return $"第 {i + 1} 段强度系数须在 0.1–5.0 之间";
            }

            int winStart = DayPeriod.ParseMinutes(blowingStart);
            int winEnd = DayPeriod.ParseMinutes(blowingEnd);
            // Equal ends mean a whole-day window, such as 00:00–00:00 or 08:00–08:00; a start
            // later than the end, such as 20:00–06:00, wraps past midnight.
            bool isFullDay = winStart == winEnd;
            bool wrapNight = !isFullDay && winStart > winEnd;

            int firstStart = DayPeriod.ParseMinutes(chain[0].Start);
            int lastEnd = DayPeriod.ParseMinutes(chain[chain.Count - 1].End);
            // A whole-day window has its chain sorted by start, so the first period must begin at
            // 00:00 whatever the window's own start is.
            int expectFirstStart = isFullDay ? 0 : winStart;
            if (firstStart != expectFirstStart)
            {
                if (!isFullDay)
                    return "第 1 段开始时间须等于设备开启窗开始时间";
                return "全天窗第 1 段开始时间须为 00:00";
            }

            for (int i = 0; i < chain.Count - 1; i++)
            {
                int end = DayPeriod.ParseMinutes(chain[i].End);
                int nextStart = DayPeriod.ParseMinutes(chain[i + 1].Start);
                if (end != nextStart)
                    return $"第 {i + 1} 段与第 {i + 2} 段之间有空隙或重叠，须首尾相接";
            }

            if (wrapNight)
            {
                if (lastEnd != winEnd)
                    return "最后 1 段结束时间须等于设备开启窗结束时间";
            }
            else if (isFullDay)
            {
                // ParseMinutes never returns 1440, so a last end of "00:00" parses to 0 and is
                // read as midnight; "24:00" also passes, because its invalid hour becomes 0.
                if ((lastEnd == 0 ? 1440 : lastEnd) != 1440)
                    return "最后 1 段结束时间须等于设备开启窗结束时间（全天窗应到 24:00/00:00）";
            }
            else
            {
                if (lastEnd != winEnd)
                    return "最后 1 段结束时间须等于设备开启窗结束时间";
            }

            for (int i = 0; i < chain.Count; i++)
            {
                int s = DayPeriod.ParseMinutes(chain[i].Start);
                int e = DayPeriod.ParseMinutes(chain[i].End);
                // Only the last period of a whole-day chain may end at 0, e.g. 16:00–00:00 is read
                // as 960 to 1440.
                if (isFullDay && i == chain.Count - 1 && e == 0)
                    e = 1440;
                // Inside a wrapping window a single period may cross midnight, so 22:00–02:00 is
                // accepted and only equal start and end are refused.
                if (wrapNight)
                {
                    if (s == e)
                        return $"第 {i + 1} 段开始与结束不能相同";
                }
                else
                {
                    if (s >= e)
                    {
                        if (isFullDay && e == 1440)
                            continue;
                        return $"第 {i + 1} 段结束时间须晚于开始时间";
                    }
                }
            }

            return null;
        }

        /// <summary>按设备开启窗换算顺序：窗开始为第 1 段，段首递推，段尾闭合。输入可为任意顺序。</summary>
        private static List<DayPeriod> OrderFromWindow(
            IList<DayPeriod> periods, string blowingStart, string blowingEnd)
        {
            var list = new List<DayPeriod>(periods);
            int winStart = DayPeriod.ParseMinutes(blowingStart);
            int winEnd = DayPeriod.ParseMinutes(blowingEnd);
            bool isFullDay = winStart == winEnd;
            // A window that does not wrap only needs its periods ordered by start minute.
            if (isFullDay || winStart <= winEnd)
            {
                list.Sort((a, b) =>
                    DayPeriod.ParseMinutes(a.Start).CompareTo(DayPeriod.ParseMinutes(b.Start)));
                return list;
            }

            var chain = new List<DayPeriod>();
            var remaining = new List<DayPeriod>(list);

            // In a wrapping window the chain starts at the period beginning at the window start
            // and follows each end to the period starting there; for window 20:00–06:00, periods
            // 02:00–06:00 and 20:00–02:00 become 20:00–02:00 then 02:00–06:00.
            int headIdx = remaining.FindIndex(p => DayPeriod.ParseMinutes(p.Start) == winStart);
            if (headIdx < 0)
            {
                // With no period at the window start, all periods are ordered by how far past the
                // window start they begin; from 20:00, a 21:00 start is 60 and a 01:00 start is
                // 300.
                remaining.Sort((a, b) =>
                    ClockwiseDistance(winStart, DayPeriod.ParseMinutes(a.Start))
                        .CompareTo(ClockwiseDistance(winStart, DayPeriod.ParseMinutes(b.Start))));
                return remaining;
            }

            chain.Add(remaining[headIdx]);
            remaining.RemoveAt(headIdx);

            while (remaining.Count > 0)
            {
                int end = DayPeriod.ParseMinutes(chain[chain.Count - 1].End);
                int nextIdx = remaining.FindIndex(p => DayPeriod.ParseMinutes(p.Start) == end);
                if (nextIdx < 0)
                {
                    // Once a link breaks, the rest follow in clockwise order from the last end, so
                    // Validate then reports the gap or overlap at that point.
                    remaining.Sort((a, b) =>
                        ClockwiseDistance(end, DayPeriod.ParseMinutes(a.Start))
                            .CompareTo(ClockwiseDistance(end, DayPeriod.ParseMinutes(b.Start))));
                    chain.AddRange(remaining);
                    break;
                }
                chain.Add(remaining[nextIdx]);
                remaining.RemoveAt(nextIdx);
            }

            return chain;
        }

        private static int ClockwiseDistance(int from, int to)
        {
            // Minutes forward from one time to another on a 24-hour dial, 0–1439; from 23:00
            // (1380) to 01:00 (60) gives 120.
            return ((to - from) % 1440 + 1440) % 1440;
        }

        /// <summary>校验猪只数量范围。</summary>
        public static string ValidatePigCount(int pigCount)
        {
            if (pigCount < MIN_PIG || pigCount > MAX_PIG)
                return $"猪只数量须在 {MIN_PIG}–{MAX_PIG} 之间";
            return null;
        }

        // ==================== 时间匹配 ====================

        /// <summary>按现实时间匹配段索引；不在开启窗返回 -1。</summary>
        public static int FindPeriodIndex(DateTime now)
        {
            lock (mLock)
            {
                return FindPeriodIndexUnsafe(now);
            }
        }

        /// <summary>
        /// The caller must hold mLock. The window is read from config on each call, and the stored
        /// list is searched in its own order, so the first matching period wins.
        /// </summary>
        private static int FindPeriodIndexUnsafe(DateTime now)
        {
            if (mPeriods == null || mPeriods.Count == 0) return -1;

            int minuteOfDay = now.Hour * 60 + now.Minute;

            // 开启窗判定
            string blowingStart = ConfigData.GetOne("BLOWING_START");
            string blowingEnd = ConfigData.GetOne("BLOWING_END");
            int winStart = DayPeriod.ParseMinutes(blowingStart);
            int winEnd = DayPeriod.ParseMinutes(blowingEnd);
            bool winWrap = winStart > winEnd;

            // A whole-day window has equal ends, which InWindow treats as always open whatever
            // winWrap says.
            if (!InWindow(minuteOfDay, winStart, winEnd, winWrap))
                return -1;

            for (int i = 0; i < mPeriods.Count; i++)
            {
                int ps = DayPeriod.ParseMinutes(mPeriods[i].Start);
                int pe = DayPeriod.ParseMinutes(mPeriods[i].End);
                bool wrap = ps > pe;

                // start == end: single-period or full-day; treat as always match when in window
                if (ps == pe)
                    wrap = false;

                // A period ending at 00:00 in a whole-day window covers from its start up to
                // midnight, e.g. 16:00–00:00 matches 16:00 through 23:59.
                if (InWindow(minuteOfDay, ps, pe, wrap || (winStart == winEnd && pe == 0)))
                    return i;
            }

            // 窗开启但段未覆盖（理论上不会）：回退最近一段
            for (int i = 0; i < mPeriods.Count; i++)
            {
                // Fallback picks the first period in list order whose start is not after now; if
                // none qualifies, the last period is used.
                int ps = DayPeriod.ParseMinutes(mPeriods[i].Start);
                if (minuteOfDay >= ps)
                    return i;
            }
            return mPeriods.Count - 1;
        }

        private static bool InWindow(int nowMin, int start, int end, bool wrap)
        {
            // Ranges are half-open, [start, end); equal ends count as the whole day.
            if (start == end)
                return true; // full day when窗==窗; for 时段 start==end 单段全天
            if (!wrap)
            {
                // An end of 00:00 after a later start means midnight, so 18:00–00:00 covers
                // minutes 1080 to 1439.
                int e = end == 0 && start != 0 ? 1440 : end;
                return nowMin >= start && nowMin < e;
            }
            // A wrapping range such as 20:00–06:00 covers minutes 1200–1439 and 0–359.
            return nowMin >= start || nowMin < end;
        }

        /// <summary>
        /// 时段生效值：本段自身的开机、间隔、加药与喷淋参数。阶段开启时按猪只数系数经 StageCalculator
        /// 换算，关闭时按录入值，与 DayPeriodWin / DayPeriodEditWin 的预览一致。
        /// </summary>
        public static RuntimeParams BuildParams(DayPeriod period, int pigCount,
            bool stageEnabled, int dosingUse, bool sprinklerOpen)
        {
            if (period == null) throw new ArgumentNullException(nameof(period));

            int blowTime = period.BlowingTime;
            int blowGap = period.BlowingGap;
            int dosTop = period.DosingTop;
            int spRun = period.SprinklerRun;
            int spGap = period.SprinklerGap;
            // With stages on, all five timings are scaled by the pig-count multiplier; with stages
            // off, the period's entered values are used as they are.
            if (stageEnabled)
            {
                double pigMultiplier = StageCalculator.GetMultiplier(pigCount);
                blowTime = StageCalculator.GetActualBlowingTime(blowTime, pigMultiplier);
                blowGap = StageCalculator.GetActualBlowingGap(blowGap, pigMultiplier);
                dosTop = StageCalculator.GetActualDosingTop(dosTop, pigMultiplier);
                spRun = StageCalculator.GetActualSprinklerRun(spRun, pigMultiplier);
                spGap = StageCalculator.GetActualSprinklerGap(spGap, pigMultiplier);
            }

            // DosingUse is raised to at least 1 whatever the caller passes in.
            return new RuntimeParams(
                blowingTime: blowTime,
                blowingGap: blowGap,
                dosingTop: dosTop,
                dosingUse: Math.Max(1, dosingUse),
                sprinklerRun: spRun,
                sprinklerGap: spGap,
                sprinklerOpen: sprinklerOpen);
        }

        /// <summary>提交当前时段参数；forceStart=退舱 AB 档强制下发输送启动。</summary>
        public static bool TryApplyCurrent(int pigCount, bool stageEnabled, int dosingUse,
            bool sprinklerOpen, bool forceStart = false)
        {
            DayPeriod period;
            int idx;
            // The period and its index are taken under the lock; the CtrlManager calls below run
            // outside it. It returns false with nothing committed when disabled, short of periods
            // or outside the window.
            lock (mLock)
            {
                if (!mEnabled || mPeriods.Count < MIN_PERIODS)
                    return false;

                idx = FindPeriodIndexUnsafe(DateTime.Now);
                if (idx < 0 || idx >= mPeriods.Count)
                    return false;

                period = mPeriods[idx];
                mCurrentPeriodIndex = idx;
            }

            RuntimeParams newParams = BuildParams(period, pigCount, stageEnabled, dosingUse, sprinklerOpen);

            // A running blow is stopped, the values committed, then restarted, so the new on and
            // gap times take effect at once; when not blowing and not forced, the values are only
            // committed.
            bool wasBlowing = CtrlManager.IsBlowing;
            bool needStart = forceStart || wasBlowing;
            if (wasBlowing)
                CtrlManager.StopBlowing();

            CtrlManager.CommitRuntimeParams(newParams);

            // A period with zero blowing time is not restarted, even if blowing was running before
            // the switch.
            if (needStart && newParams.BlowingTime > 0)
            {
                CtrlManager.StartBlowing(newParams.BlowingTime, 1, newParams.BlowingGap);
                LogData.ToAdd($"时间阶段[{period.Name ?? (idx + 1).ToString()}] {period.Start}-{period.End} 系数{period.EffectiveFactor:F2}：输送{newParams.BlowingTime}min/{newParams.BlowingGap}min 加药{newParams.DosingTop}s");
            }
            else
            {
                LogData.ToAdd($"时间阶段[{period.Name ?? (idx + 1).ToString()}] 系数{period.EffectiveFactor:F2} 参数已提交：输送{newParams.BlowingTime}min/{newParams.BlowingGap}min 加药{newParams.DosingTop}s");
            }

            return true;
        }

        private static void OnTimerTick(object state)
        {
            // Checked because a tick already queued can still run after Stop disposes the timer.
            if (!mIsRunning) return;
            try
            {
                if (!mEnabled) return;

                int newIdx = FindPeriodIndex(DateTime.Now);
                // An out-of-window result of -1 leaves the last index in place and commits
                // nothing.
                if (newIdx >= 0 && newIdx != mCurrentPeriodIndex)
                {
                    bool stageEnabled = StageManager.IsEnabled;
                    int pig = StageManager.PigCount;
                    int dosing;
                    bool spOpen;
                    if (stageEnabled)
                    {
                        StageConfig stage = StageManager.CurrentStage;
                        double m = StageCalculator.GetMultiplier(pig);
                        // Stage dosing here is not raised to 1, but BuildParams raises it before
                        // committing.
                        dosing = stage != null
                            ? StageCalculator.GetActualDosingUse(stage.DosingUse, m)
                            : CtrlManager.ActiveParams.DosingUse;
                        spOpen = stage != null && stage.SprinklerEnabled && CtrlManager.IsSprinklerOn;
                    }
                    else
                    {
                        RuntimeParams ap = CtrlManager.ActiveParams;
                        dosing = ap.DosingUse;
                        spOpen = ap.SprinklerOpen;
                    }

                    // The index is set before the apply, so if the apply throws, the next tick
                    // does not retry the same change.
                    mCurrentPeriodIndex = newIdx;
                    TryApplyCurrent(pig, stageEnabled, dosing, spOpen, forceStart: false);
                }
            }
            catch (Exception ex)
            {
                LogData.ToAdd("DayPeriodManager 定时器异常: " + ex.Message);
            }
        }

        /// <summary>保存配置并立即重匹配当前时段提交参数。</summary>
        public static bool Save(bool enabled, List<DayPeriod> periods, out string error)
        {
            // Periods are checked against the current blowing window only when enabling; a
            // disabled save stores any list.
            if (enabled)
            {
                error = Validate(periods, ConfigData.GetOne("BLOWING_START"), ConfigData.GetOne("BLOWING_END"));
                if (error != null) return false;
            }

            lock (mLock)
            {
                // A new list is stored, so later adds or removes on the caller's list do not
                // change it.
                mPeriods = new List<DayPeriod>(periods ?? new List<DayPeriod>());
                mEnabled = enabled;
            }

            try
            {
                // Memory already holds the new values here, so a failed write returns false
                // without undoing them.
                ConfigData.UpdateValue("DAY_PERIOD_ENABLED", enabled ? "True" : "False");
                ConfigData.UpdateValue("DAY_PERIOD_DATA", JsonConvert.SerializeObject(periods ?? new List<DayPeriod>()));

                error = null;
                if (enabled)
                {
                    bool stageEnabled = StageManager.IsEnabled;
                    int pig = StageManager.PigCount;
                    StageConfig stage = StageManager.CurrentStage;
                    double m = StageCalculator.GetMultiplier(pig);
                    int dosing = stageEnabled && stage != null
                        ? StageCalculator.GetActualDosingUse(stage.DosingUse, m)
                        : CtrlManager.ActiveParams.DosingUse;
                    bool spOpen = stageEnabled
                        ? (stage != null && stage.SprinklerEnabled && CtrlManager.IsSprinklerOn)
                        : CtrlManager.ActiveParams.SprinklerOpen;
                    TryApplyCurrent(pig, stageEnabled, dosing, spOpen,
                        forceStart: false);
                }
                else
                {
                    // With day periods off, the parameters go back to what StageManager computes.
                    StageManager.ApplyCurrentEffective();
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "保存失败: " + ex.Message;
                return false;
            }
        }

        public static void SetEnabled(bool enabled)
        {
            // Only the flag and its stored value change; nothing is validated or committed here.
            lock (mLock) { mEnabled = enabled; }
            ConfigData.UpdateValue("DAY_PERIOD_ENABLED", enabled ? "True" : "False");
        }
    }
}
