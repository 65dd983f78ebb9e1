/*
 * An immutable snapshot of the running control parameters. The constructor clamps its inputs:
 * blowing time, blowing gap and both dosing values are at least 1, sprinkler run is 0 or positive,
 * and the sprinkler gap is never negative.
 */
using System;

namespace NortaRo {
    /// <summary>
    /// 运行态参数快照（只读）。
    /// 对象创建后永不被修改，换批/阶段切换只做一次引用替换。
    /// </summary>
    public sealed class RuntimeParams {
        public int BlowingTime { get; }
        public int BlowingGap { get; }
        public int DosingTop { get; }
        public int DosingUse { get; }
        public int SprinklerRun { get; }
        public int SprinklerGap { get; }  // minutes, 0 = open until turned off
        public bool SprinklerOpen { get; }

        public RuntimeParams(int blowingTime, int blowingGap, int dosingTop, int dosingUse,
                             int sprinklerRun, int sprinklerGap, bool sprinklerOpen) {
            // For example, a blowing time of 0 or -5 is stored as 1.
            BlowingTime = Math.Max(1, blowingTime);
            BlowingGap = Math.Max(1, blowingGap);
            DosingTop = Math.Max(1, dosingTop);
            DosingUse = Math.Max(1, dosingUse);
            // 喷淋运行时长 0 表示"未配置"，不护栏到 ≥1。
            SprinklerRun = sprinklerRun > 0 ? Math.Max(1, sprinklerRun) : 0;
            // A negative gap becomes 0.
            SprinklerGap = Math.Max(0, sprinklerGap);
            SprinklerOpen = sprinklerOpen;
        }
    }
}
