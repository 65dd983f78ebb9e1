/*
 * Runs the plant's relays from one background thread. Every 200 ms, while NetManager.IsKey holds,
 * it steps conveying, air, dosing, water and sprinkler logic in that order. Public methods called
 * from other threads mostly set request flags such as mToStartBlowing, mUpdateDosing or
 * mToChangeSprink, and the next tick acts on them; a relay call that reports failure is generally
 * tried again on a later tick. Settings come from ConfigData through Init and the Update and
 * Change methods. Most changes are also copied into an immutable RuntimeParams snapshot under
 * mWriteLock, with mParamsVersion bumped, so readers can fetch a consistent set without locking.
 * Seconds of active conveying drain AutoDosingSurplus, and running the dosing pump refills it.
 */
using PrilaNia;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NortaRo
{
    /// <summary>
    /// All members are static, so there is one controller state per process, and Start allows at
    /// most one loop thread at a time through mIsRun.
    /// </summary>
    public class CtrlManager
    {
        /// <summary>
        /// 最高液位
        /// </summary>
        public static bool WaterHigh { get; private set; }

        /// <summary>
        /// 最低液位
        /// </summary>
        public static bool WaterLow { get; private set; }

        // 后台任务读取的无锁参数快照
        private static volatile RuntimeParams mActiveParams = new RuntimeParams(10, 10, 10, 120, 0, 60, false);
        /// <summary>
        /// Goes up by one on every snapshot swap: here, in sprinklerTask, in StopDevices, in
        /// ChangeSprinkler and when settings are reloaded. A reader can compare two values to notice
        /// a change.
        /// </summary>
        private static int mParamsVersion = 0;
        /// <summary>
        /// Serializes each snapshot swap together with its version bump, so two writers cannot
        /// interleave and leave the version out of step with the snapshot; ActiveParams readers
        /// take no lock and rely on the volatile field.
        /// </summary>
        private static readonly object mWriteLock = new object();

        /// <summary>当前生效的参数快照（无锁读取）。</summary>
        public static RuntimeParams ActiveParams => mActiveParams;

        /// <summary>参数版本号，每提交一次单调递增。</summary>
        public static int ParamsVersion => mParamsVersion;

        /// <summary>
        /// 提交新的参数快照。串行化写入 + 发布屏障，保证后台任务读到完整一致的参数。
        /// 内部会同步 CtrlManager 的公开属性和数据库持久化。
        /// </summary>
        public static void CommitRuntimeParams(RuntimeParams newParams)
        {
            // The lock also covers the copy into the public properties, so other writers see the
            // snapshot and the properties change together; the background tick reads those
            // properties without taking the lock.
            lock (mWriteLock)
            {
                // volatile 写入
                mActiveParams = newParams;

                // 增加版本号
                Interlocked.Increment(ref mParamsVersion);

                // 同步旧公开属性（保持 UI 绑定和旧字段一致）
                DosingSecond = newParams.DosingUse * 60;
                // Minutes in the snapshot become seconds here, e.g. DosingUse 3 gives DosingSecond
                // 180; syncActiveParams divides by 60 to go back.
                mDosingTop = newParams.DosingTop;
                // Only a dose in progress has its remaining budget set to the new full allowance;
                // when no dose runs, the countdown keeps its current value.
                if (IsDosing)
                {
                    AutoDosingSurplus = DosingSecond;
                }

                IsSprinklerOpen = newParams.SprinklerOpen;
                SprinklerRun = newParams.SprinklerRun;
                SprinklerGap = newParams.SprinklerGap;
                // Makes sprinklerTask reapply the relay and restart its run and gap timing with
                // the new values on its next tick.
                mToChangeSprink = true;

                // blowingTask reads these only when it sets the next BlowingReachTime, so a phase
                // already running keeps its old deadline and the new lengths apply from the next
                // phase.
                BlowingMinute = newParams.BlowingTime;
                BlowingGap = newParams.BlowingGap;
            }

            // 异步持久化到数据库（不阻塞提交）
            Task.Run(() =>
            {
                // The writes run on a thread-pool task after the lock is released, so the caller
                // never waits on ConfigData, and the saved values come from newParams rather than
                // from the properties.
                PrilaNia.ConfigData.UpdateValue("BLOWING_TIME", newParams.BlowingTime.ToString());
                PrilaNia.ConfigData.UpdateValue("BLOWING_GAP", newParams.BlowingGap.ToString());
                PrilaNia.ConfigData.UpdateValue("AUTO_DOSING_TOP", newParams.DosingTop.ToString());
                PrilaNia.ConfigData.UpdateValue("AUTO_DOSING_USE", newParams.DosingUse.ToString());
                PrilaNia.ConfigData.UpdateValue("SPRINKLER_OPEN", newParams.SprinklerOpen.ToString());
                PrilaNia.ConfigData.UpdateValue("SPRINKLER_RUN", newParams.SprinklerRun.ToString());
                PrilaNia.ConfigData.UpdateValue("SPRINKLER_GAP", newParams.SprinklerGap.ToString());
                // mParamsVersion is read when the task runs, not at commit time.
                PrilaNia.LogData.ToAdd($"参数更新 v{mParamsVersion}：输送{newParams.BlowingTime}min/间隔{newParams.BlowingGap}min");
            });
        }

        /// <summary>
        /// 自动加药使用 秒数
        /// </summary>
        public static int DosingSecond { get; set; }

        /// <summary>
        /// Set by Init from AUTO_WATER and flipped by ChangeAutoWater; waterTask reads it every
        /// tick.
        /// </summary>
        public static bool AutoWater { get; internal set; }
        /// <summary>
        /// When true, dosingTask starts a dose each time AutoDosingSurplus reaches zero and ends it
        /// after mDosingTop seconds; ManualDosing refuses to act while it is set.
        /// </summary>
        public static bool AutoDosing { get; internal set; }

        /// <summary>
        /// 自动加药 剩余次数
        /// </summary>
        public static int AutoDosingSurplus { get; private set; }


        /// <summary>
        /// 自动加药 补给次数
        /// </summary>
        public static int DosingSupplyRemaining { get; private set; }

        /// <summary>
        /// Time of day the conveying window opens. With BlowingEnd it bounds when blowingTask lets
        /// conveying run: 08:00–18:00 runs during the day, 22:00–06:00 runs across midnight, and
        /// equal values never pause.
        /// </summary>
        public static TimeSpan BlowingStart { get; private set; }

        public static TimeSpan BlowingEnd { get; private set; }

        /// <summary>
        /// Window for the sprinkler, judged by sprinklerTask with the same rules as the conveying
        /// window.
        /// </summary>
        public static TimeSpan SprinklerStart { get; private set; }
        public static TimeSpan SprinklerEnd { get; private set; }

        /// <summary>
        /// Sprinkler enable flag, persisted as SPRINKLER_OPEN; it can stay true while the relay is
        /// held off by a zero run time or a window pause.
        /// </summary>
        public static bool IsSprinklerOpen { get; private set; }

        /// <summary>
        /// Seconds the sprinkler relay stays on per cycle; zero or less keeps the relay off.
        /// </summary>
        public static int SprinklerRun { get; private set; }
        /// <summary>
        /// Seconds off between sprinkler runs; zero or less leaves the relay on without cycling.
        /// </summary>
        public static int SprinklerGap { get; private set; }

        /// <summary>
        /// Master switch. When it is false, sprinklerTask turns IsSprinklerOpen off and does
        /// nothing more.
        /// </summary>
        public static bool IsSprinklerOn { get; private set; }

        /// <summary>
        /// Requested dosing state. It is set before the valve steps finish, so the pump may still
        /// be off; IsDosingRunning also covers the stop sequence.
        /// </summary>
        public static bool IsDosing { get; private set; }

        /// <summary>
        /// True while airTask holds the air relay open for a timed purge; dosingTask clears it to
        /// cancel a purge when a dose starts.
        /// </summary>
        public static bool IsAir { get; set; }

        /// <summary>
        /// Stays true through gaps and window pauses; IsBlowingGap and IsBlowingPause tell which
        /// phase the relays are in.
        /// </summary>
        public static bool IsBlowing { get; private set; }
        /// <summary>
        /// Deadline of the current run or gap phase.
        /// </summary>
        public static DateTime BlowingReachTime { get; private set; }
        /// <summary>
        /// BLOWING_ONE stops when BlowingReachTime passes; any other value cycles between run and
        /// gap.
        /// </summary>
        public static int BlowingType { get; private set; }

        /// <summary>
        /// 输送时长
        /// </summary>
        public static int BlowingMinute { get; private set; }

        /// <summary>
        /// Gap length in minutes; zero or less makes a cycling run continuous.
        /// </summary>
        public static int BlowingGap { get; private set; }

        /// <summary>
        /// True during the off phase of a cycling run.
        /// </summary>
        public static bool IsBlowingGap { get; private set; }

        /// <summary>
        /// True while the closed period holds conveying off; the relays are off but IsBlowing stays
        /// true so the run resumes afterwards.
        /// </summary>
        public static bool IsBlowingPause { get; private set; }

        /// <summary>
        /// True while the water relay is open by the automatic or manual path; cleared when the
        /// relay closes at the high level or by ManualWater.
        /// </summary>
        public static bool IsWater { get; private set; }

        public static bool IsSprinklerGap { get; private set; }
        /// <summary>
        /// Time of the next sprinkler switch between run and gap.
        /// </summary>
        public static DateTime SprinklerNextTime { get; private set; }
        public static bool IsSprinklerPause { get; private set; }

        /// <summary>
        /// Relay channel numbers passed to the controller's OpenNum, CloseNum and GetNumStatus.
        /// blowingTask and StopBlowing switch NUM_BLOWING and NUM_STIR as a pair, while airTask and
        /// dosingTask toggle NUM_BLOWING alone.
        /// </summary>
        const int NUM_BLOWING = 1;

        const int NUM_WATER = 2;

        const int NUM_DOSING = 3;

        const int NUM_STIR = 4;

        /// <summary>
        /// Valve relays used only around the SWITCH step: the open valve is driven before the pump
        /// starts, the close valve after it stops, and both are released once the switch time
        /// passes.
        /// </summary>
        const int NUM_DOSING_OPEN = 5;

        const int NUM_DOSING_CLOSE = 6;

        const int NUM_AIR = 7;

        const int NUM_SPRINKLER = 8;

        /// <summary>
        /// Digital input channels that waterTask passes to GetInputStatus.
        /// </summary>
        const int INPUT_LOW = 1;

        const int INPUT_HIGH = 2;

        /// <summary>
        /// Dose stages. Starting goes START → SWITCH → WORK; stopping goes from WORK or START →
        /// SWITCH → END. SWITCH serves both directions, and IsDosing tells dosingTask which way it
        /// is heading.
        /// </summary>
        const int DOSING_STEP_START = 0;
        const int DOSING_STEP_SWITCH = 1;
        const int DOSING_STEP_WORK = 2;
        const int DOSING_STEP_END = 3;

        const int BLOWING_ONE = 0;
        const int BLOWING_CYCLE = 1;

        /// <summary>
        /// Request flag that any caller may set to make sprinklerTask reapply the relay state; it
        /// is cleared only when the relay call succeeds.
        /// </summary>
        public static bool mToChangeSprink = true;

        /// <summary>
        /// Seconds an automatic dose runs, and the time base of the refill formula in dosingTask.
        /// </summary>
        private static int mDosingTop;

        /// <summary>
        /// Seconds to wait in the SWITCH step before releasing the valves.
        /// </summary>
        private static int mDosingSwitchTime;

        /// <summary>
        /// Seconds of air purge after a dose; zero or less disables the purge.
        /// </summary>
        private static double mAirTime;

        private static DateTime mDosingStartTime;

        private static DateTime mDosingEndTime;

        /// <summary>
        /// Budget at pump start, clamped to zero or more; the refill formula adds to it.
        /// </summary>
        private static int mDosingStart;

        /// <summary>
        /// True while a start or stop sequence still has steps to run.
        /// </summary>
        private static bool mToDosing = false;

        private static int mDosingStep;

        /// <summary>
        /// End of the current SWITCH wait.
        /// </summary>
        private static DateTime mDosingNext;

        /// <summary>
        /// Set by ManualDosing and ChangeAutoDosing from other threads and consumed on the next
        /// dosingTask tick.
        /// </summary>
        private static bool mUpdateDosing = false;

        /// <summary>
        /// Baseline for counting conveying seconds off AutoDosingSurplus.
        /// </summary>
        private static DateTime mDosingUseTime;

        private static DateTime mAirStartTime;

        /// <summary>
        /// One-shot request from dosingTask; airTask consumes it on its next call whether or not it
        /// acts.
        /// </summary>
        private static bool mToAir;

        private static bool mToStartBlowing;

        private static bool mToStopBlowing;

        /// <summary>
        /// Used only to log how long a run lasted.
        /// </summary>
        private static DateTime mBlowingStartTime;

        private static DateTime mWaterStartTime;

        private static Thread mThread;

        /// <summary>
        /// Set by Start and cleared only by the loop thread when it sees mToStop, so IsRun stays
        /// true until the loop has really exited.
        /// </summary>
        private static bool mIsRun = false;

        private static bool mToStop = false;

        /// <summary>
        /// Stops the zero-run-time close from being sent and logged on every tick.
        /// </summary>
        private static bool mSprinklerForcedClosed = false;

        /// <summary>
        /// Set once a stop has closed the pump and booked the dose, so a retry of the valve step
        /// books nothing again; cleared when the valves switch or the pump opens.
        /// </summary>
        private static bool mDosingPumpClosed = false;

        private static void task()
        {
            while (mIsRun)
            {
                if (mToStop)
                {
                    mIsRun = false;
                    break;
                }
                try
                {
                    // Without a key the loop idles and sends nothing to any relay, so the relays
                    // keep whatever state they already hold.
                    if (!NetManager.IsKey)
                    {
                        Thread.Sleep(200);
                        continue;
                    }

                    // Conveying, air and dosing share one try block, so a fault skips the rest of
                    // that group while water and sprinkler still run this tick. The order matters:
                    // airTask and dosingTask read the conveying flags blowingTask has just
                    // updated, and a purge requested by dosingTask is served by airTask on the
                    // next tick.
                    try
                    {
                        blowingTask();
                        airTask();
                        dosingTask();
                    }
                    catch (Exception ce)
                    {
                        LogData.ToAdd("Ctrl 内部异常:" + ce.Message);
                    }
                    waterTask();
                    sprinklerTask();
                }
                catch (Exception e)
                {
                    LogData.ToAdd("Ctrl 异常:" + e.Message);
                }

                // Each tick sleeps 200 ms, so every timer in this class has roughly that
                // resolution.
                Thread.Sleep(200);
            }
        }

        static void blowingTask()
        {
            bool isOpen = false;
            TimeSpan now = DateTime.Now.TimeOfDay;

            // isOpen ends up true when the clock is in the closed period. With Start 08:00 and End
            // 18:00, 20:00 is at or after End, so it is closed. With Start 22:00 and End 06:00,
            // 12:00 is before Start and at or after End, so it is closed, while 23:00 is open.
            if (BlowingStart < BlowingEnd)
            {
                if (now < BlowingStart || now >= BlowingEnd)
                {
                    isOpen = true;
                }
            }
            else if (BlowingStart > BlowingEnd)
            {
                if (now < BlowingStart && now >= BlowingEnd)
                {
                    isOpen = true;
                }
            }

            // 时间段关闭
            if (isOpen)
            {
                // Pausing needs both relays to close; if either fails nothing changes and the next
                // tick tries again. Once paused, this block is skipped until the window reopens.
                if (!IsBlowingPause)
                {
                    if (IsBlowing)
                    {
                        if (DeviceManager.GetCtrl().CloseNum(NUM_BLOWING) && DeviceManager.GetCtrl().CloseNum(NUM_STIR))
                        {
                            if (!IsBlowingGap)
                            {
                                LogData.ToAdd($"输送{(DateTime.Now - mBlowingStartTime).TotalSeconds:f0}秒");
                            }
                            IsBlowingGap = false;
                            IsBlowingPause = true;
                        }
                    }
                }
            }
            else
            {
                // Leaving the closed period restarts a paused run with a full BlowingMinute phase,
                // even if it was in a gap when it was paused.
                if (IsBlowingPause)
                {
                    IsBlowingGap = false;
                    IsBlowingPause = false;

                    mToStartBlowing = true;
                    BlowingReachTime = DateTime.Now.AddMinutes(BlowingMinute);
                }
            }

            // The start request is cleared before the relay call, so a failed start is not
            // retried; the run is just left marked inactive.
            if (!IsBlowingGap)
            {
                if (mToStartBlowing)
                {
                    mToStartBlowing = false;
                    if (DeviceManager.GetCtrl().OpenNum(NUM_BLOWING) && DeviceManager.GetCtrl().OpenNum(NUM_STIR))
                    {
                        // Resetting the baseline here keeps time spent stopped from being charged
                        // to the dosing budget.
                        mDosingUseTime = DateTime.Now;
                        // A new run replaces any stop still being retried.
                        mToStopBlowing = false;
                        IsBlowing = true;
                        IsBlowingPause = false;
                        mBlowingStartTime = DateTime.Now;
                        LogData.ToAdd("开始输送");
                    }
                    else
                    {
                        IsBlowing = false;
                    }
                }
            }

            // 阶段中
            if (!IsBlowingPause)
            {
                if (IsBlowing)
                {
                    DateTime nowTime = DateTime.Now;

                    if (!IsBlowingGap)
                    {
                        // In the run phase, whole conveying seconds come off the budget about
                        // every 10 s and are saved. For example, 12.7 s elapsed subtracts 12 and
                        // restarts the baseline, dropping the 0.7 s. When the budget reaches zero,
                        // dosingTask can start an automatic dose.
                        if ((nowTime - mDosingUseTime).TotalSeconds >= 10)
                        {
                            AutoDosingSurplus -= (int)(nowTime - mDosingUseTime).TotalSeconds;
                            if (AutoDosingSurplus < 0)
                            {
                                AutoDosingSurplus = 0;
                            }
                            mDosingUseTime = nowTime;

                            // 保存
                            ConfigData.UpdateValue("AUTO_DOSING_SURPLUS", AutoDosingSurplus);
                        }
                    }

                    if (BlowingReachTime < DateTime.Now)
                    {
                        // A single run stops once both relays close; if either fails, IsBlowing
                        // stays true and this retries every tick.
                        if (BlowingType == BLOWING_ONE)
                        {
                            mToStartBlowing = false;
                            if (DeviceManager.GetCtrl().CloseNum(NUM_BLOWING) && DeviceManager.GetCtrl().CloseNum(NUM_STIR))
                            {
                                IsBlowingGap = false;
                                IsBlowing = false;
                                LogData.ToAdd($"输送{(DateTime.Now - mBlowingStartTime).TotalSeconds:f0}秒");
                            }
                        }
                        else
                        {
                            // At the end of a gap the restart is left to the start block, which
                            // runs on the next tick because it sits above this one.
                            if (IsBlowingGap)
                            {
                                IsBlowingGap = false;
                                mToStartBlowing = true;
                                BlowingReachTime = DateTime.Now.AddMinutes(BlowingMinute);
                            }
                            else
                            {
                                // With BlowingMinute 10 and BlowingGap 5 this gives 10 min on and
                                // 5 min off, repeating. A gap of zero or less just extends the run
                                // by another BlowingMinute without switching the relays.
                                if (BlowingGap > 0)
                                {
                                    if (DeviceManager.GetCtrl().CloseNum(NUM_BLOWING) && DeviceManager.GetCtrl().CloseNum(NUM_STIR))
                                    {
                                        IsBlowingGap = true;
                                        BlowingReachTime = DateTime.Now.AddMinutes(BlowingGap);
                                        LogData.ToAdd($"输送{(DateTime.Now - mBlowingStartTime).TotalSeconds:f0}秒");
                                    }
                                }
                                else
                                {
                                    BlowingReachTime = DateTime.Now.AddMinutes(BlowingMinute);
                                }
                            }
                        }
                    }
                }
            }

            // Retries a stop that StopBlowing could not finish; starting a new run cancels it.
            if (mToStopBlowing)
            {
                if (DeviceManager.GetCtrl().CloseNum(NUM_BLOWING) && DeviceManager.GetCtrl().CloseNum(NUM_STIR))
                {
                    if (IsBlowing)
                    {
                        LogData.ToAdd($"输送{(DateTime.Now - mBlowingStartTime).TotalSeconds:f0}秒");
                    }
                    IsBlowing = false;
                    IsBlowingGap = false;
                    IsBlowingPause = false;
                    mToStopBlowing = false;
                }
            }
        }


        static void waterTask()
        {
            // The invert setting is read from ConfigData on every tick, so a change takes effect
            // without a reload; inverting flips both level inputs.
            bool revert = ConfigData.GetOne("WATER_LEVEL_INVERT") == "True";
            // true 最高
            WaterHigh = revert ? !DeviceManager.GetCtrl().GetInputStatus(INPUT_HIGH) : DeviceManager.GetCtrl().GetInputStatus(INPUT_HIGH);
            // 最低
            WaterLow = revert ? !DeviceManager.GetCtrl().GetInputStatus(INPUT_LOW) : DeviceManager.GetCtrl().GetInputStatus(INPUT_LOW);

            if (AutoWater)
            {
                // Automatic filling starts when the low sensor reads false and no fill is running;
                // a failed open is tried again on the next tick.
                if (!WaterLow && !IsWater)
                {
                    if (DeviceManager.GetCtrl().OpenNum(NUM_WATER))
                    {
                        mWaterStartTime = DateTime.Now;
                        IsWater = true;
                        LogData.ToAdd("开始自动加水");
                    }
                }

                if (IsWater)
                {
                    // Each two hours of filling sends a notice and restarts the clock, so notices
                    // repeat every two hours and the final logged duration covers only the last
                    // stretch.
                    if (mWaterStartTime.AddHours(2) < DateTime.Now)
                    {
                        // 定时触发补水
                        NetManager.UploadWaterNotice();
                        LogData.ToAdd($"加水{(DateTime.Now - mWaterStartTime).TotalMinutes:f0}分钟,超时");
                        mWaterStartTime = DateTime.Now;
                    }
                }
            }

            // true 有水
            if (WaterHigh)
            {
                // The high level closes the water relay for automatic and manual fills alike, and
                // also when the relay reports on while IsWater is false; a failed close retries on
                // the next tick.
                if (IsWater || DeviceManager.GetCtrl().GetNumStatus(NUM_WATER))
                {
                    if (DeviceManager.GetCtrl().CloseNum(NUM_WATER))
                    {
                        IsWater = false;
                        LogData.ToAdd($"加水{(DateTime.Now - mWaterStartTime).TotalSeconds:f0}秒");
                    }
                }
            }
        }

        static void airTask()
        {
            // Conveying counts as active only in its run phase, not during a gap or a window
            // pause.
            bool isBlowing = IsBlowing && !IsBlowingGap && !IsBlowingPause;
            // mToAir is cleared on both paths, so each request gets one attempt; with mAirTime
            // zero or less, or when the open does not succeed, the purge is dropped.
            if (mToAir && mAirTime > 0)
            {
                mToAir = false;

                if (DeviceManager.GetCtrl().OpenNum(NUM_AIR) && DeviceManager.GetCtrl().OpenNum(NUM_BLOWING))
                {
                    IsAir = true;

                    mAirStartTime = DateTime.Now;
                }
            }
            else
            {
                mToAir = false;
            }


            if (IsAir)
            {
                // During the purge the conveying relay is held on, and reopened if dosing or
                // anything else has switched it off.
                if (!DeviceManager.GetCtrl().GetNumStatus(NUM_BLOWING))
                {
                    DeviceManager.GetCtrl().OpenNum(NUM_BLOWING);
                }

                // After mAirTime seconds the air relay closes. The conveying relay stays on if a
                // run is in its active phase and is closed otherwise. A failed air close retries
                // on the next tick.
                if (DateTime.Now > mAirStartTime.AddSeconds(mAirTime))
                {
                    if (DeviceManager.GetCtrl().CloseNum(NUM_AIR))
                    {
                        if (!isBlowing)
                        {
                            DeviceManager.GetCtrl().CloseNum(NUM_BLOWING);
                        }
                        IsAir = false;
                    }
                }
            }
        }

        static void dosingTask()
        {
            bool isBlowing = IsBlowing && !IsBlowingGap && !IsBlowingPause;

            // A toggle from ManualDosing or ChangeAutoDosing restarts the sequence from START,
            // unless the pump is already in WORK, where the stop path can begin directly.
            if (mUpdateDosing)
            {
                if (mDosingStep != DOSING_STEP_WORK)
                {
                    mDosingStep = DOSING_STEP_START;
                }

                mToDosing = true;
                mUpdateDosing = false;
            }

            // While the pump runs, the budget refills in proportion to pump time. With start 0,
            // mDosingTop 60 and DosingSecond 600, 30 s in gives 0 + 30 / 60 × 600 = 300, capped at
            // 600. The division is floating point because TotalSeconds is a double.
            if (IsDosing && mDosingStep == DOSING_STEP_WORK)
            {
                int sur = (int)(mDosingStart + (DateTime.Now - mDosingStartTime).TotalSeconds / mDosingTop * DosingSecond);
                AutoDosingSurplus = sur > DosingSecond ? DosingSecond : sur;
            }


            // 自动加药任务
            if (AutoDosing)
            {
                // An automatic dose ends when mDosingEndTime passes. A new one starts only when no
                // dose runs and the budget is used up, and it goes through the valve steps first.
                if (IsDosing && mDosingStep == DOSING_STEP_WORK)
                {
                    if (mDosingEndTime < DateTime.Now)
                    {
                        mToDosing = true;
                        IsDosing = false;
                    }
                }
                else
                {
                    if (!IsDosing && AutoDosingSurplus <= 0)
                    {
                        mToDosing = true;
                        mDosingStep = DOSING_STEP_START;
                        IsDosing = true;
                    }
                }
            }


            if (mToDosing)
            {
                // A dose that starts during an air purge cancels it and drops any pending purge
                // request as well.
                if (IsAir && IsDosing)
                {
                    IsAir = false;
                    mToAir = false;
                    if (DeviceManager.GetCtrl().CloseNum(NUM_BLOWING) && DeviceManager.GetCtrl().CloseNum(NUM_AIR))
                    {
                        IsAir = false;
                    }
                }

                // While a sequence runs, the conveying relay is switched off during an active run;
                // IsBlowing stays true, so conveying resumes after the dose.
                if (isBlowing && DeviceManager.GetCtrl().GetNumStatus(NUM_BLOWING))
                {
                    DeviceManager.GetCtrl().CloseNum(NUM_BLOWING);
                }

                if (IsDosing)
                {
                    // START drives the open valve and then waits mDosingSwitchTime seconds in
                    // SWITCH.
                    if (mDosingStep == DOSING_STEP_START)
                    {
                        if (DeviceManager.GetCtrl().CloseNum(NUM_DOSING_CLOSE) && DeviceManager.GetCtrl().OpenNum(NUM_DOSING_OPEN))
                        {
                            mDosingNext = DateTime.Now.AddSeconds(mDosingSwitchTime);
                            mDosingStep = DOSING_STEP_SWITCH;
                        }
                    }
                    else if (mDosingStep == DOSING_STEP_SWITCH)
                    {
                        if (mDosingNext < DateTime.Now)
                        {
                            // Once the wait is over, both valve relays are released and the pump
                            // starts. A manual dose gets no end time and runs until ManualDosing
                            // turns it off.
                            if (DeviceManager.GetCtrl().CloseNum(NUM_DOSING_OPEN) && 
                                DeviceManager.GetCtrl().CloseNum(NUM_DOSING_CLOSE) &&
                                DeviceManager.GetCtrl().OpenNum(NUM_DOSING))
                            {
                                mDosingPumpClosed = false;
                                mDosingStep = DOSING_STEP_WORK;
                                mToDosing = false;
                                if (AutoDosing)
                                {
                                    mDosingEndTime = DateTime.Now.AddSeconds(mDosingTop);
                                    LogData.ToAdd("开始自动加药");
                                }

                                mDosingStartTime = DateTime.Now;
                                // Budget snapshot that the refill formula adds to.
                                mDosingStart = AutoDosingSurplus < 0 ? 0 : AutoDosingSurplus;
                            }
                        }
                    }
                    else if (mDosingStep == DOSING_STEP_WORK)
                    {
                        // The pump is already running, so there is nothing left to sequence.
                        mToDosing = false;
                    }
                }
                else
                {
                    // Stop path. mDosingPumpClosed makes the pump close and its bookkeeping happen
                    // once, while the valve switch that follows retries every tick until it
                    // succeeds. A stop from START, with the pump never opened, goes through the
                    // same steps.
                    if (mDosingStep == DOSING_STEP_WORK || mDosingStep == DOSING_STEP_START)
                    {
                        if (!mDosingPumpClosed && DeviceManager.GetCtrl().CloseNum(NUM_DOSING))
                        {
                            mDosingPumpClosed = true;
                            if (AutoDosing)
                            {
                                // An automatic dose uses one supply unit, never going below zero.
                                // A notice is sent whenever the count is zero, including on later
                                // doses while it stays there.
                                if (DosingSupplyRemaining > 0)
                                {
                                    DosingSupplyRemaining--;
                                    ConfigData.UpdateValue("DOSING_SUPPLY_REMAINING", DosingSupplyRemaining);

                                }


                                if (DosingSupplyRemaining == 0)
                                {
                                    // 上报补药触发告警
                                    NetManager.UploadDosingSupplyNotice();
                                }

                                LogData.ToAdd($"自动加药{(DateTime.Now - mDosingStartTime).TotalSeconds:f0}秒");
                            }
                            // The budget is saved for manual and automatic doses alike.
                            ConfigData.UpdateValue("AUTO_DOSING_SURPLUS", AutoDosingSurplus);
                        }


                        // Drives the close valve, then waits the switch time before releasing it.
                        if (DeviceManager.GetCtrl().CloseNum(NUM_DOSING_OPEN) && DeviceManager.GetCtrl().OpenNum(NUM_DOSING_CLOSE))
                        {
                            mDosingPumpClosed = false;
                            mDosingNext = DateTime.Now.AddSeconds(mDosingSwitchTime);
                            mDosingStep = DOSING_STEP_SWITCH;
                        }
                    }
                    else if (mDosingStep == DOSING_STEP_SWITCH)
                    {
                        // Releasing both valves ends the stop at END; nothing more happens until a
                        // new start resets the step.
                        if (mDosingNext < DateTime.Now)
                        {
                            if (DeviceManager.GetCtrl().CloseNum(NUM_DOSING_CLOSE) && 
                                DeviceManager.GetCtrl().CloseNum(NUM_DOSING_OPEN))
                            {
                                mDosingStep = DOSING_STEP_END;
                                mToDosing = false;
                            }
                        }
                    }
                }

                // On the tick the sequence finishes, an air purge is requested if one is
                // configured; otherwise an active run gets its conveying relay back.
                if (!IsDosing && !mToDosing && mAirTime > 0)
                {
                    mToAir = true;
                }
                else
                {
                    if (!IsDosing && !mToDosing)
                    {
                        if (isBlowing && !DeviceManager.GetCtrl().GetNumStatus(NUM_BLOWING))
                        {
                            DeviceManager.GetCtrl().OpenNum(NUM_BLOWING);
                        }
                    }
                }
            }

            // Keeps the conveying relay off for the whole dose, including after mToDosing has
            // cleared.
            if (IsDosing)
            {
                if (isBlowing && DeviceManager.GetCtrl().GetNumStatus(NUM_BLOWING))
                {
                    DeviceManager.GetCtrl().CloseNum(NUM_BLOWING);
                }
            }
        }

        static void sprinklerTask()
        {
            // With the master switch off, an open sprinkler is switched off and saved once. That
            // tick carries on so the change flag closes the relay, and later ticks return at once.
            if (!IsSprinklerOn)
            {
                // 临时关闭
                if (IsSprinklerOpen)
                {
                    IsSprinklerOpen = false;

                    ConfigData.UpdateValue("SPRINKLER_OPEN", false);
                    mToChangeSprink = true;
                    // 同步 openness 字段
                    lock (mWriteLock)
                    {
                        // The new snapshot keeps its conveying and dosing values and takes the
                        // current sprinkler run and gap.
                        mActiveParams = new RuntimeParams(
                            mActiveParams.BlowingTime, mActiveParams.BlowingGap,
                            mActiveParams.DosingTop, mActiveParams.DosingUse,
                            SprinklerRun, SprinklerGap,
                            false);
                        Interlocked.Increment(ref mParamsVersion);
                    }
                }
                else
                {
                    return;
                }
            }

            // The close is retried every tick until it succeeds and then skipped; the flag is
            // cleared below once the run time is positive again.
            if (IsSprinklerOpen && SprinklerRun <= 0)
            {
                // 开启但运行时长为0 -> 保持继电器关闭(不修改IsSprinklerOpen配置,使GetMandatory仍上报喷淋已开启)
                if (!mSprinklerForcedClosed)
                {
                    if (DeviceManager.GetCtrl().CloseNum(NUM_SPRINKLER))
                    {
                        mSprinklerForcedClosed = true;
                        IsSprinklerGap = false;
                        LogData.ToAdd("喷淋运行时长为0，保持关闭（不修改喷淋开关）");
                    }
                }
                return;
            }
            mSprinklerForcedClosed = false;

            // Same window rule as blowingTask: isOpen means the clock is in the closed period.
            bool isOpen = false;
            TimeSpan now = DateTime.Now.TimeOfDay;

            if (SprinklerStart < SprinklerEnd)
            {
                if (now < SprinklerStart || now >= SprinklerEnd)
                {
                    isOpen = true;
                }
            }
            else if (SprinklerStart > SprinklerEnd)
            {
                if (now < SprinklerStart && now >= SprinklerEnd)
                {
                    isOpen = true;
                }
            }

            // 时间段关闭
            if (isOpen)
            {
                // The relay is closed only if the sprinkler is enabled; a failed close leaves the
                // pause unset so the next tick tries again.
                if (!IsSprinklerPause)
                {
                    if (IsSprinklerOpen)
                    {
                        if (DeviceManager.GetCtrl().CloseNum(NUM_SPRINKLER))
                        { 
                            IsSprinklerGap = false;
                            IsSprinklerPause = true;
                        }
                        else
                        {
                            LogData.ToAdd("喷淋暂停关闭未响应，下轮重试");
                        }
                    }
                }
            }
            else
            {
                // Leaving the closed period raises the change flag, which reopens the relay and
                // restarts timing from a fresh run.
                if (IsSprinklerPause)
                {
                    IsSprinklerGap = false;
                    IsSprinklerPause = false;

                    mToChangeSprink = true;
                }
            }

            // 参数变更边缘触发
            if (mToChangeSprink)
            {
                // When the relay opens, the first run lasts SprinklerRun seconds; with no gap the
                // next switch is set a year out, which leaves the relay on. IsSprinklerGap is
                // cleared even when the call fails, so the retry starts from a run.
                if (IsSprinklerOpen && !IsSprinklerPause)
                {
                     var respOpen = DeviceManager.GetCtrl().OpenNum(NUM_SPRINKLER);
                     if (respOpen)
                     {
                         mToChangeSprink = false;
                         SprinklerNextTime = SprinklerGap <= 0 ? DateTime.Now.AddYears(1) : DateTime.Now.AddSeconds(SprinklerRun);
                     }
                     else
                     {
                         LogData.ToAdd("喷淋开启未响应，下轮重试");
                     }
                }
                else
                {
                     // Disabled or paused: close the relay and clear the flag once the close
                     // succeeds.
                     var respClose = DeviceManager.GetCtrl().CloseNum(NUM_SPRINKLER);
                     if (respClose)
                     {
                         mToChangeSprink = false;
                     }
                     else
                     {
                         LogData.ToAdd("喷淋关闭未响应，下轮重试");
                     }
                }
                IsSprinklerGap = false;
            }

            if (!IsSprinklerPause && IsSprinklerOpen)
            {
                // Cycling needs a positive gap. For example, run 30 and gap 300 give 30 s on and
                // 300 s off.
                if (SprinklerGap <= 0) return;

                if (IsSprinklerGap)
                {
                    // When the gap is over the relay reopens; a failed open keeps the gap state
                    // and retries on the next tick.
                    if (SprinklerNextTime < DateTime.Now)
                    {
                        if (DeviceManager.GetCtrl().OpenNum(NUM_SPRINKLER))
                        {
                            IsSprinklerGap = false;
                            SprinklerNextTime = DateTime.Now.AddSeconds(SprinklerRun);
                        }
                    }
                }
                else
                {
                    if (SprinklerNextTime < DateTime.Now)
                    {
                        if (DeviceManager.GetCtrl().CloseNum(NUM_SPRINKLER))
                        {
                            IsSprinklerGap = true;
                            SprinklerNextTime = DateTime.Now.AddSeconds(SprinklerGap);
                        }
                        else
                        {
                            LogData.ToAdd("喷淋转间隔关闭未响应，下轮重试");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unparsable or non-positive values fall back to 10 minutes, because TryParse leaves 0;
        /// the snapshot is rebuilt afterwards.
        /// </summary>
        public static void ReloadBlowingParams()
        {
            int.TryParse(ConfigData.GetOne("BLOWING_TIME"), out int min);
            int.TryParse(ConfigData.GetOne("BLOWING_GAP"), out int gap);
            BlowingMinute = min > 0 ? min : 10;
            BlowingGap = gap > 0 ? gap : 10;
            syncActiveParams();
        }

        /// <summary>
        /// Rebuilds the snapshot from the values in force, so that what the home page and ParamWin
        /// set is what SnapshotManualParams saves.
        /// </summary>
        private static void syncActiveParams()
        {
            // DosingSecond / 60 is integer division, so 150 s becomes 2 minutes.
            lock (mWriteLock)
            {
                mActiveParams = new RuntimeParams(BlowingMinute, BlowingGap, mDosingTop, DosingSecond / 60,
                    SprinklerRun, SprinklerGap, IsSprinklerOpen);
                Interlocked.Increment(ref mParamsVersion);
            }
        }

        /// <summary>
        /// bool.Parse and the int.Parse calls in UpdateDosing throw on malformed config text, so
        /// Init fails rather than run on defaults; only the conveying and sprinkler lengths use
        /// TryParse.
        /// </summary>
        public static void Init()
        {
            AutoWater = bool.Parse(ConfigData.GetOne("AUTO_WATER"));
            AutoDosing = bool.Parse(ConfigData.GetOne("AUTO_DOSING"));
            IsSprinklerOn = bool.Parse(ConfigData.GetOne("SPRINKLER_ON"));

            // UpdateDosing syncs the snapshot before the conveying and sprinkler values are
            // loaded; the sync at the end replaces that snapshot with the full set.
            UpdateDosing();
            UpdateBlowing();
            UpdateSprinkler();

            int.TryParse(ConfigData.GetOne("BLOWING_TIME"), out int min);
            int.TryParse(ConfigData.GetOne("BLOWING_GAP"), out int gap);
            BlowingMinute = min > 0 ? min : 10;
            BlowingGap = gap > 0 ? gap : 10;

            IsSprinklerOpen = bool.Parse(ConfigData.GetOne("SPRINKLER_OPEN"));
            int.TryParse(ConfigData.GetOne("SPRINKLER_RUN"), out int sprinklerRun);
            int.TryParse(ConfigData.GetOne("SPRINKLER_GAP"), out int sprinklerGap);

            // Unparsable sprinkler values become 0. A run of 0 keeps the relay off, and a gap of 0
            // leaves it on without cycling.
            SprinklerRun = sprinklerRun;
            SprinklerGap = sprinklerGap;
            syncActiveParams();
        }

        /// <summary>
        /// AUTO_DOSING_USE is in minutes; AUTO_DOSING_TOP, DOSING_SWITCH_TIME and AIR_TIME are used
        /// as seconds by dosingTask and airTask.
        /// </summary>
        public static void UpdateDosing()
        {
            AutoDosingSurplus = int.Parse(ConfigData.GetOne("AUTO_DOSING_SURPLUS"));
            DosingSecond = int.Parse(ConfigData.GetOne("AUTO_DOSING_USE")) * 60;
            mDosingTop = int.Parse(ConfigData.GetOne("AUTO_DOSING_TOP"));
            mDosingSwitchTime = int.Parse(ConfigData.GetOne("DOSING_SWITCH_TIME"));
            mAirTime = double.Parse(ConfigData.GetOne("AIR_TIME"));
            // 自动加药 补药次数
            DosingSupplyRemaining = int.Parse(ConfigData.GetOne("DOSING_SUPPLY_REMAINING"));
            syncActiveParams();
        }

        /// <summary>
        /// TimeSpan.Parse throws on malformed text; the new window applies from the next tick.
        /// </summary>
        public static void UpdateBlowing()
        {
            BlowingStart = TimeSpan.Parse(ConfigData.GetOne("BLOWING_START"));
            BlowingEnd = TimeSpan.Parse(ConfigData.GetOne("BLOWING_END"));
        }

        public static void UpdateSprinkler()
        {
            SprinklerStart = TimeSpan.Parse(ConfigData.GetOne("SPRINKLER_START"));
            SprinklerEnd = TimeSpan.Parse(ConfigData.GetOne("SPRINKLER_END"));
        }

        /// <summary>
        /// mToStop is cleared first, so a Start that follows a Stop before the loop has exited
        /// cancels the stop and keeps the same thread; a new thread is created only after the old
        /// loop has cleared mIsRun.
        /// </summary>
        public static void Start()
        {
            mToStop = false;
            if (!mIsRun)
            {
                mIsRun = true;
                mThread = new Thread(task);
                mThread.Start();
            }
        }

        /// <summary>
        /// Only asks the loop to end; it exits at the top of its next iteration and then clears
        /// mIsRun.
        /// </summary>
        public static void Stop()
        {
            mToStop = true;
        }

        public static bool IsRun()
        {
            return mIsRun;
        }

        #region 实时操作

        /// <summary>
        /// Turning automatic filling off leaves a running fill going until the high level or
        /// ManualWater closes it.
        /// </summary>
        public static void ChangeAutoWater()
        {
            ConfigData.UpdateValue("AUTO_WATER", !AutoWater);
            AutoWater = !AutoWater;

            LogData.ToAdd(AutoWater ? "打开自动加水" : "关闭自动加水");
        }

        /// <summary>
        /// A dose in progress is stopped through the normal valve sequence before the mode flips.
        /// </summary>
        public static void ChangeAutoDosing()
        {
            if (IsDosing)
            {
                mUpdateDosing = true;
                IsDosing = false;
            }
            ConfigData.UpdateValue("AUTO_DOSING", !AutoDosing);
            AutoDosing = !AutoDosing;

            LogData.ToAdd(AutoDosing ? "打开自动加药" : "关闭自动加药");
        }

        /// <summary>
        /// Returns an empty string both on success and when a start is already pending. The relays
        /// are switched later by blowingTask, which clears the flag before trying, so a failed open
        /// leaves IsBlowing false.
        /// </summary>
        public static string StartBlowing(int minute, int blowingType, int blowingGap)
        {
            if (!NetManager.IsKey)
            {
                return "未注册";
            }

            if (IsBlowing)
            {
                return "已启动";
            }

            if (mToStartBlowing)
            {
                return "";
            }

            // These values replace the configured BlowingMinute and BlowingGap until the next
            // reload or commit.
            BlowingMinute = minute;
            BlowingType = blowingType;
            BlowingGap = blowingGap;
            BlowingReachTime = DateTime.Now.AddMinutes(BlowingMinute);
            IsBlowingGap = false;
            // Set last, so the background tick sees the run's values with the flag.
            mToStartBlowing = true;
            return string.Empty;
        }

        // 关闭手动输送
        public static void StopBlowing()
        {
            // Runs outside the tick thread and switches the relays directly.
            if (IsBlowing)
            {
                LogData.ToAdd($"输送{(DateTime.Now - mBlowingStartTime).TotalSeconds:f0}秒");
            }
            // Any pending start or stop request is dropped first. Both closes are then attempted,
            // and the flags are cleared even if one fails, leaving the retry to blowingTask.
            mToStopBlowing = false;
            mToStartBlowing = false;

            bool blowingClosed = DeviceManager.GetCtrl().CloseNum(NUM_BLOWING);
            bool stirClosed = DeviceManager.GetCtrl().CloseNum(NUM_STIR);

            IsBlowing = false;
            IsBlowingGap = false;
            IsBlowingPause = false;
            if (!blowingClosed || !stirClosed)
            {
                mToStopBlowing = true;
                LogData.ToAdd("输送关闭未完全响应，转后台重试");
            }
        }

        /// <summary>
        /// Stops conveying and disables the sprinkler, saving that choice; water and dosing are
        /// left as they are.
        /// </summary>
        public static void StopDevices()
        {
            StopBlowing();

            IsSprinklerOpen = false;
            ConfigData.UpdateValue("SPRINKLER_OPEN", false);
            mToChangeSprink = true;
            // 同步 openness 字段
            lock (mWriteLock)
            {
                mActiveParams = new RuntimeParams(
                    mActiveParams.BlowingTime, mActiveParams.BlowingGap,
                    mActiveParams.DosingTop, mActiveParams.DosingUse,
                    mActiveParams.SprinklerRun, mActiveParams.SprinklerGap,
                    false);
                Interlocked.Increment(ref mParamsVersion);
            }

            LogData.ToAdd("阶段关闭：停止所有设备");
        }

        /// <summary>
        /// Toggles the water relay. The high-level check in waterTask still closes a manual fill,
        /// and the two-hour notice applies when automatic filling is on.
        /// </summary>
        public static string ManualWater()
        {
            if (!NetManager.IsKey)
            {
                return "未注册";
            }

            if (IsWater)
            {
                if (DeviceManager.GetCtrl().CloseNum(NUM_WATER))
                {
                    IsWater = false;

                    LogData.ToAdd("手动关闭加水");
                }
            }
            else
            {
                if (DeviceManager.GetCtrl().OpenNum(NUM_WATER))
                {
                    IsWater = true;

                    LogData.ToAdd("手动打开加水");

                    mWaterStartTime = DateTime.Now;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Only flags the change; dosingTask drives the valves and pump over its next ticks.
        /// </summary>
        public static string ManualDosing()
        {
            if (!NetManager.IsKey)
            {
                return "未注册";
            }

            if (AutoDosing)
            {
                return "先关闭自动加药";
            }

            if (IsDosing)
            {
                IsDosing = false;
                mUpdateDosing = true;
                LogData.ToAdd("手动关闭加药");
            }
            else
            {
                IsDosing = true;
                mUpdateDosing = true;
                LogData.ToAdd("手动打开加药");
            }

            return string.Empty;
        }

        /// <summary>
        /// int.Parse and bool.Parse throw on malformed config text; the change flag makes
        /// sprinklerTask apply the values on its next tick.
        /// </summary>
        public static void ChangeSprinkler()
        {
            IsSprinklerOpen = bool.Parse(ConfigData.GetOne("SPRINKLER_OPEN"));
            SprinklerRun = int.Parse(ConfigData.GetOne("SPRINKLER_RUN"));
            SprinklerGap = int.Parse(ConfigData.GetOne("SPRINKLER_GAP"));
            mToChangeSprink = true;
            // 同步 openness 字段
            lock (mWriteLock)
            {
                mActiveParams = new RuntimeParams(
                    mActiveParams.BlowingTime, mActiveParams.BlowingGap,
                    mActiveParams.DosingTop, mActiveParams.DosingUse,
                    SprinklerRun, SprinklerGap, IsSprinklerOpen);
                Interlocked.Increment(ref mParamsVersion);
            }
        }

        /// <summary>
        /// 喷淋设备(整体开关)
        /// </summary>
        /// <param name="isOn"></param>
        public static void ChangeSprinklerOn(bool isOn)
        {
            // When switched off, sprinklerTask also clears IsSprinklerOpen, so turning the master
            // switch back on leaves the sprinkler disabled until it is enabled again.
            ConfigData.UpdateValue("SPRINKLER_ON", isOn);
            IsSprinklerOn = isOn;
        }

        #endregion

        /// <summary>
        /// True during the start and stop sequences as well as while the pump runs.
        /// </summary>
        public static bool IsDosingRunning()
        {
            return mToDosing || IsDosing;
        }
    }
}
