/*
 * Hosts the full-screen main window. It sizes itself to the primary screen, swaps pages into
 * vPage, and opens modal dialogs from header controls. A 500 ms timer refreshes the clock and the
 * main-controller and registration warnings. The settings entry vSetting stays hidden until the
 * date-time area is clicked more than six times, and returning to the home page resets that count.
 * Closing the window stops the timer and CoreManager, then kills the process.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NortaRo;
using Deodorization.Pages;
using Deodorization.Widgets;

namespace Deodorization {
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Created only in Window_Loaded, so it is null before loading; Window_Closed checks for
        /// that.
        /// </summary>
        private DispatcherTimer mTimer;
        /// <summary>
        /// Counts clicks on the date-time label since load or the last return to the home page.
        /// Only vTitle resets it to 0.
        /// </summary>
        private int mKick;

        public MainWindow() {
            InitializeComponent();
            this.Left = 0;
            this.Top = 0;
            this.Width = SystemParameters.PrimaryScreenWidth;
            this.Height = SystemParameters.PrimaryScreenHeight;
            this.WindowState = System.Windows.WindowState.Maximized;

            // Any exception from creating or showing the Tools dialog is swallowed, so this click
            // cannot bring down the window.
            vWifi.MouseLeftButtonUp += (w, t) => {
                try {
                    Tools Ctrl = new Tools();
                    Ctrl.ShowDialog();
                }
                catch(Exception) { }
            };

            #region === 电源 ===
            vPower.Click += (w, t) => {
                // 电源界面
                PowerWin Ctrl = new PowerWin();
                Ctrl.ShowDialog();
            };
            #endregion
        }

        /// <summary>
        /// 功能配置
        /// </summary>
        private void vSetting_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            vPage.Child = new FuncPage();
        }

        /// <summary>
        /// 阶段配置
        /// </summary>
        private void vStageBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            StageConfigWin Ctrl = new StageConfigWin();
            Ctrl.ShowDialog();
        }

        /// <summary>
        /// 首页
        /// </summary>
        private void vTitle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Going home hides settings again and restarts the seven-click count.
            mKick = 0;
            vSetting.Visibility = Visibility.Hidden;
            vPage.Child = new HomePage();
        }

        /// <summary>
        /// 加载完成
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            vMainCtrlError.Visibility = Visibility.Hidden;
            vRegisterError.Visibility = Visibility.Hidden;

            mTimer = new DispatcherTimer();
            // Ticks twice a second, so the displayed seconds never lag by more than about half a
            // second.
            mTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            mTimer.Tick += (w, t) => {
                // Exceptions inside a tick are swallowed, so the timer keeps running on the next
                // interval.
                try {
                    vDateTime.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    // Connection is tested before fault, so a disconnected controller always shows
                    // the connection message. The label is hidden only when the controller is
                    // connected and not faulted.
                    if(!DeviceManager.GetCtrl().IsConnect) {
                        vMainCtrlError.Visibility = Visibility.Visible;
                        vMainCtrlError.Content = "主控连接错误";
                    }
                    else if(DeviceManager.GetCtrl().IsFault) {
                        vMainCtrlError.Visibility = Visibility.Visible;
                        vMainCtrlError.Content = "主控通讯错误";
                    }
                    else {
                        vMainCtrlError.Visibility = Visibility.Hidden;
                    }

                    // The registration warning simply mirrors NetManager.IsKey on every tick.
                    if(!NetManager.IsKey) {
                        vRegisterError.Visibility = Visibility.Visible;
                    }
                    else {
                        vRegisterError.Visibility = Visibility.Hidden;
                    }
                }
                catch(Exception) { }
            };
            mTimer.Start();

            // Settings start hidden, the same state that vTitle restores.
            vSetting.Visibility = Visibility.Hidden;
            vPage.Child = new HomePage();
        }

        /// <summary>
        /// 时间区点击
        /// </summary>
        private void vDateTime_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            try {
                mKick++;
                // mKick is incremented first, so the seventh click (7 > 6) is the first one that
                // reveals settings. Later clicks keep it visible.
                if(mKick > 6) {
                    vSetting.Visibility = Visibility.Visible;
                }
            }
            catch(Exception) { }
        }

        /// <summary>
        /// 窗口关闭
        /// </summary>
        private void Window_Closed(object sender, EventArgs e) {
            if(mTimer != null) mTimer.Stop();
            CoreManager.Stop();
            // Kill ends the process at once after CoreManager.Stop, rather than waiting for a
            // normal application exit.
            Process.GetCurrentProcess().Kill();
        }
    }
}
