using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PrilaNia;
using Xunit;

// The managers under test are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Deodorization.Tests
{
    /// <summary>
    /// The stand-ins that tests/run.sh starts (stubs/start.sh): serial lines to DeviceSim, its state
    /// file, and VendorServer.
    /// </summary>
    static class StandIns
    {
        public static string CtrlPort => Required("DEO_CTRL_PORT");
        public static string SensorPort => Required("DEO_SENSOR_PORT");
        public static string ServerUrl => Required("DEO_SERVER_URL");
        public static string ServerRoot => Path.Combine(Path.GetDirectoryName(Required("DEO_STATE_FILE")), "www");

        static string Required(string name) => Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException(name + " is not set: run the tests through tests/run.sh");

        /// <summary>Sets the devices' inputs and readings, e.g. ("input2", 1) or ("sensor3", 734).</summary>
        public static void SetDevice(params (string Key, int Value)[] values)
        {
            string file = Required("DEO_STATE_FILE");
            var state = File.ReadAllLines(file).Select(l => l.Split('=')).Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0], kv => kv[1]);
            foreach (var v in values) state[v.Key] = v.Value.ToString();
            File.WriteAllLines(file, state.Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>A serial line whose far end nobody answers on; dispose to close it.</summary>
        public static SilentLine OpenSilentLine() => new SilentLine();

        public sealed class SilentLine : IDisposable
        {
            readonly Process mSocat;
            public string Port { get; }

            public SilentLine()
            {
                string dir = Path.Combine(Path.GetTempPath(), "deo-silent-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                Port = Path.Combine(dir, "a");
                mSocat = Process.Start(new ProcessStartInfo("socat",
                    $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={Path.Combine(dir, "b")}") { UseShellExecute = false });
                Wait.Until(() => File.Exists(Port), 5000);
            }

            public void Dispose()
            {
                if (!mSocat.HasExited) mSocat.Kill();
            }
        }
    }

    static class Wait
    {
        /// <summary>Polls until the condition holds or the time is up; returns the last answer.</summary>
        public static bool Until(Func<bool> condition, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    static class TestDb
    {
        /// <summary>Points DataManager at a new, not yet existing file in the temp folder.</summary>
        public static string UseNewFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "deo-test-" + Guid.NewGuid().ToString("N") + ".db");
            DataManager.Filename = file;
            DataManager.ConnectString = "Data Source = " + file + "; Version=3;";
            return file;
        }
    }
}
