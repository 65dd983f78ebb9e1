/*
 * Checks a server for a newer release and installs it. CheckAndUpdate fetches a JSON version
 * record from a path under NetManager.ServerUrl on a background task, deserializes it into
 * VersionInfo and compares its version with CurrentVersion through IsNewer and ParseVersion. The
 * caller then passes that VersionInfo to DownloadAndInstall, which saves the installer to the temp
 * folder, starts it and shuts the WPF application down. Results and errors come back only through
 * the callbacks, which this code does not marshal to the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace NortaRo
{
    /// <summary>
    /// 自动更新管理器 - 版本检查与安装包下载
    /// </summary>
    public static class UpdateManager
    {
        // The server is the SERVER_URL setting, by default https://device.vendor.example.
        private static string VERSION_URL => NetManager.ServerUrl + "/deodorization/version.json";

        /// <summary>
        /// 获取当前程序版本号
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                // The version is a fixed literal with a leading V; the same text appears in the
                // User-Agent header below, so both must change together.
                var csprojVersion = "V1.20.2";
                // 将 "V1.20.2" 转换为 "1.20.2" 便于与 API 比较
                if (csprojVersion.StartsWith("V", StringComparison.OrdinalIgnoreCase))
                    return csprojVersion.Substring(1);
                return csprojVersion;
            }
        }

        /// <summary>
        /// 检查更新
        /// </summary>
        /// <param name="callback">回调函数：(是否有更新, 最新版本号, 版本信息)</param>
        public static void CheckAndUpdate(Action<bool, string, VersionInfo> callback)
        {
            Task.Run(() =>
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = System.Text.Encoding.UTF8;
                        client.Headers.Add("User-Agent", "Deodorization/V1.20.2");

                        var task = client.DownloadStringTaskAsync(VERSION_URL);
                        // Waits up to 10,000 ms (10 s); after that the callback receives a timeout
                        // message instead of a result.
                        if (task.Wait(10000))
                        {
                            var json = task.Result;
                            var versionInfo = JsonConvert.DeserializeObject<VersionInfo>(json);

                            // A null or version-less record counts as failure; the second callback
                            // argument then holds error text rather than a version, as it also
                            // does for timeouts and exceptions.
                            if (versionInfo == null || string.IsNullOrEmpty(versionInfo.version))
                            {
                                callback?.Invoke(false, "版本信息获取失败", null);
                                return;
                            }

                            if (IsNewer(versionInfo.version, CurrentVersion))
                            {
                                callback?.Invoke(true, versionInfo.version, versionInfo);
                            }
                            else
                            {
                                // Covers equal, older and unparsable versions: the version slot is
                                // null, but the record is still passed along.
                                callback?.Invoke(false, null, versionInfo);
                            }
                        }
                        else
                        {
                            callback?.Invoke(false, "网络连接超时", null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    callback?.Invoke(false, "检查更新失败: " + ex.Message, null);
                }
            });
        }

        /// <summary>
        /// 下载并安装更新
        /// </summary>
        /// <param name="info">版本信息</param>
        /// <param name="progressCallback">进度回调(0-100)</param>
        /// <param name="completeCallback">完成回调(成功/失败, 消息)</param>
        public static void DownloadAndInstall(VersionInfo info, Action<int> progressCallback, Action<bool, string> completeCallback)
        {
            Task.Run(() =>
            {
                try
                {
                    // The installer name comes from the remote version, so version 1.21.0 gives
                    // alrara1.21.0.exe in the user's temp folder.
                    var fileName = "alrara" + info.version + ".exe";
                    var tempPath = Path.Combine(Path.GetTempPath(), fileName);

                    using (var client = new WebClient())
                    {
                        client.DownloadProgressChanged += (s, e) =>
                        {
                            progressCallback?.Invoke(e.ProgressPercentage);
                        };

                        // On success completeCallback is not called; the installer starts and the
                        // application shuts down instead, so the caller only hears back on
                        // failure.
                        client.DownloadFileCompleted += (s, e) =>
                        {
                            if (e.Error != null)
                            {
                                completeCallback?.Invoke(false, "下载失败: " + e.Error.Message);
                                return;
                            }

                            try
                            {
                                Process.Start(tempPath);
                                // Shutdown is marshalled to the application's dispatcher thread,
                                // which WPF requires for this call.
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    System.Windows.Application.Current.Shutdown();
                                });
                            }
                            catch (Exception ex)
                            {
                                completeCallback?.Invoke(false, "启动安装程序失败: " + ex.Message);
                            }
                        };

                        // Starts the download and returns at once; the outcome arrives through the
                        // two handlers attached above.
                        client.DownloadFileAsync(new Uri(info.url), tempPath);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures raised before the download begins, such as a null info or a
                    // null url.
                    completeCallback?.Invoke(false, "下载失败: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// 版本比较，判断远程版本是否新于本地版本
        /// </summary>
        private static bool IsNewer(string remote, string local)
        {
            try
            {
                long r = ParseVersion(remote);
                long l = ParseVersion(local);
                // Any exception while parsing makes the remote version count as not newer.
                return r > l;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 解析版本号为 long 数值便于比较
        /// </summary>
        private static long ParseVersion(string v)
        {
            // Strips surrounding whitespace and any leading V or v, so "V1.20.2" and "1.20.2"
            // parse to the same number.
            v = v.Trim().TrimStart('V', 'v');
            string[] parts = v.Split('.');
            long result = 0;
            // Each part shifts the running total by three decimal digits, and at most four parts
            // are read: "1.20.2" gives (1*1000+20)*1000+2 = 1020002.
            for (int i = 0; i < parts.Length && i < 4; i++)
            {
                // A non-numeric part adds 0, because TryParse sets num to 0 when it fails.
                int.TryParse(parts[i], out int num);
                result = result * 1000 + num;
            }
            return result;
        }

        /// <summary>
        /// 版本信息类（与 API 返回格式对应）
        /// </summary>
        public class VersionInfo
        {
            /// <summary>
            /// 版本号（如 1.20.1）
            /// </summary>
            public string version { get; set; }
            
            /// <summary>
            /// 安装包下载地址
            /// </summary>
            public string url { get; set; }
            
            /// <summary>
            /// 更新日志
            /// </summary>
            public string changelog { get; set; }
        }
    }
}
