/*
 * Stores the application's settings as text key-value rows in the config table and offers seeding,
 * lookup, insert-if-absent and update helpers over them. Numbers and booleans are written through
 * ToString, so a stored value looks like "10" or "True". Init writes the full default set in one
 * insert and expects an empty table; DataManager calls it only when the database file did not
 * exist. Later upgrade steps add keys through AddOne, which leaves existing values alone.
 * UpdateValue changes only rows that already exist, so a key must be added before it can be
 * updated.
 */
using PrilaNia.Models;
using SqlSugar;
using System.Collections.Generic;
using System.Linq;

namespace PrilaNia
{
    /// <summary>
    /// 配置
    /// </summary>
    public class ConfigData : DataBase
    {
        /// <summary>
        /// 数据库版本
        /// </summary>
        public const string DB_VERSION = "DB_VERSION";
        /// <summary>
        /// 自动供水
        /// </summary>
        public const string AUTO_WATER = "AUTO_WATER";
        /// <summary>
        /// 自动加药
        /// </summary>
        public const string AUTO_DOSING = "AUTO_DOSING";
        /// <summary>
        /// 加药最高液位
        /// </summary>
        public const string AUTO_DOSING_TOP = "AUTO_DOSING_TOP";
        /// <summary>
        /// 每天使用
        /// </summary>
        public const string AUTO_DOSING_USE = "AUTO_DOSING_USE";
        /// <summary>
        /// 加药剩余时间
        /// </summary>
        public const string AUTO_DOSING_SURPLUS = "AUTO_DOSING_SURPLUS";
        /// <summary>
        /// 切换提前提醒时长
        /// </summary>
        public const string DOSING_SWITCH_TIME = "DOSING_SWITCH_TIME";
        /// <summary>
        /// 防打结时长
        /// </summary>
        public const string AIR_TIME = "AIR_TIME";
        /// <summary>
        /// 自动通风时长
        /// </summary>
        public const string BLOWING_TIME = "BLOWING_TIME";
        /// <summary>
        /// 自动通风类型，0：限时=自动通风时长+间隔； 1：全时
        /// </summary>
        public const string BLOWING_TYPE = "BLOWING_TYPE";
        /// <summary>
        /// 自动通风间隔时长
        /// </summary>
        public const string BLOWING_GAP = "BLOWING_GAP";
        /// <summary>
        /// 自动通风最大时长（分钟），默认10
        /// </summary>
        public const string BLOWING_TIME_MAX = "BLOWING_TIME_MAX";
        /// <summary>
        /// 自动通风最小间隔（分钟），默认3
        /// </summary>
        public const string BLOWING_GAP_MIN = "BLOWING_GAP_MIN";
        /// <summary>
        /// 开启时间
        /// </summary>
        public const string BLOWING_START = "BLOWING_START";
        /// <summary>
        /// 关闭时间
        /// </summary>
        public const string BLOWING_END = "BLOWING_END";
        /// <summary>
        /// 供水次数
        /// </summary>
        public const string DOSING_SUPPLY_TIMES = "DOSING_SUPPLY_TIMES";
        /// <summary>
        /// 供水次数上限：剩余次数
        /// </summary>
        public const string DOSING_SUPPLY_REMAINING = "DOSING_SUPPLY_REMAINING";
        /// <summary>
        /// 是否开启喷淋
        /// </summary>
        public const string SPRINKLER_OPEN = "SPRINKLER_OPEN";
        /// <summary>
        /// 喷淋运行时长
        /// </summary>
        public const string SPRINKLER_RUN = "SPRINKLER_RUN";
        /// <summary>
        /// 喷淋间隔时长
        /// </summary>
        public const string SPRINKLER_GAP = "SPRINKLER_GAP";
        /// <summary>
        /// 喷淋开启时间
        /// </summary>
        public const string SPRINKLER_START = "SPRINKLER_START";
        /// <summary>
        /// 喷淋关闭时间
        /// </summary>
        public const string SPRINKLER_END = "SPRINKLER_END";
        /// <summary>
        /// 喷淋开关
        /// </summary>
        public const string SPRINKLER_ON = "SPRINKLER_ON";
        /// <summary>
        /// 是否开启1号氨气检测源
        /// </summary>
        public const string NH3_ONE = "NH3_ONE";
        /// <summary>
        /// 是否开启2号氨气检测源
        /// </summary>
        public const string NH3_TWO = "NH3_TWO";
        /// <summary>
        /// 是否开启3号氨气检测源
        /// </summary>
        public const string NH3_THREE = "NH3_THREE";
        /// <summary>
        /// 是否开启4号氨气检测源
        /// </summary>
        public const string NH3_FOUR = "NH3_FOUR";

        /// <summary>
        /// 产品注册key
        /// </summary>
        public const string REGISTER_KEY = "REGISTER_KEY";
        /// <summary>
        /// 产品注册信息
        /// </summary>
        public const string REGISTER_INFO = "REGISTER_INFO";
        /// <summary>
        /// 采集间隔
        /// </summary>
        public const string SAMPLE_GAP = "SAMPLE_GAP";

        /// <summary>
        /// 控制板串口号
        /// </summary>
        public const string CTRL_COM = "CTRL_COM";

        /// <summary>
        /// 传感串口号
        /// </summary>
        public const string COLLECTOR_COM = "COLLECTOR_COM";

        /// <summary>
        /// 新注册设备
        /// </summary>
        public const string NEW_UID = "NEW_UID";

        /// <summary>
        /// 水位输入信号反向
        /// </summary>
        public const string WATER_LEVEL_INVERT = "WATER_LEVEL_INVERT";

        /// <summary>
        /// 阶段配置启用开关
        /// </summary>
        public const string STAGE_ENABLED = "STAGE_ENABLED";

        /// <summary>
        /// 猪头数
        /// </summary>
        public const string STAGE_PIG_COUNT = "STAGE_PIG_COUNT";

        /// <summary>
        /// 阶段定义JSON（List序列化）
        /// </summary>
        public const string STAGE_DATA = "STAGE_DATA";

        /// <summary>
        /// 当前阶段索引
        /// </summary>
        public const string STAGE_CURRENT = "STAGE_CURRENT";

        /// <summary>
        /// 自动切换阶段开关
        /// </summary>
        public const string STAGE_AUTO_SWITCH = "STAGE_AUTO_SWITCH";

        /// <summary>
        /// 猪日龄
        /// </summary>
        public const string STAGE_PIG_AGE = "STAGE_PIG_AGE";

        /// <summary>
        /// 自动日龄开关
        /// </summary>
        public const string STAGE_AGE_AUTO_INC = "STAGE_AGE_AUTO_INC";

        /// <summary>
        /// 手动通风基准时长（阶段启用时备份）
        /// </summary>
        public const string MANUAL_BLOWING_TIME = "MANUAL_BLOWING_TIME";

        /// <summary>
        /// 手动通风基准间隔
        /// </summary>
        public const string MANUAL_BLOWING_GAP = "MANUAL_BLOWING_GAP";

        /// <summary>
        /// 手动加药最高液位
        /// </summary>
        public const string MANUAL_DOSING_TOP = "MANUAL_DOSING_TOP";

        /// <summary>
        /// 手动每日供水量
        /// </summary>
        public const string MANUAL_DOSING_USE = "MANUAL_DOSING_USE";

        /// <summary>
        /// 手动喷淋运行时长
        /// </summary>
        public const string MANUAL_SPRINKLER_RUN = "MANUAL_SPRINKLER_RUN";

        /// <summary>
        /// 手动喷淋间隔
        /// </summary>
        public const string MANUAL_SPRINKLER_GAP = "MANUAL_SPRINKLER_GAP";

        /// <summary>
        /// 手动喷淋开关
        /// </summary>
        public const string MANUAL_SPRINKLER_OPEN = "MANUAL_SPRINKLER_OPEN";

        /// <summary>
        /// 日温湿度曲线启用开关
        /// </summary>
        public const string DAY_PERIOD_ENABLED = "DAY_PERIOD_ENABLED";

        /// <summary>
        /// 日温湿度曲线数据（JSON数组）
        /// </summary>
        public const string DAY_PERIOD_DATA = "DAY_PERIOD_DATA";

        /// <summary>
        /// v16升级失败计数（避免首次启动弹错）
        /// </summary>
        public const string UPGRADE_V16_FAIL_COUNT = "UPGRADE_V16_FAIL_COUNT";

        /// <summary>
        /// 服务器地址（未配置时使用默认地址）
        /// </summary>
        public const string SERVER_URL = "SERVER_URL";

        /// <summary>
        /// 初始化
        /// </summary>
        public static void Init()
        {
            // Fills an empty config table with the default value for each key. DB_VERSION is set
            // to VERSION_NO (18), so the Upgrade call that follows in InitDatabase reads 18 and
            // skips every version-gated step; a key introduced in a new upgrade step must also be
            // listed here, or fresh databases never get it. No row is seeded for SERVER_URL or
            // UPGRADE_V16_FAIL_COUNT, so GetOne returns an empty string for both until something
            // writes them.
            SqlSugarClient db = GetDb();
            List<ConfigModel> configs = new List<ConfigModel>();
            // Stored as the text of VERSION_NO; Upgrade reads it back with int.Parse, so it must
            // stay a plain integer.
            configs.Add(new ConfigModel
            {
                Key = DB_VERSION,
                Value = DataManager.VERSION_NO.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = AUTO_WATER,
                Value = true.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = AUTO_DOSING,
                Value = true.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = AUTO_DOSING_SURPLUS,
                Value = 7200.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = BLOWING_TIME,
                Value = 10.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = BLOWING_TYPE,
                Value = 0.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = BLOWING_GAP,
                Value = 10.ToString()
            });
            // Start and end get the same "08:00" text, as the v9 upgrade step adds them; the
            // sprinkler pair below is seeded the same way, matching the v12 step.
            configs.Add(new ConfigModel
            {
                Key = BLOWING_START,
                Value = "08:00"
            });
            configs.Add(new ConfigModel
            {
                Key = BLOWING_END,
                Value = "08:00"
            });
            configs.Add(new ConfigModel
            {
                Key = BLOWING_TIME_MAX,
                Value = "10"
            });
            configs.Add(new ConfigModel
            {
                Key = BLOWING_GAP_MIN,
                Value = "3"
            });
            configs.Add(new ConfigModel
            {
                Key = AUTO_DOSING_TOP,
                Value = 10.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = AUTO_DOSING_USE,
                Value = 120.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = DOSING_SWITCH_TIME,
                Value = 15.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = DOSING_SUPPLY_TIMES,
                Value = 5.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = DOSING_SUPPLY_REMAINING,
                Value = 0.ToString()
            });
            // 0 matches what the v14 upgrade step forces on existing databases, replacing the 1
            // that the v9 step adds.
            configs.Add(new ConfigModel
            {
                Key = AIR_TIME,
                Value = 0.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = SPRINKLER_OPEN,
                Value = false.ToString()
            });
            // Run and gap default to 60 each, as the v11 step adds them; when v16 backs up an
            // empty SPRINKLER_RUN it falls back to 0 instead.
            configs.Add(new ConfigModel
            {
                Key = SPRINKLER_RUN,
                Value = 60.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = SPRINKLER_GAP,
                Value = 60.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = SPRINKLER_START,
                Value = "08:00"
            });
            configs.Add(new ConfigModel
            {
                Key = SPRINKLER_END,
                Value = "08:00"
            });
            configs.Add(new ConfigModel
            {
                Key = SPRINKLER_ON,
                Value = true.ToString()
            });
            // All four sources start enabled here, while the v10 upgrade step adds NH3_FOUR as
            // False to databases older than that version.
            configs.Add(new ConfigModel
            {
                Key = NH3_ONE,
                Value = true.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = NH3_TWO,
                Value = true.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = NH3_THREE,
                Value = true.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = NH3_FOUR,
                Value = true.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = REGISTER_KEY,
                Value = ""
            });
            configs.Add(new ConfigModel
            {
                Key = REGISTER_INFO,
                Value = ""
            });
            configs.Add(new ConfigModel
            {
                Key = SAMPLE_GAP,
                Value = 60.ToString()
            });
            // Same port pair the v7 upgrade step adds: COM2 for CTRL_COM and COM1 for
            // COLLECTOR_COM.
            configs.Add(new ConfigModel
            {
                Key = CTRL_COM,
                Value = "COM2"
            });
            configs.Add(new ConfigModel
            {
                Key = COLLECTOR_COM,
                Value = "COM1"
            });
            // A fresh database gets True here, whereas the v15 upgrade step adds False to an older
            // one.
            configs.Add(new ConfigModel
            {
                Key = NEW_UID,
                Value = true.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = WATER_LEVEL_INVERT,
                Value = false.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = STAGE_ENABLED,
                Value = false.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = STAGE_PIG_COUNT,
                Value = "1000"
            });
            // Starts as an empty JSON array. Only databases that pass through the v16 upgrade step
            // receive its four default stages, and a fresh database never enters that step, so it
            // keeps this empty list.
            configs.Add(new ConfigModel
            {
                Key = STAGE_DATA,
                Value = "[]"
            });
            configs.Add(new ConfigModel
            {
                Key = STAGE_CURRENT,
                Value = "0"
            });
            configs.Add(new ConfigModel
            {
                Key = STAGE_AUTO_SWITCH,
                Value = true.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = STAGE_PIG_AGE,
                Value = "0"
            });
            configs.Add(new ConfigModel
            {
                Key = STAGE_AGE_AUTO_INC,
                Value = true.ToString()
            });
            // The manual baselines that stage mode snapshots into and restores from, seeded as the
            // v16 upgrade step copies them, since the snapshot only updates existing keys.
            string[,] manuals = {
                { MANUAL_BLOWING_TIME, "10" }, { MANUAL_BLOWING_GAP, "10" },
                { MANUAL_DOSING_TOP, "10" }, { MANUAL_DOSING_USE, "120" },
                { MANUAL_SPRINKLER_RUN, "60" }, { MANUAL_SPRINKLER_GAP, "60" },
                { MANUAL_SPRINKLER_OPEN, false.ToString() }
            };
            // Each row of the 7-by-2 array is a key and its default text; GetLength(0) counts
            // rows, so a pair added to the initializer is picked up without changing the loop.
            for (int i = 0; i < manuals.GetLength(0); i++)
            {
                configs.Add(new ConfigModel
                {
                    Key = manuals[i, 0],
                    Value = manuals[i, 1]
                });
            }
            configs.Add(new ConfigModel
            {
                Key = DAY_PERIOD_ENABLED,
                Value = false.ToString()
            });
            configs.Add(new ConfigModel
            {
                Key = DAY_PERIOD_DATA,
                Value = "[]"
            });
            // One Insertable call writes the whole list. Key is the table's primary key, so the
            // keys here must be distinct and none may already be stored, or the constraint rejects
            // the insert.
            db.Insertable(configs).ExecuteCommand();
        }

        /// <summary>
        /// 获取一个配置项
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetOne(string key)
        {
            // Reads the first row whose Key matches; a missing row and a row with a null Value
            // both come back as an empty string, indistinguishable from a stored empty value.
            // Upgrade relies on this when it treats an empty result as "use the default" for the
            // v16 backups and the failure counter.
            return GetDb().Queryable<ConfigModel>().Where(it => it.Key == key).First()?.Value?.ToString() ?? "";
        }

        /// <summary>
        /// 添加一条
        /// </summary>
        /// <param name="key"></param>
        /// <param name="def"></param>
        public static void AddOne(string key, string def)
        {
            SqlSugarClient db = GetDb();
            // Inserts only when no row has the key; an existing row keeps its value, which lets an
            // upgrade step run on a database that already holds some of its keys without
            // overwriting them.
            if (db.Queryable<ConfigModel>().Where(it => it.Key == key).First() == null)
            {
                db.Insertable(new ConfigModel
                {
                    Key = key,
                    Value = def
                }).ExecuteCommand();
            }
        }

        /// <summary>
        /// 获取所有项
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, object> GetAll()
        {
            // Returns every row as a Key-to-Value map typed as object; since Key is the primary
            // key, no duplicate can make building the dictionary fail.
            return GetDb().Queryable<ConfigModel>().ToDictionary(it => it.Key, it => it.Value);
        }

        /// <summary>
        /// 获取多项
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, object> GetByKeys(List<string> keys)
        {
            // The keys list becomes a Contains filter on Key, so a requested key with no row is
            // simply absent from the result rather than mapped to an empty string as GetOne would.
            return GetDb().Queryable<ConfigModel>().Where(t => keys.Contains(t.Key)).ToDictionary(it => it.Key, it => it.Value);
        }

        /// <summary>
        /// 更新多项
        /// </summary>
        /// <param name="data"></param>
        public static void UpdateValue(Dictionary<string, object> data)
        {
            // Each entry becomes an entity built from its key and the value's ToString text, so a
            // bool gives "True" or "False" and an int its digits; a null value throws
            // NullReferenceException before anything is written.
            List<ConfigModel> configs = new List<ConfigModel>();
            foreach (var item in data)
            {
                configs.Add(new ConfigModel
                {
                    Key = item.Key,
                    Value = item.Value.ToString()
                });
            }
            // Updateable matches rows by the primary key Key and writes Value; an entry whose key
            // has no row changes nothing and is not inserted, so new keys go through AddOne first.
            GetDb().Updateable(configs).ExecuteCommand();
        }

        /// <summary>
        /// 更新一项
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void UpdateValue(string key, object value)
        {
            // Same text conversion as the dictionary overload; value must not be null.
            ConfigModel config = new ConfigModel
            {
                Key = key,
                Value = value.ToString()
            };
            // Changes only an existing row, so for an absent key this does nothing; the v16
            // failure path in Upgrade calls AddOne before this overload for that reason.
            GetDb().Updateable(config).ExecuteCommand();
        }
    }
}
