using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNia;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NortaRo
{
    /// <summary>
    /// Registration (the licence check that gates every control job), sampling and the calls to the
    /// vendor's server. One background thread takes a sample every SAMPLE_GAP seconds, stores it,
    /// uploads it when registered, and otherwise asks the server for this device's registration.
    /// </summary>
    public class NetManager
    {
        /// <summary>
        /// 默认服务器地址（SERVER_URL 未配置时）
        /// </summary>
        public const string DEFAULT_SERVER = "https://device.vendor.example";

        const int REQUEST_TIMEOUT = 10000;

        private static Thread mThread;

        private static volatile bool mIsRun = false;

        private static int mSampleGap = 60;

        private static DateTime mNextSample;

        private static string mDeviceId;

        /// <summary>
        /// 是否已注册（注册信息对本机校验通过）
        /// </summary>
        public static bool IsKey { get; private set; }

        /// <summary>
        /// 注册账号；未注册时为空
        /// </summary>
        public static string Account { get; private set; } = "";

        /// <summary>
        /// 最近一次访问服务器是否得到应答
        /// </summary>
        public static bool Accessible { get; private set; }

        /// <summary>
        /// 服务器地址，来自 SERVER_URL，不以 / 结尾
        /// </summary>
        public static string ServerUrl
        {
            get
            {
                string url = ConfigData.GetOne(ConfigData.SERVER_URL);
                return (string.IsNullOrEmpty(url) ? DEFAULT_SERVER : url).TrimEnd('/');
            }
        }

        /// <summary>
        /// 设备ID: a hash of the CPU id and disk serial, SHA-1 for devices registered as NEW_UID
        /// and MD5 for older ones. Empty where the hardware cannot be read.
        /// </summary>
        public static string DeviceId
        {
            get
            {
                if (mDeviceId == null)
                {
                    try
                    {
                        string raw = Utils.GetCpuId() + Utils.GetHddSerial();
                        mDeviceId = ConfigData.GetOne(ConfigData.NEW_UID) == "True" ? Utils.GetSha1String(raw) : Utils.GetMd5String(raw);
                    }
                    catch (Exception e)
                    {
                        LogData.ToAdd("读取设备ID失败:" + e.Message);
                        mDeviceId = "";
                    }
                }
                return mDeviceId;
            }
        }

        public static void Init()
        {
            int.TryParse(ConfigData.GetOne(ConfigData.SAMPLE_GAP), out mSampleGap);
            loadRegister();
        }

        public static void Start()
        {
            if (!mIsRun)
            {
                mIsRun = true;
                mNextSample = DateTime.Now;
                mThread = new Thread(task) { IsBackground = true };
                mThread.Start();
            }
        }

        public static void Stop()
        {
            mIsRun = false;
            mThread?.Join();
        }

        /// <summary>
        /// 注册页地址（二维码内容）
        /// </summary>
        public static string GetQrUrl()
        {
            return ServerUrl + "/deodorization/register.html?uid=" + Uri.EscapeDataString(DeviceId);
        }

        /// <summary>
        /// 清除注册信息，之后重新向服务器申请注册
        /// </summary>
        public static void ClearRegister()
        {
            ConfigData.UpdateValue(ConfigData.REGISTER_KEY, "");
            ConfigData.UpdateValue(ConfigData.REGISTER_INFO, "");
            IsKey = false;
            Account = "";
            LogData.ToAdd("清除注册信息");
        }

        /// <summary>
        /// 采集间隔（秒），立即生效
        /// </summary>
        public static void UpdateSampleGap(int gap)
        {
            ConfigData.UpdateValue(ConfigData.SAMPLE_GAP, gap);
            mSampleGap = gap;
            mNextSample = DateTime.Now.AddSeconds(gap);
        }

        /// <summary>
        /// 上报加水超时
        /// </summary>
        public static void UploadWaterNotice()
        {
            uploadNotice("water");
        }

        /// <summary>
        /// 上报补药提醒
        /// </summary>
        public static void UploadDosingSupplyNotice()
        {
            uploadNotice("dosing_supply");
        }

        private static void uploadNotice(string type)
        {
            Task.Run(() =>
            {
                try
                {
                    send("/deodorization/notice", new JObject { { "uid", DeviceId }, { "type", type } });
                }
                catch (Exception e)
                {
                    LogData.ToAdd("上报通知失败:" + e.Message);
                }
            });
        }

        /// <summary>
        /// REGISTER_INFO, decrypted with the public key REGISTER_KEY, must name this device's id;
        /// anything else, or no registration, leaves the device unregistered.
        /// </summary>
        private static void loadRegister()
        {
            string key = ConfigData.GetOne(ConfigData.REGISTER_KEY);
            string info = ConfigData.GetOne(ConfigData.REGISTER_INFO);
            IsKey = false;
            Account = "";
            if (key == "" || info == "" || DeviceId == "")
            {
                return;
            }
            try
            {
                JObject json = JObject.Parse(Encoding.UTF8.GetString(Utils.decryptByPublicKey(info, key)));
                if ((string)json["uid"] == DeviceId)
                {
                    Account = (string)json["account"] ?? "";
                    IsKey = true;
                }
            }
            catch (Exception e)
            {
                LogData.ToAdd("注册信息校验失败:" + e.Message);
            }
        }

        private static void task()
        {
            while (mIsRun)
            {
                if (DateTime.Now >= mNextSample)
                {
                    mNextSample = DateTime.Now.AddSeconds(Math.Max(1, mSampleGap));
                    try
                    {
                        JObject sample = takeSample();
                        if (IsKey)
                        {
                            send("/deodorization/sample", new JObject { { "uid", DeviceId }, { "data", sample } });
                        }
                        else
                        {
                            askRegister();
                        }
                    }
                    catch (Exception e)
                    {
                        LogData.ToAdd("Net 异常:" + e.Message);
                    }
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Stores one sample as the JSON SampleChart reads: NH3One..NH3Four for each enabled sensor
        /// without a fault, and IsBlowing.
        /// </summary>
        private static JObject takeSample()
        {
            JObject sample = new JObject();
            var nh3 = DeviceManager.GetNh3();
            lock (nh3)
            {
                addNh3(sample, nh3, "NH3One", DeviceManager.IsNh3One, 1);
                addNh3(sample, nh3, "NH3Two", DeviceManager.IsNh3Two, 2);
                addNh3(sample, nh3, "NH3Three", DeviceManager.IsNh3Three, 3);
                addNh3(sample, nh3, "NH3Four", DeviceManager.IsNh3Four, 4);
            }
            sample["IsBlowing"] = CtrlManager.IsBlowing;
            SampleData.ToAdd(sample.ToString(Formatting.None));
            return sample;
        }

        private static void addNh3(JObject sample, ZenroRel.SensorModule nh3, string name, bool enabled, int addr)
        {
            if (enabled && nh3.Fault.ContainsKey(addr) && !nh3.Fault[addr])
            {
                sample[name] = nh3.Value[addr];
            }
        }

        /// <summary>
        /// A reply with code 0 carries the registration (key and info), which is stored and checked.
        /// </summary>
        private static void askRegister()
        {
            JObject reply = JObject.Parse(send("/deodorization/register?uid=" + Uri.EscapeDataString(DeviceId), null));
            if ((int?)reply["code"] == 0)
            {
                ConfigData.UpdateValue(ConfigData.REGISTER_KEY, (string)reply["key"] ?? "");
                ConfigData.UpdateValue(ConfigData.REGISTER_INFO, (string)reply["info"] ?? "");
                loadRegister();
                LogData.ToAdd(IsKey ? "设备注册成功" : "注册信息校验失败");
            }
        }

        /// <summary>
        /// GET (body null) or POST JSON to the server; Accessible records whether it answered.
        /// </summary>
        private static string send(string path, JObject body)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerUrl + path);
                request.Timeout = REQUEST_TIMEOUT;
                request.UserAgent = "Deodorization/V" + UpdateManager.CurrentVersion;
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                    request.Method = "POST";
                    request.ContentType = "application/json; charset=utf-8";
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    Accessible = true;
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                // An HTTP error status is still an answer.
                WebResponse response = (e as WebException)?.Response;
                Accessible = response != null;
                response?.Close();
                throw;
            }
        }
    }
}
