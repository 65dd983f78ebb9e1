/*
 * Plain settings for one growth stage: the pig-age range in days it covers and the standard values
 * that StageManager scales by pig count.
 */
namespace NortaRo {
    /// <summary>
    /// StageManager matches an age against AgeStart and AgeEnd inclusively, and the first matching
    /// stage in list order wins.
    /// </summary>
    public class StageConfig {
        /// <summary>阶段名称</summary>
        public string Name { get; set; }
        /// <summary>开始猪龄（天）</summary>
        public int AgeStart { get; set; }
        /// <summary>结束猪龄（天）</summary>
        public int AgeEnd { get; set; }
        /// <summary>送风标准时长（分钟）</summary>
        public int BlowingTime { get; set; }
        /// <summary>送风标准间隔（分钟）</summary>
        public int BlowingGap { get; set; }
        /// <summary>投料标准上限（秒）</summary>
        public int DosingTop { get; set; }
        /// <summary>投料标准单次时间（秒）</summary>
        public int DosingUse { get; set; }
        /// <summary>喷淋标准运行时长（分钟，0=未启用）</summary>
        public int SprinklerRun { get; set; }
        /// <summary>喷淋标准间隔（分钟，0=一直开启不断电）</summary>
        public int SprinklerGap { get; set; }
        /// <summary>本阶段是否启用喷淋配置</summary>
        public bool SprinklerEnabled { get; set; }
    }
}
