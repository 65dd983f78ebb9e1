/*
 * Starts the application under a single-instance guard. OnStartup first asks IsRunning whether
 * another process with the same name runs from the same executable path; if one does, it logs that
 * and kills the current process. Otherwise it initialises and starts CoreManager. Any startup
 * failure is appended to a text file beside the executable, shown in an error box, and followed by
 * shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using NortaRo;

namespace Deodorization {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        // 启动崩溃信息写到程序自身目录；首次运行能看到崩溃原因
        public static readonly string StartupLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "启动日志.txt");

        protected override void OnStartup(StartupEventArgs e) {
            if(IsRunning()) {
                WriteStartupLog("检测到已有实例在运行，本次启动退出（单实例保护）");
                Process.GetCurrentProcess().Kill();
                return;
            }
            base.OnStartup(e);
            WriteStartupLog("程序启动，版本 V1.20.1");
            try {
                // If Init throws, Start is never called; either failure lands in the catch below.
                CoreManager.Init();
                NortaRo.CoreManager.Start();
            }
            catch(Exception ex) {
                WriteStartupLog("启动失败: " + ex);
                // The message box has its own try so that a failure to show it cannot stop the
                // Shutdown call that follows.
                try { MessageBox.Show("程序启动失败：" + ex.Message + Environment.NewLine + Environment.NewLine + "详细信息已记录到：" + StartupLogPath, "除臭生化系统", MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// 写启动日志
        /// </summary>
        public static void WriteStartupLog(string text) {
            try {
                // Appends one timestamped UTF-8 line per call; IO errors are swallowed, so logging
                // never throws to its callers.
                File.AppendAllText(StartupLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        public static bool IsRunning() {
            Process currentProcess = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
            foreach(Process p in processes) {
                try {
                    // Location's forward slashes are turned into backslashes to match the
                    // MainModule path form. Reading MainModule can throw for processes that cannot
                    // be inspected; the catch then treats that process as not a duplicate.
                    if(p.Id != currentProcess.Id && Assembly.GetExecutingAssembly().Location.Replace("/", "\\") == p.MainModule.FileName)
                        return true;
                }
                catch(Exception) { }
            }
            return false;
        }
    }
}
