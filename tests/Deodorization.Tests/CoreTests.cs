using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using NortaRo;
using PrilaNia;
using Xunit;

namespace Deodorization.Tests
{
    /// <summary>
    /// Starts the program's background parts as App.OnStartup does, on a fresh database, with the
    /// ports and the server setting pointed at the stand-ins.
    /// </summary>
    public sealed class RunningCore : IDisposable
    {
        public RunningCore()
        {
            Prepare();
            CoreManager.Init();
            CoreManager.Start();
        }

        /// <summary>A fresh database whose ports and server are the stand-ins'.</summary>
        public static void Prepare()
        {
            TestDb.UseNewFile();
            StandIns.SetDevice(("input1", 1), ("input2", 0), ("sensor1", 734), ("sensor2", 1250), ("sensor3", 0), ("sensor4", 2000));
            DataManager.InitDatabase();
            ConfigData.UpdateValue(ConfigData.CTRL_COM, StandIns.CtrlPort);
            ConfigData.UpdateValue(ConfigData.COLLECTOR_COM, StandIns.SensorPort);
            ConfigData.AddOne(ConfigData.SERVER_URL, StandIns.ServerUrl);
        }

        public void Dispose()
        {
            // Stopping here keeps the core's threads and ports from running on after the class's
            // tests finish.
            CoreManager.Stop();
        }
    }

    public class CoreTests : IClassFixture<RunningCore>
    {
        [Fact]
        public void DevicesArePolledIntoDeviceManager()
        {
            var nh3 = DeviceManager.GetNh3();
            // Readings arrive from background polling, so the test first waits for sensor 4 to
            // show 20.0. The other sensors are expected to be in place by then.
            Assert.True(Wait.Until(() => nh3.Value.ContainsKey(4) && nh3.Value[4] == 20.0, 5000));
            Assert.Equal(7.34, nh3.Value[1]);
            Assert.Equal(12.5, nh3.Value[2]);
            Assert.False(nh3.Fault[1]);
            Assert.True(DeviceManager.GetCtrl().GetInputStatus(1));
            Assert.False(DeviceManager.GetCtrl().GetInputStatus(2));

            StandIns.SetDevice(("input2", 1), ("sensor1", 801));
            Assert.True(Wait.Until(() => DeviceManager.GetCtrl().GetInputStatus(2) && nh3.Value[1] == 8.01, 5000));
        }

        [Fact]
        public void ChangedPortIsReconnected()
        {
            var ctrl = DeviceManager.GetCtrl();
            // The test starts only from a connected, fault-free controller, so the fault seen next
            // comes from the port change.
            Assert.True(Wait.Until(() => ctrl.IsConnect && !ctrl.IsFault, 5000));
            using (var line = StandIns.OpenSilentLine())
            {
                // Pointing CTRL_COM at the silent line and calling UpdateCom is expected to leave
                // the controller faulted, with a channel query failing.
                ConfigData.UpdateValue(ConfigData.CTRL_COM, line.Port);
                DeviceManager.UpdateCom();
                Assert.True(Wait.Until(() => ctrl.IsFault, 5000));
                Assert.False(ctrl.QueryNum(1));

                ConfigData.UpdateValue(ConfigData.CTRL_COM, StandIns.CtrlPort);
                DeviceManager.UpdateCom();
            }
            Assert.True(Wait.Until(() => !ctrl.IsFault, 5000));
            // Opening, querying and closing channel 8 shows that commands work again after the
            // reconnect.
            Assert.True(ctrl.OpenNum(8));
            Assert.True(ctrl.QueryNum(8));
            Assert.True(ctrl.CloseNum(8));
        }

        [Fact]
        public void SamplesAreStoredEverySampleGap()
        {
            Assert.True(Wait.Until(() => DeviceManager.GetNh3().Value.ContainsKey(4), 5000));
            // Turning sensor three off and applying it with UpdateNh3 is expected to drop NH3Three
            // from the stored samples, as checked below.
            ConfigData.UpdateValue(ConfigData.NH3_THREE, false);
            DeviceManager.UpdateNh3();
            DateTime start = DateTime.Now;

            // A one-second gap over a 3.5-second sleep should store about three samples; the
            // accepted range of 2 to 4 leaves room for timing.
            NortaRo.NetManager.UpdateSampleGap(1);
            Thread.Sleep(3500);

            Assert.Equal("1", ConfigData.GetOne(ConfigData.SAMPLE_GAP));
            var samples = SampleData.GetList(start, DateTime.Now.AddSeconds(1));
            Assert.InRange(samples.Count, 2, 4);
            JObject last = JObject.Parse(samples.Last().Data);
            Assert.Equal(12.5, (double)last["NH3Two"]);
            Assert.Equal(20.0, (double)last["NH3Four"]);
            Assert.Null(last["NH3Three"]);
            Assert.False((bool)last["IsBlowing"]);
            // This puts the gap back to 60 seconds for the other tests on the shared core.
            NortaRo.NetManager.UpdateSampleGap(60);
        }

        [Fact]
        public void UnregisteredDeviceRefusesControlJobs()
        {
            // The test waits for the controller so that the refusals below come from the missing
            // registration, not from a missing connection.
            Assert.True(Wait.Until(() => DeviceManager.GetCtrl().IsConnect, 5000));
            Assert.False(NortaRo.NetManager.IsKey);

            Assert.Equal("未注册", CtrlManager.StartBlowing(5, 1, 3));
            Assert.Equal("未注册", CtrlManager.ManualWater());
            Assert.Equal("未注册", CtrlManager.ManualDosing());
            // The one-second pause lets any job that did start show up before the checks that no
            // job flag is set and all eight channels are off.
            Thread.Sleep(1000);

            Assert.False(CtrlManager.IsBlowing || CtrlManager.IsWater || CtrlManager.IsDosing);
            for (int channel = 1; channel <= 8; channel++)
            {
                Assert.False(DeviceManager.GetCtrl().QueryNum(channel));
            }
        }

        [Fact]
        public void AutoSwitchesAreStored()
        {
            // Toggling from the current values lets the test pass whatever earlier tests left. The
            // stored values are bool texts, such as "True" after switching on from off.
            bool water = CtrlManager.AutoWater, dosing = CtrlManager.AutoDosing;

            CtrlManager.ChangeAutoWater();
            CtrlManager.ChangeAutoDosing();

            Assert.Equal((!water).ToString(), ConfigData.GetOne("AUTO_WATER"));
            Assert.Equal((!dosing).ToString(), ConfigData.GetOne("AUTO_DOSING"));
            Assert.Equal(!water, CtrlManager.AutoWater);
            Assert.Equal(!dosing, CtrlManager.AutoDosing);
        }

        [Fact]
        public void RegistrationIsAskedForAndCleared()
        {
            Assert.True(Wait.Until(() => NortaRo.NetManager.Accessible, 5000));
            // The QR link is the server URL followed by the register page path and the device's
            // uid. The account stays empty while the device is unregistered.
            Assert.StartsWith(StandIns.ServerUrl + "/deodorization/register.html?uid=", NortaRo.NetManager.GetQrUrl());
            Assert.Equal("", NortaRo.NetManager.Account);

            ConfigData.UpdateValue(ConfigData.REGISTER_KEY, "key");
            ConfigData.UpdateValue(ConfigData.REGISTER_INFO, "info");
            // Both registration settings are filled first so the test can see ClearRegister empty
            // them and drop IsKey.
            NortaRo.NetManager.ClearRegister();
            Assert.Equal("", ConfigData.GetOne(ConfigData.REGISTER_KEY));
            Assert.Equal("", ConfigData.GetOne(ConfigData.REGISTER_INFO));
            Assert.False(NortaRo.NetManager.IsKey);

            // A server that does not answer.
            ConfigData.UpdateValue(ConfigData.SERVER_URL, "http://127.0.0.1:1");
            // With an unreachable server and a one-second gap, Accessible is expected to turn
            // false within the wait.
            NortaRo.NetManager.UpdateSampleGap(1);
            try
            {
                Assert.True(Wait.Until(() => !NortaRo.NetManager.Accessible, 5000));
            }
            finally
            {
                ConfigData.UpdateValue(ConfigData.SERVER_URL, StandIns.ServerUrl);
            }
            Assert.True(Wait.Until(() => NortaRo.NetManager.Accessible, 5000));
            NortaRo.NetManager.UpdateSampleGap(60);
        }

        static void ServeVersion(string version)
        {
            string dir = Path.Combine(StandIns.ServerRoot, "deodorization");
            File.WriteAllText(Path.Combine(dir, "alrara" + version + ".exe"), "installer " + version);
            File.WriteAllText(Path.Combine(dir, "version.json"),
                $"{{\"version\":\"{version}\",\"url\":\"{StandIns.ServerUrl}/deodorization/alrara{version}.exe\",\"changelog\":\"修复\"}}");
        }

        static (bool HasUpdate, string Version, UpdateManager.VersionInfo Info) Check()
        {
            // CheckAndUpdate answers through a callback, so an event turns it into a blocking
            // call. If the callback does not come within 15 seconds, the test fails.
            var done = new ManualResetEventSlim();
            (bool, string, UpdateManager.VersionInfo) result = default;
            UpdateManager.CheckAndUpdate((has, version, info) => { result = (has, version, info); done.Set(); });
            Assert.True(done.Wait(15000));
            return result;
        }

        static string ReadShared(string file)
        {
            // While the download is still missing or being written, reading throws an IOException,
            // FileNotFoundException included. Returning null lets the caller keep waiting instead
            // of failing.
            try
            {
                return File.ReadAllText(file);
            }
            catch (IOException)
            {
                return null;
            }
        }

        [Fact]
        public void UpdateIsFoundAndDownloaded()
        {
            // With the running version served, no update is reported and Version is null, yet Info
            // still carries the served version.
            ServeVersion(UpdateManager.CurrentVersion);
            var same = Check();
            Assert.False(same.HasUpdate);
            Assert.Null(same.Version);
            Assert.Equal(UpdateManager.CurrentVersion, same.Info.version);

            ServeVersion("1.21.0");
            var newer = Check();
            Assert.True(newer.HasUpdate);
            Assert.Equal("1.21.0", newer.Version);
            Assert.Equal("修复", newer.Info.changelog);

            string installer = Path.Combine(Path.GetTempPath(), "alrara1.21.0.exe");
            // Deleting any earlier copy keeps a leftover installer from satisfying the wait;
            // File.Delete does nothing when the file is absent.
            File.Delete(installer);
            // Once downloaded, the installer is started and the WPF application shut down: that
            // part needs Windows and WPF, which Mono lacks (the test host outlives the failure).
            UpdateManager.DownloadAndInstall(newer.Info, null, null);
            Assert.True(Wait.Until(() => ReadShared(installer) == "installer 1.21.0", 10000));
            // Serving the current version again leaves no update pending for later checks.
            ServeVersion(UpdateManager.CurrentVersion);
        }
    }

    public class CoreStopTests
    {
        [Fact]
        public void StopEndsEveryThreadAndClosesThePorts()
        {
            // There is no shared fixture here: the test uses a fresh database and a core of its
            // own. The one-second gap set below means that any sampling left running after Stop
            // would add rows.
            RunningCore.Prepare();
            CoreManager.Init();
            CoreManager.Start();
            NortaRo.NetManager.UpdateSampleGap(1);
            Assert.True(Wait.Until(() => DeviceManager.GetCtrl().IsConnect && DeviceManager.GetNh3().IsConnect, 5000));

            CoreManager.Stop();

            Assert.False(CtrlManager.IsRun());
            Assert.False(DeviceManager.GetCtrl().IsConnect);
            Assert.False(DeviceManager.GetNh3().IsConnect);
            // Counting samples before and after a 2.5-second pause, longer than two sample gaps,
            // shows that once stopped no sample is stored and the controller does not reconnect.
            int samples = SampleData.GetList(DateTime.Today, DateTime.Now.AddDays(1)).Count;
            Thread.Sleep(2500);
            Assert.False(DeviceManager.GetCtrl().IsConnect);
            Assert.Equal(samples, SampleData.GetList(DateTime.Today, DateTime.Now.AddDays(1)).Count);

            // The controller's loop starts again after a stop.
            CtrlManager.Start();
            Thread.Sleep(1000);
            Assert.True(CtrlManager.IsRun());
            CtrlManager.Stop();
        }
    }
}
