/*
 * Holds the settings for one daily work period: a name, start and end times as HH:MM text,
 * blowing, dosing and sprinkler durations for that period, and a share factor. The static helpers
 * convert between HH:MM text and minute offsets within one day.
 */
using PrilaNia;
using System;

namespace NortaRo {
    /// <summary>
    /// 单个日作业区间定义：名称、送风开始、送风结束，以及区间占比系数 Factor。
    /// </summary>
    public class DayPeriod {
        /// <summary>区间名称</summary>
        public string Name { get; set; }

        /// <summary>送风开始时刻 HH:MM</summary>
        public string Start { get; set; }

        /// <summary>送风结束时刻 HH:MM</summary>
        public string End { get; set; }

        /// <summary>本段开机时长（分钟）</summary>
        public int BlowingTime { get; set; }

        /// <summary>本段间隔时长（分钟）</summary>
        public int BlowingGap { get; set; }

        /// <summary>本段加药时长（秒）</summary>
        public int DosingTop { get; set; }

        /// <summary>本段喷淋运行时长（秒）</summary>
        public int SprinklerRun { get; set; }

        /// <summary>本段喷淋间隔（秒）</summary>
        public int SprinklerGap { get; set; }

        /// <summary>
        /// 区间占比（系数），例如 0.6 表示 60%。
        /// </summary>
        public double Factor { get; set; } = 1.0;

        /// <summary>区间系数；Factor ≤ 0 时按 1.0</summary>
        public double EffectiveFactor => Factor > 0 ? Factor : 1.0;

        // —— 时间解析 ——

        /// <summary>HH:MM → 当天 0–1439 分钟偏移</summary>
        public static int ParseMinutes(string hhmm) {
            // Null or blank text, and text without a colon, return 0, the same value as "00:00".
            if (string.IsNullOrWhiteSpace(hhmm)) return 0;
            string[] p = hhmm.Trim().Split(':');
            if (p.Length < 2) return 0;
            // TryParse leaves 0 when a part will not parse, so "ab:30" gives 30. Parts after the
            // second colon are ignored, so "08:30:15" gives 8×60+30 = 510.
            int.TryParse(p[0], out int h); int.TryParse(p[1], out int mi);
            if (h < 0 || h > 23) h = 0;  // 无效小时退化为 0
            if (mi < 0 || mi > 59) mi = 0;  // 无效分钟退化为 0
            // For example, "13:05" gives 13×60+5 = 785.
            return h * 60 + mi;
        }

        /// <summary>当日 0–1439 分钟偏移 → HH:MM</summary>
        public static string FormatMinutes(int minutes) {
            // The double modulo also wraps negative and overlarge values into 0–1439. For example,
            // -30 becomes -30+1440 = 1410, which prints as "23:30". 1500 becomes 60, which prints
            // as "01:00".
            int m = ((minutes % 1440) + 1440) % 1440;
            return $"{m / 60:D2}:{m % 60:D2}";
        }

        /// <summary>Start 解析为当日分钟偏移</summary>
        public int StartMinutes => ParseMinutes(Start);

        /// <summary>End 解析为当日分钟偏移（可能小于 Start，表示跨日区间）</summary>
        public int EndMinutesRaw => ParseMinutes(End);

    }
}
