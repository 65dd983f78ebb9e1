using System;

namespace NortaRo {
    /// <summary>
    /// Converts standard stage values into actual ones using a herd-size multiplier. Durations
    /// scale up with the multiplier and gaps scale down.
    /// </summary>
    public static class StageCalculator {
        public const int MIN_PIG_COUNT = 100;
        public const int MAX_PIG_COUNT = 1500;

        /// <summary>计算系数：猪只数/1000，四舍五入到1位小数，范围 0.1-1.5</summary>
        public static double GetMultiplier(int pigCount) {
            // For example, 1234 pigs gives 1.234, which rounds to 1.2. A count of 0 or less is
            // treated as 1, which then clamps to 0.1.
            double m = Math.Max(1, pigCount) / 1000.0;
            m = Math.Round(m, 1, MidpointRounding.AwayFromZero);
            return Math.Max(0.1, Math.Min(1.5, m));
        }

        /// <summary>送风实际时长（分钟）= 标准时长 × 系数，向上取整</summary>
        public static int GetActualBlowingTime(int stdTime, double multiplier) {
            return Math.Max(1, (int)Math.Ceiling(stdTime * multiplier));
        }

        /// <summary>送风实际间隔（分钟）= 标准间隔 ÷ 系数，向下取整</summary>
        public static int GetActualBlowingGap(int stdGap, double multiplier) {
            // Dividing by the multiplier shortens gaps for larger herds. A standard gap of 5 at
            // 1.5 gives 3.33, which floors to 3.
            return Math.Max(1, (int)Math.Floor(stdGap / Math.Max(multiplier, 0.1)));
        }

        /// <summary>投料实际上限（秒）= 标准上限 × 系数，四舍五入</summary>
        public static int GetActualDosingTop(int stdTop, double multiplier) {
            return Math.Max(1, (int)Math.Round(stdTop * multiplier, 0, MidpointRounding.AwayFromZero));
        }

        /// <summary>投料实际单次时间（秒）= 标准单次时间 × 系数，向上取整</summary>
        public static int GetActualDosingUse(int stdUse, double multiplier) {
            return Math.Max(1, (int)Math.Ceiling(stdUse * multiplier));
        }

        /// <summary>喷淋实际运行时长（分钟）= 标准时长 × 系数，四舍五入；0=未启用则返回0</summary>
        public static int GetActualSprinklerRun(int stdRun, double multiplier) {
            if (stdRun <= 0) return 0;
            // A configured run never rounds down to 0. For example, 1 minute at 0.1 gives 0.1,
            // which is lifted to 1.
            return Math.Max(1, (int)Math.Round(stdRun * multiplier, 0, MidpointRounding.AwayFromZero));
        }

        /// <summary>喷淋实际间隔（分钟）= 标准间隔 ÷ 系数，向下取整；0=未启用则返回0</summary>
        public static int GetActualSprinklerGap(int stdGap, double multiplier) {
            if (stdGap <= 0) return 0;
            // A configured gap never floors to 0, which would mean running without a pause. For
            // example, 1 minute at 1.5 gives 0.67, which is lifted to 1.
            return Math.Max(1, (int)Math.Floor(stdGap / Math.Max(multiplier, 0.1)));
        }
    }
}
