using PrilaNia;
using System.Threading;

namespace NortaRo
{
    /// <summary>
    /// Opens the database and starts and stops every background part in order.
    /// </summary>
    public class CoreManager
    {
        /// <summary>
        /// Creates or upgrades the database, then loads the controller, device and network
        /// settings. Runs before Start.
        /// </summary>
        public static void Init()
        {
            DataManager.InitDatabase();
            CtrlManager.Init();
            DeviceManager.Init();
            NetManager.Init();
        }

        /// <summary>
        /// DayPeriodManager starts last, since it reads the stage StageManager has loaded.
        /// </summary>
        public static void Start()
        {
            DeviceManager.Start();
            NetManager.Start();
            CtrlManager.Start();
            StageManager.Start();
            DayPeriodManager.Start();
            LogData.ToAdd("程序启动");
        }

        /// <summary>
        /// Stops the schedules and the controller, waits up to 2 s for its loop to end, then ends
        /// the network and device threads and closes the serial ports.
        /// </summary>
        public static void Stop()
        {
            DayPeriodManager.Stop();
            StageManager.Stop();
            CtrlManager.Stop();
            for (int i = 0; i < 10 && CtrlManager.IsRun(); i++)
            {
                Thread.Sleep(200);
            }
            NetManager.Stop();
            DeviceManager.Stop();
            LogData.ToAdd("程序停止");
        }
    }
}
