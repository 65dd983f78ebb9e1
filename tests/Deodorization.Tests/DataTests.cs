/*
 * Tests for the data layer (DataManager, ConfigData, SampleData and LogData), each run against its
 * own new SQLite file. The constructor points DataManager at an unused temp file, so each test's
 * first InitDatabase either creates and seeds the database or, when a test has built old tables
 * first, upgrades it. The upgrade test also opens a separate raw SQLite connection to the same
 * file to add a trigger that makes one upgrade step fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PrilaNia;
using PrilaNia.Models;
using Xunit;

namespace Deodorization.Tests
{
    /// <summary>PrilaNia against a real SQLite file.</summary>
    public class DataTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a file of its own and no
        /// config rows leak between tests.
        /// </summary>
        public DataTests()
        {
            TestDb.UseNewFile();
        }

        [Fact]
        public void NewDatabaseIsSeededAtTheCurrentVersion()
        {
            DataManager.InitDatabase();

            var config = ConfigData.GetAll();
            // These constants exist but are not written to a new database, so they are left out of
            // the expected keys.
            var notSeeded = new[] { ConfigData.UPGRADE_V16_FAIL_COUNT, ConfigData.SERVER_URL };
            // Reflection collects every public const of ConfigData, so a new key constant that
            // InitDatabase does not seed makes this test fail until it is seeded or listed above.
            var keys = typeof(ConfigData).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral).Select(f => (string)f.GetValue(null)).Except(notSeeded);
            // Sorting both sides checks that the key sets match, with nothing missing and nothing
            // extra, in any order.
            Assert.Equal(keys.OrderBy(k => k), config.Keys.OrderBy(k => k));
            Assert.Equal("18", config[ConfigData.DB_VERSION]);
            Assert.Equal("True", config[ConfigData.AUTO_WATER]);
            Assert.Equal("[]", config[ConfigData.STAGE_DATA]);
            Assert.Equal("10", config[ConfigData.MANUAL_BLOWING_TIME]);

            // A second start finds the file and changes nothing.
            DataManager.InitDatabase();
            // The whole dictionary must be equal, so a second start must not add, reset or reorder
            // values.
            Assert.Equal(config, ConfigData.GetAll());
        }

        [Fact]
        public void OldDatabaseIsUpgradedKeepingUserValues()
        {
            // Creating the tables directly leaves the file with no seeded rows, so only the
            // version 5 rows below exist and InitDatabase takes the upgrade path.
            DataManager.GetDb().CodeFirst.InitTables(typeof(ConfigModel), typeof(LogModel), typeof(SampleModel));
            // Several values differ from the new-database defaults (BLOWING_TIME is 7 here but
            // seeds as 10), so a reset during the upgrade would show.
            var v5 = new Dictionary<string, string>
            {
                { "DB_VERSION", "5" }, { "AUTO_WATER", "False" }, { "AUTO_DOSING", "True" },
                { "AUTO_DOSING_SURPLUS", "3000" }, { "BLOWING_TIME", "7" }, { "BLOWING_TYPE", "1" },
                { "BLOWING_GAP", "4" }, { "AUTO_DOSING_TOP", "12" }, { "AUTO_DOSING_USE", "100" },
                { "NH3_ONE", "True" }, { "NH3_TWO", "False" }, { "NH3_THREE", "True" },
            };
            foreach (var kv in v5) ConfigData.AddOne(kv.Key, kv.Value);

            // A v16 write that fails leaves the version, so the next start tries v16 again.
            Sql("CREATE TRIGGER fail_v16 BEFORE INSERT ON config WHEN NEW.Key = 'MANUAL_BLOWING_TIME' BEGIN SELECT RAISE(ABORT, 'write failed'); END");
            // The trigger aborts the insert of MANUAL_BLOWING_TIME, so the v16 step fails during
            // this start.
            DataManager.InitDatabase();
            Assert.Equal("5", ConfigData.GetOne("DB_VERSION"));
            // One failed start gives a count of 1.
            Assert.Equal("1", ConfigData.GetOne(ConfigData.UPGRADE_V16_FAIL_COUNT));
            // With the trigger gone, the next start can write the v16 keys.
            Sql("DROP TRIGGER fail_v16");

            DataManager.InitDatabase();

            var config = ConfigData.GetAll();
            Assert.Equal("18", config["DB_VERSION"]);
            // Every user value survives the upgrade unchanged; only the version moves.
            foreach (var kv in v5.Where(kv => kv.Key != "DB_VERSION"))
            {
                Assert.Equal(kv.Value, config[kv.Key]);
            }
            // Each step's keys, with the values of the steps that added them.
            Assert.Equal("60", config["SAMPLE_GAP"]);
            Assert.Equal("COM2", config["CTRL_COM"]);
            Assert.Equal("0", config["AIR_TIME"]);
            Assert.Equal("False", config["NH3_FOUR"]);
            Assert.Equal("08:00", config["SPRINKLER_END"]);
            Assert.Equal("3", config["BLOWING_GAP_MIN"]);
            Assert.Equal("False", config["NEW_UID"]);
            Assert.Equal("False", config["WATER_LEVEL_INVERT"]);
            Assert.Equal("[]", config["DAY_PERIOD_DATA"]);
            // v16 backs up the user's live values as the manual baseline and adds the preset stages.
            Assert.Equal("7", config["MANUAL_BLOWING_TIME"]);
            Assert.Equal("100", config["MANUAL_DOSING_USE"]);
            Assert.Equal("60", config["MANUAL_SPRINKLER_RUN"]);
            // STAGE_DATA holds a JSON array; the four preset stage names must appear in this
            // order.
            var stages = Newtonsoft.Json.Linq.JArray.Parse((string)config["STAGE_DATA"]);
            Assert.Equal(new[] { "保育前期", "保育后期", "育肥前期", "育肥后期" }, stages.Select(s => (string)s["Name"]));
            // The v16 upgrade writes a log row that mentions it.
            Assert.Contains(DataManager.GetDb().Queryable<LogModel>().ToList(), l => l.Text.Contains("v16"));
        }

        /// <summary>
        /// Runs raw SQL on DataManager's file through its own connection, which is disposed after
        /// each statement.
        /// </summary>
        static void Sql(string sql)
        {
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DataManager.Filename))
            using (var cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void ConfigReadsAndWritesByKey()
        {
            DataManager.InitDatabase();

            // A missing key reads as an empty string rather than null or an exception.
            Assert.Equal("", ConfigData.GetOne("NO_SUCH_KEY"));
            // AddOne does not overwrite an existing key, so the seeded 10 stays.
            ConfigData.AddOne("BLOWING_TIME", "99");
            Assert.Equal("10", ConfigData.GetOne("BLOWING_TIME"));
            ConfigData.AddOne("EXTRA_KEY", "x");
            Assert.Equal("x", ConfigData.GetOne("EXTRA_KEY"));

            ConfigData.UpdateValue("BLOWING_TIME", 8);
            // UpdateValue on a missing key does not create it.
            ConfigData.UpdateValue("NO_SUCH_KEY", "y");
            Assert.Equal("8", ConfigData.GetOne("BLOWING_TIME"));
            Assert.Equal("", ConfigData.GetOne("NO_SUCH_KEY"));

            // Values are stored as their string form, so 5 becomes "5" and false becomes "False".
            ConfigData.UpdateValue(new Dictionary<string, object> { { "BLOWING_GAP", 5 }, { "AUTO_WATER", false } });
            // GetByKeys leaves missing keys out instead of returning them empty.
            var some = ConfigData.GetByKeys(new List<string> { "BLOWING_TIME", "BLOWING_GAP", "AUTO_WATER", "NO_SUCH_KEY" });
            Assert.Equal(new Dictionary<string, object> { { "BLOWING_TIME", "8" }, { "BLOWING_GAP", "5" }, { "AUTO_WATER", "False" } }, some);
            Assert.Empty(ConfigData.GetByKeys(new List<string>()));

            var all = ConfigData.GetAll();
            Assert.Equal("x", all["EXTRA_KEY"]);
            Assert.Equal("5", all["BLOWING_GAP"]);
        }

        [Fact]
        public void SamplesAreListedFromStartUpToEnd()
        {
            DataManager.InitDatabase();
            var db = DataManager.GetDb();
            foreach (string t in new[] { "2026-03-01 09:59:59", "2026-03-01 10:00:00", "2026-03-01 10:30:00", "2026-03-01 11:00:00" })
            {
                db.Insertable(new SampleModel { Data = "{\"at\":\"" + t + "\"}", Created = t }).ExecuteCommand();
            }

            // The range includes its start and excludes its end: 09:59:59 and 11:00:00 are
            // dropped, while 10:00:00 and 10:30:00 are kept.
            var list = SampleData.GetList(new DateTime(2026, 3, 1, 10, 0, 0), new DateTime(2026, 3, 1, 11, 0, 0));

            Assert.Equal(new[] { "2026-03-01 10:00:00", "2026-03-01 10:30:00" }, list.Select(s => s.Created));

            // ToAdd stamps the row with the current time, so a window of one minute either side of
            // now finds exactly this row.
            SampleData.ToAdd("{\"NH3One\":1.5}");
            var now = SampleData.GetList(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.Equal("{\"NH3One\":1.5}", Assert.Single(now).Data);
        }

        [Fact]
        public void LogRowIsStoredWithItsTime()
        {
            DataManager.InitDatabase();

            LogData.ToAdd("测试日志");

            var log = Assert.Single(DataManager.GetDb().Queryable<LogModel>().Where(l => l.Text == "测试日志").ToList());
            Assert.True(log.Id > 0);
            // Created must parse as a time within a minute of now.
            Assert.True(Math.Abs((DateTime.Parse(log.Created) - DateTime.Now).TotalSeconds) < 60);
        }
    }
}
