using PrilaNia;
using System;
using System.Threading;
using ZenroRel;

namespace NortaRo
{
    /// <summary>
    /// Owns the relay board and the NH3 sensor line, one module each, and keeps them polled on one
    /// background thread: both links are (re)connected, the 8 inputs are read, and each enabled NH3
    /// source n is read from sensor address n. Each module locks on itself around its bus calls, and
    /// the connect calls here take the same lock.
    /// </summary>
    public class DeviceManager
    {
        /// <summary>
        /// Pause between polling rounds, in ms.
        /// </summary>
        const int POLL_GAP = 500;

        private static readonly RelayModule mCtrl = new RelayModule();

        private static readonly SensorModule mNh3 = new SensorModule();

        private static Thread mThread;

        private static volatile bool mIsRun = false;

        /// <summary>
        /// 1号氨气检测源
        /// </summary>
        public static bool IsNh3One { get; private set; }

        /// <summary>
        /// 2号氨气检测源
        /// </summary>
        public static bool IsNh3Two { get; private set; }

        /// <summary>
        /// 3号氨气检测源
        /// </summary>
        public static bool IsNh3Three { get; private set; }

        /// <summary>
        /// 4号氨气检测源
        /// </summary>
        public static bool IsNh3Four { get; private set; }

        /// <summary>
        /// 控制板（CTRL_COM）
        /// </summary>
        public static RelayModule GetCtrl()
        {
            return mCtrl;
        }

        /// <summary>
        /// 氨气传感器（COLLECTOR_COM）
        /// </summary>
        public static SensorModule GetNh3()
        {
            return mNh3;
        }

        /// <summary>
        /// Loads the port names and the enabled NH3 sources; the ports open on the first poll.
        /// </summary>
        public static void Init()
        {
            UpdateNh3();
            mCtrl.SetPortName(ConfigData.GetOne(ConfigData.CTRL_COM));
            mNh3.SetPortName(ConfigData.GetOne(ConfigData.COLLECTOR_COM));
        }

        /// <summary>
        /// Only the exact text "True" enables a source.
        /// </summary>
        public static void UpdateNh3()
        {
            IsNh3One = ConfigData.GetOne(ConfigData.NH3_ONE) == "True";
            IsNh3Two = ConfigData.GetOne(ConfigData.NH3_TWO) == "True";
            IsNh3Three = ConfigData.GetOne(ConfigData.NH3_THREE) == "True";
            IsNh3Four = ConfigData.GetOne(ConfigData.NH3_FOUR) == "True";
        }

        /// <summary>
        /// Re-reads both port names and reconnects; a module whose name changed closes its old port.
        /// </summary>
        public static void UpdateCom()
        {
            lock (mCtrl)
            {
                mCtrl.SetPortName(ConfigData.GetOne(ConfigData.CTRL_COM));
                mCtrl.Connect();
            }
            lock (mNh3)
            {
                mNh3.SetPortName(ConfigData.GetOne(ConfigData.COLLECTOR_COM));
                mNh3.Connect();
            }
            LogData.ToAdd("串口更新：控制板 " + ConfigData.GetOne(ConfigData.CTRL_COM) + "，传感器 " + ConfigData.GetOne(ConfigData.COLLECTOR_COM));
        }

        public static void Start()
        {
            if (!mIsRun)
            {
                mIsRun = true;
                mThread = new Thread(task) { IsBackground = true };
                mThread.Start();
            }
        }

        /// <summary>
        /// Ends the polling thread, then closes both ports.
        /// </summary>
        public static void Stop()
        {
            mIsRun = false;
            mThread?.Join();
            lock (mCtrl)
            {
                mCtrl.DisConnect();
            }
            lock (mNh3)
            {
                mNh3.DisConnect();
            }
        }

        private static void task()
        {
            while (mIsRun)
            {
                try
                {
                    lock (mCtrl)
                    {
                        mCtrl.Connect();
                    }
                    lock (mNh3)
                    {
                        mNh3.Connect();
                    }

                    // CtrlManager's water levels come from these inputs.
                    mCtrl.QueryInput();

                    if (IsNh3One) mNh3.GetValue(1);
                    if (IsNh3Two) mNh3.GetValue(2);
                    if (IsNh3Three) mNh3.GetValue(3);
                    if (IsNh3Four) mNh3.GetValue(4);
                }
                catch (Exception e)
                {
                    LogData.ToAdd("Device 异常:" + e.Message);
                }

                Thread.Sleep(POLL_GAP);
            }
        }
    }
}
