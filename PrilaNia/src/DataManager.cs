/*
 * Opens the SQLite file next to the executable, creates the config, log and sample tables, and
 * brings the stored settings up to schema version 18. InitDatabase creates the tables, seeds
 * defaults through ConfigData.Init only when the file was absent, then calls Upgrade. Upgrade
 * reads DB_VERSION, runs each version-gated step whose number is above it in ascending order,
 * mostly through ConfigData.AddOne so present keys keep their values, and finally stores
 * VERSION_NO. The v16 step is guarded by a failure counter kept in the config table and can end
 * the upgrade early. Other data access builds a fresh client through GetDb.
 */
using System;
using PrilaNia.Models;
using SqlSugar;
using System.IO;

namespace PrilaNia
{
    /// <summary>
    /// 数据库管理类
    /// </summary>
    public class DataManager
    {
        /// <summary>
        /// 数据库版本
        /// </summary>
        public const int VERSION_NO = 18;
        /// <summary>
        /// 数据库文件名
        /// </summary>
        public static string Filename = AppDomain.CurrentDomain.BaseDirectory + "dd.db";
        /// <summary>
        /// 连接字符串
        /// </summary>
        public static string ConnectString = "Data Source = " + Filename + "; Version=3;";

        /// <summary>
        /// 初始化
        /// </summary>
        public static void InitDatabase()
        {
            // Checked before the client is built because opening the connection in InitTables
            // creates the file; testing afterwards would always find it and skip seeding.
            bool dbExists = File.Exists(Filename);
            SqlSugarClient db = new SqlSugarClient(new ConnectionConfig
            {
                ConnectionString = ConnectString,//连接符字串
                DbType = DbType.Sqlite,//数据库类型
                IsAutoCloseConnection = true,//不设成true要手动close
                InitKeyType = InitKeyType.Attribute
            });
            // Creates each table from its model's SugarTable and SugarColumn attributes when
            // absent; InitKeyType.Attribute makes SqlSugar take primary keys and identity columns
            // from those attributes.
            db.CodeFirst.InitTables(
                typeof(ConfigModel),
                typeof(LogModel),
                typeof(SampleModel)
                );
            if (!dbExists)
            {
                ConfigData.Init();
            }
            // Always runs; on a fresh database the stored version equals VERSION_NO, so no step
            // applies.
            Upgrade();
        }

        /// <summary>
        /// 数据升级
        /// </summary>
        public static void Upgrade()
        {
            var configVersion = GetDb().Queryable<ConfigModel>().Where(it => it.Key == ConfigData.DB_VERSION).First();
            // A database with no DB_VERSION row counts as version 1, so every step from v6 on
            // runs.
            int version = 1;
            if (configVersion == null)
            {
                // Stores "1" so the row exists; the final UpdateValue can then raise it, since
                // UpdateValue changes only existing rows.
                ConfigData.AddOne(ConfigData.DB_VERSION, version.ToString());
            }
            else
            {
                // int.Parse throws on non-numeric text, and a null Value throws before parsing, so
                // this row must hold a plain integer.
                version = int.Parse(configVersion.Value.ToString());
            }
            // Each block runs when the stored version is below its number. For example, a stored
            // 12 runs the v13, v14, v15, v16, v17 and v18 blocks and ends with DB_VERSION set to
            // 18, while a stored 18 runs none.
            if (version < 6)
            {
                ConfigData.AddOne(ConfigData.REGISTER_KEY, "");
                ConfigData.AddOne(ConfigData.REGISTER_INFO, "");
                ConfigData.AddOne(ConfigData.SAMPLE_GAP, 60.ToString());
            }
            if (version < 7)
            {
                ConfigData.AddOne(ConfigData.CTRL_COM, "COM2");
                ConfigData.AddOne(ConfigData.COLLECTOR_COM, "COM1");
            }
            if (version < 8)
            {
                ConfigData.AddOne(ConfigData.DOSING_SWITCH_TIME, 15.ToString());
            }
            if (version < 9)
            {
                ConfigData.AddOne(ConfigData.AIR_TIME, 1.ToString());
                ConfigData.AddOne(ConfigData.BLOWING_START, "08:00");
                ConfigData.AddOne(ConfigData.BLOWING_END, "08:00");
                ConfigData.AddOne(ConfigData.DOSING_SUPPLY_TIMES, 5.ToString());
                ConfigData.AddOne(ConfigData.DOSING_SUPPLY_REMAINING, 0.ToString());
            }
            if (version < 10)
            {
                ConfigData.AddOne(ConfigData.NH3_FOUR, false.ToString());
            }
            if (version < 11)
            {
                ConfigData.AddOne(ConfigData.SPRINKLER_OPEN, false.ToString());
                ConfigData.AddOne(ConfigData.SPRINKLER_RUN, 60.ToString());
                ConfigData.AddOne(ConfigData.SPRINKLER_GAP, 60.ToString());
            }
            if (version < 12)
            {
                ConfigData.AddOne(ConfigData.SPRINKLER_START, "08:00");
                ConfigData.AddOne(ConfigData.SPRINKLER_END, "08:00");
            }
            if (version < 13)
            {
                ConfigData.AddOne(ConfigData.BLOWING_TIME_MAX, "10");
                ConfigData.AddOne(ConfigData.BLOWING_GAP_MIN, "3");
                ConfigData.AddOne(ConfigData.SPRINKLER_ON, true.ToString());
            }
            if (version < 14)
            {
                // UpdateValue rather than AddOne, so AIR_TIME becomes 0 whatever it held; a
                // database below 9 gets the 1 from the v9 step and then this 0.
                ConfigData.UpdateValue(ConfigData.AIR_TIME, 0.ToString());
            }
            if (version < 15)
            {
                ConfigData.AddOne(ConfigData.NEW_UID, false.ToString());
            }

            // v16升级：阶段配置功能
            if (version < 16)
            {
                // 检查失败计数，最多重试3次
                string failCountStr = ConfigData.GetOne(ConfigData.UPGRADE_V16_FAIL_COUNT);
                int failCount = 0;
                if (!string.IsNullOrEmpty(failCountStr))
                {
                    // Non-numeric counter text makes TryParse leave failCount at 0, so it counts
                    // as no failures.
                    int.TryParse(failCountStr, out failCount);
                }
                // Returning here also skips the v17 and v18 steps and the final version write, so
                // the stored version stays below 16 and this message is logged again on every
                // start.
                if (failCount >= 3)
                {
                    LogData.ToAdd("升级 v16 已跳过（连续失败 3 次）");
                    return;
                }
                // Each ConfigData call opens its own connection and commits alone, so keys written
                // before an exception stay in the table, and the retry's AddOne calls leave them
                // as they are.
                try
                {
                    // 备份当前手动配置到新的手动基准Key
                    string[] manualKeys = new string[] {
                        ConfigData.BLOWING_TIME, ConfigData.BLOWING_GAP,
                        ConfigData.AUTO_DOSING_TOP, ConfigData.AUTO_DOSING_USE,
                        ConfigData.SPRINKLER_RUN, ConfigData.SPRINKLER_GAP, ConfigData.SPRINKLER_OPEN
                    };
                    string[] manualTargetKeys = new string[] {
                        ConfigData.MANUAL_BLOWING_TIME, ConfigData.MANUAL_BLOWING_GAP,
                        ConfigData.MANUAL_DOSING_TOP, ConfigData.MANUAL_DOSING_USE,
                        ConfigData.MANUAL_SPRINKLER_RUN, ConfigData.MANUAL_SPRINKLER_GAP,
                        ConfigData.MANUAL_SPRINKLER_OPEN
                    };
                    // Matched by index with manualKeys and manualTargetKeys, so all three arrays
                    // must keep the same seven-entry order. Example: a stored BLOWING_TIME of 15
                    // is copied into MANUAL_BLOWING_TIME as 15, while an empty or absent one gives
                    // 10.
                    string[] defaultBackups = new string[] { "10", "10", "10", "120", "0", "60", "False" };

                    for (int i = 0; i < manualKeys.Length; i++)
                    {
                        string val = ConfigData.GetOne(manualKeys[i]);
                        ConfigData.AddOne(manualTargetKeys[i], string.IsNullOrEmpty(val) ? defaultBackups[i] : val);
                    }

                    // 添加阶段相关 Key
                    ConfigData.AddOne(ConfigData.STAGE_ENABLED, "False");
                    ConfigData.AddOne(ConfigData.STAGE_PIG_COUNT, "1000");
                    ConfigData.AddOne(ConfigData.STAGE_CURRENT, "0");
                    ConfigData.AddOne(ConfigData.STAGE_AUTO_SWITCH, "True");
                    ConfigData.AddOne(ConfigData.STAGE_PIG_AGE, "0");
                    ConfigData.AddOne(ConfigData.STAGE_AGE_AUTO_INC, "True");

                    // 添加默认阶段列表
                    string defaultStages = "[" +
                        "{\"Name\":\"保育前期\",\"AgeStart\":10,\"AgeEnd\":30," +
                        "\"BlowingTime\":5,\"BlowingGap\":5," +
                        "\"DosingTop\":10,\"DosingUse\":120," +
                        "\"SprinklerRun\":0,\"SprinklerGap\":0,\"SprinklerEnabled\":false}," +
                        "{\"Name\":\"保育后期\",\"AgeStart\":31,\"AgeEnd\":70," +
                        "\"BlowingTime\":8,\"BlowingGap\":5," +
                        "\"DosingTop\":10,\"DosingUse\":120," +
                        "\"SprinklerRun\":60,\"SprinklerGap\":60,\"SprinklerEnabled\":false}," +
                        "{\"Name\":\"育肥前期\",\"AgeStart\":71,\"AgeEnd\":110," +
                        "\"BlowingTime\":10,\"BlowingGap\":3," +
                        "\"DosingTop\":10,\"DosingUse\":120," +
                        "\"SprinklerRun\":60,\"SprinklerGap\":60,\"SprinklerEnabled\":true}," +
                        "{\"Name\":\"育肥后期\",\"AgeStart\":111,\"AgeEnd\":150," +
                        "\"BlowingTime\":10,\"BlowingGap\":3," +
                        "\"DosingTop\":12,\"DosingUse\":90," +
                        "\"SprinklerRun\":60,\"SprinklerGap\":60,\"SprinklerEnabled\":true}" +
                        "]";
                    // The four default stages cover ages 10 to 150 in consecutive ranges (10-30,
                    // 31-70, 71-110, 111-150); AddOne keeps any stage list already stored.
                    ConfigData.AddOne(ConfigData.STAGE_DATA, defaultStages);

                    // The counter exists only after a failed try; this resets it.
                    ConfigData.UpdateValue(ConfigData.UPGRADE_V16_FAIL_COUNT, "0");
                    // Written as 16 before later steps run; the final block below still brings it
                    // to VERSION_NO.
                    ConfigData.UpdateValue(ConfigData.DB_VERSION, "16");
                    LogData.ToAdd("数据库升级至v16：阶段配置功能，手动基准已备份");
                }
                catch (Exception ex)
                {
                    // The later steps and the version write wait, so the next start tries v16 again
                    // until it has failed three times.
                    failCount++;
                    // AddOne first creates the counter row if it is absent, because UpdateValue
                    // only changes existing rows; three failed starts then store 1, 2 and 3, and
                    // the fourth start skips v16.
                    ConfigData.AddOne(ConfigData.UPGRADE_V16_FAIL_COUNT, "0");
                    ConfigData.UpdateValue(ConfigData.UPGRADE_V16_FAIL_COUNT, failCount.ToString());
                    LogData.ToAdd($"数据库升级v16失败（第{failCount}次）: {ex.Message}");
                    return;
                }
            }

            // v17升级：水位输入信号反向
            if (version < 17)
            {
                ConfigData.AddOne(ConfigData.WATER_LEVEL_INVERT, false.ToString());
            }
            // This step is tied to VERSION_NO (18); raising the constant without adding a new block
            // would rerun only this step.
            if (version < VERSION_NO)
            {
                ConfigData.AddOne(ConfigData.DAY_PERIOD_ENABLED, false.ToString());
                ConfigData.AddOne(ConfigData.DAY_PERIOD_DATA, "[]");
            }
            // Compares the version read at the start, not the 16 written by the v16 block, and
            // also rewrites a stored version above VERSION_NO down to 18.
            if (version != VERSION_NO)
            {
                ConfigData.UpdateValue(ConfigData.DB_VERSION, VERSION_NO.ToString());
            }
        }

        /// <summary>
        /// 获取数据库实例
        /// </summary>
        /// <returns></returns>
        public static SqlSugarClient GetDb()
        {
            // Builds a new client on each call with automatic closing, so each operation opens and
            // closes its own connection and separate calls share no transaction.
            return new SqlSugarClient(new ConnectionConfig
            {
                ConnectionString = ConnectString,//连接符字串
                DbType = DbType.Sqlite,//数据库类型
                IsAutoCloseConnection = true//不设成true要手动close
            });
        }
    }
}
