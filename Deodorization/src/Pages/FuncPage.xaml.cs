/*
 * Serves as the device control page. The constructor wires every handler once, and each Loaded
 * pass does three things: it fills the fields from stored config, rebuilds both serial port lists,
 * and starts a 200 ms DispatcherTimer whose freshView calls mirror output states, input states and
 * the account name onto the page. The mHasWork flag stays false while Loaded selects the stored
 * ports, so only later user selections write CTRL_COM or COLLECTOR_COM and call UpdateCom. The
 * buttons open modal dialogs, query or change the NH3 address, confirm re-registering or exiting,
 * and run the update check, while the numeric text blocks are edited through setKeyboard.
 */
using Deodorization.Custom;
using Deodorization.Widgets;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TtUI;

namespace Deodorization.Pages
{
    /// <summary>
    /// 功能页
    /// 功能包含 手动开关 控制设备地址等
    /// </summary>
    public partial class FuncPage : UserControl
    {
        /// <summary>
        /// Handlers attach here only once, but the Loaded body runs on every load, so each pass
        /// creates a fresh timer that the matching Unloaded stops.
        /// </summary>
        public FuncPage()
        {
            InitializeComponent();

            // Both port lists are rebuilt before SelectedValue is assigned, because a stored port
            // can only be selected once a matching item exists in the list.
            this.Loaded += (w, t) =>
            {
                //初始化功能页
                var config = PrilaNia.ConfigData.GetByKeys(new List<string>() { "SAMPLE_GAP", "CTRL_COM", "COLLECTOR_COM" });
                vSampleGap.Text = config["SAMPLE_GAP"].ToString();
                vSprinklerOn.IsChecked = NortaRo.CtrlManager.IsSprinklerOn;
                // bool.ToString() writes "True" or "False" in vWaterInvert_Click, so a stored
                // "True" ticks the box and any other value or a missing key leaves it clear.
                vWaterInvert.IsChecked = PrilaNia.ConfigData.GetOne("WATER_LEVEL_INVERT") == "True";
                updateCtrl();
                updateCollector();

                vCollectorCom.SelectedValue = config["COLLECTOR_COM"];
                vCtrlCom.SelectedValue = config["CTRL_COM"];
                // One immediate refresh fills the switch and input states without waiting 200 ms
                // for the first tick.
                freshView();


                //定时刷新
                mTimer = new DispatcherTimer()
                {
                    Interval = new TimeSpan(0, 0, 0, 0, 200)
                };
                // DispatcherTimer ticks on the UI thread, so freshView can set control properties
                // directly.
                mTimer.Tick += (s, e) => {
                    freshView();
                };
                mTimer.Start();
                mHasWork = true;
            };
            this.Unloaded += (w, t) =>
            {
                // The null-conditional covers an Unloaded that arrives before any Loaded has
                // created a timer.
                mTimer?.Stop();
                // The next Loaded selects the stored ports again without writing them back.
                mHasWork = false;
            };
            vSampleChart.Click += (w, t) =>
            {
                SampleChart win = new SampleChart();
                win.ShowDialog();
            };
            vParam.Click += (w, t) =>
            {
                Widgets.ParamWin win = new Widgets.ParamWin();
                win.ShowDialog();                
            };
            vSprinklerOn.Click += (w, t) =>
            {
                // The click has already toggled the box, so the new IsChecked value is passed on
                // as the wanted sprinkler state.
                NortaRo.CtrlManager.ChangeSprinklerOn(vSprinklerOn.IsChecked.Value);
            };

            //查询并修改NH3地址
            vNh3QueryDetail.Click += (w, t) =>
            {
                ((UIElement)w).IsEnabled = false;
                // Sends the address typed in vNh3Addr to QueryAddrOK; a result of 0 counts as
                // failure, and non-numeric text throws and shows the same toast. The call runs on
                // the UI thread, and the button is re-enabled after the try/catch on either path.
                try
                {
                    int addr = NortaRo.DeviceManager.GetNh3().QueryAddrOK(int.Parse(vNh3Addr.Text));
                    if (addr == 0)
                        TtUI.Toast.Show("查询失败");
                    else
                    {
                        vNh3Addr.Text = addr.ToString();
                        TtUI.Toast.Show("查询成功");
                    }
                }
                catch (Exception)
                {
                    TtUI.Toast.Show("查询失败");
                }
                ((UIElement)w).IsEnabled = true;
            };
            // Both NH3 address fields take whole values from 1 to 200 through the numeric
            // keyboard.
            vNh3Addr.MouseLeftButtonUp += (w, t) => {
                setKeyboard((UIElement)w,0,1, 200);
            };
            vNh3NewAddr.MouseLeftButtonUp += (w, t) =>
            {
                setKeyboard((UIElement)w, 0, 1, 200);
            };
            vNh3Query.Click += (w, t) =>
            {
                ((UIElement)w).IsEnabled = false;
                try
                {
                    // QueryAddr takes no address; as in the detail query, 0 means failure and any
                    // other value replaces vNh3Addr.
                    int addr = NortaRo.DeviceManager.GetNh3().QueryAddr();
                    if (addr == 0)
                        TtUI.Toast.Show("查询失败");
                    else
                    {
                        vNh3Addr.Text = addr.ToString();
                        TtUI.Toast.Show("查询成功");
                    }
                }
                catch (Exception)
                {
                    TtUI.Toast.Show("查询失败");
                }
                ((UIElement)w).IsEnabled = true;
            };
            vNh3Modify.Click += (w, t) =>
            {
                try
                {
                    // The current address is read from vNh3Addr and the new one from vNh3NewAddr.
                    // vNh3Addr is not updated after success. Empty or non-numeric text throws and
                    // shows the failure.
                    if(NortaRo.DeviceManager.GetNh3().SetAddr(int.Parse(vNh3Addr.Text), int.Parse(vNh3NewAddr.Text)))
                    {
                        TtUI.Toast.Show("设置成功");
                    }
                    else
                    {
                        TtUI.Toast.Show("设置失败");
                    }
                }
                catch (Exception)
                {
                    TtUI.Toast.Show("设置失败");
                }
            };
            // The list is rebuilt each time it opens, so ports attached after loading appear;
            // errors are swallowed and leave the list as it was.
            vCtrlCom.DropDownOpened += (w, t) => {
                try
                {
                    updateCtrl();
                }
                catch (Exception)
                {                   
                }                
            };
            vCtrlCom.SelectionChanged += (w, t) =>
            {
                try
                {
                    // mHasWork is false until the end of each Loaded pass, so the
                    // SelectedValue assignments made while loading do not write CTRL_COM or call
                    // UpdateCom.
                    if (mHasWork)
                    {
                        // Clearing the items during a rebuild can raise a change with no
                        // selection; this guard skips it, while choosing the leading empty entry
                        // still stores "".
                        if (vCtrlCom.SelectedValue == null) return;
                        PrilaNia.ConfigData.UpdateValue("CTRL_COM", vCtrlCom.SelectedValue.ToString());
                        // Any exception from storing the value or from UpdateCom is shown as a
                        // toast, not rethrown.
                        NortaRo.DeviceManager.UpdateCom();
                    }
                }
                catch (Exception e)
                {
                    TtUI.Toast.Show(e.Message);
                }
            };
            vCollectorCom.DropDownOpened += (w, t) => {
                try
                {
                    updateCollector();                    
                }
                catch (Exception)
                {                    
                }
            };
            // Follows the same rules as the control port list, but for COLLECTOR_COM.
            vCollectorCom.SelectionChanged += (w, t) =>
            {
                try
                {
                    if (mHasWork)
                    {
                        if (vCollectorCom.SelectedValue == null) return;
                        PrilaNia.ConfigData.UpdateValue("COLLECTOR_COM", vCollectorCom.SelectedValue.ToString());
                        NortaRo.DeviceManager.UpdateCom();
                    }
                }
                catch (Exception e)
                {
                    TtUI.Toast.Show(e.Message);
                }
            };
            //重新注册
            vClearAccount.Click += (w, t) =>
            {
                // ShowDialog blocks until the dialog closes, and only OK sets go, so closing any
                // other way skips ClearRegister.
                bool go = false;
                TtUI.Choose choose = new TtUI.Choose();
                choose.SetMessage("确定重新注册？");
                choose.OK += () => {
                    go = true;
                    choose.Close();
                };
                choose.ShowDialog();
                if (go)
                {
                    NortaRo.NetManager.ClearRegister();
                }
            };
            vStageConfig.Click += (w, t) =>
            {
                StageConfigWin win = new StageConfigWin();
                win.ShowDialog();
            };
            vRemote.MouseLeftButtonUp += (w, t) => {
                try
                {
                    try
                    {
                        // A failed start shows its message; the outer catch is not reached by that
                        // failure.
                        System.Diagnostics.Process.Start(AppDomain.CurrentDomain.BaseDirectory + "remote.exe");
                    }
                    catch (Exception e)
                    {
                        TtUI.Toast.Show(e.Message);
                    }
                }
                catch (Exception)
                {
                }
            };
            vExit.MouseLeftButtonUp += (w, t) => {
                try
                {
                    bool isOk = false;
                    TtUI.Choose choose = new TtUI.Choose();
                    choose.SetMessage("确定退出吗？");
                    choose.OK += () => {
                        isOk = true;
                        choose.Close();
                    };
                    choose.ShowDialog();
                    if (isOk)
                    {
                        // Kill ends the process at once and runs no further shutdown code, so
                        // CoreManager.Stop must come first.
                        NortaRo.CoreManager.Stop();


                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    }
                }
                catch (Exception)
                {
                }
            };
            vUpdate.MouseLeftButtonUp += (w, t) =>
            {
                try
                {
                    vUpdate.IsEnabled = false;
                    // The button stays disabled until the result callback runs, and
                    // Dispatcher.Invoke moves that work onto the UI thread whatever thread the
                    // callback uses.
                    NortaRo.UpdateManager.CheckAndUpdate((hasUpdate, version, info) =>
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            vUpdate.IsEnabled = true;
                            if (hasUpdate)
                            {
                                // The changelog line appears only when info.changelog is
                                // non-empty.
                                var result = System.Windows.MessageBox.Show(
                                    $"发现新版本 V{version}，当前版本 {NortaRo.UpdateManager.CurrentVersion}。\n\n{(string.IsNullOrEmpty(info.changelog) ? "" : "更新内容：" + info.changelog)}\n\n是否立即下载更新？",
                                    "软件更新", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
                                if (result == System.Windows.MessageBoxResult.Yes)
                                {
                                    TtUI.Toast.Show("正在下载，请稍候...");
                                    // Progress and completion both marshal to the UI thread;
                                    // completion restores the label and shows the error text only
                                    // when success is false.
                                    NortaRo.UpdateManager.DownloadAndInstall(info, (progress) =>
                                    {
                                        this.Dispatcher.Invoke(() =>
                                        {
                                            vUpdateText.Text = $"下载中 {progress}%";
                                        });
                                    }, (success, error) =>
                                    {
                                        this.Dispatcher.Invoke(() =>
                                        {
                                            vUpdateText.Text = "更新";
                                            if (!success) TtUI.Toast.Show(error);
                                        });
                                    });
                                }
                            }
                            else
                            {
                                // A null info means the check got no release data, and version
                                // then carries the error text: a null version shows the network
                                // message, otherwise that text is shown.
                                if (info == null)
                                    TtUI.Toast.Show(version ?? "网络不通，无法检查更新");
                                else
                                    TtUI.Toast.Show($"当前已是最新版本 {NortaRo.UpdateManager.CurrentVersion}");
                            }
                        });
                    });
                }
                catch (Exception)
                {
                    // Only an exception thrown synchronously by CheckAndUpdate reaches here; it
                    // re-enables the button and opens the vendor page through explorer.exe.
                    vUpdate.IsEnabled = true;
                    System.Diagnostics.Process.Start("explorer.exe", "https://device.vendor.example/deodorization");
                }
            };
            vSampleGap.MouseLeftButtonUp += (w, t) => {
                // The sample gap accepts 0 to 200, a wider range than the NH3 address fields.
                setKeyboard((UIElement)w,0,0, 200);
            };

            // Tag holds the output index as text. The device's own status decides the action, not
            // the checkbox: with Tag "3" and output 3 reported on, CloseNum(3) runs, and the next
            // freshView tick sets the box to the device state.
            SwitchCommand = new RelayCommand<Control>((check) =>
            {
                try
                {
                    check.IsEnabled = false;
                    int index = int.Parse(check.Tag.ToString());
                    //因为check的状态已改变了
                    if(NortaRo.DeviceManager.GetCtrl().GetNumStatus(index))
                        NortaRo.DeviceManager.GetCtrl().CloseNum(index);
                    else
                        NortaRo.DeviceManager.GetCtrl().OpenNum(index);
                }
                catch (Exception)
                {                    
                }
                // This sits outside the try, so a bad Tag or a failing device call still
                // re-enables the control.
                check.IsEnabled = true;
            }, null);
            // The page is its own DataContext so that the switch items' bindings reach SwitchCommand;
            // it is set once the command exists, since the page raises no change notification.
            this.DataContext = this;
        }

        /// <summary>
        /// The keyboard opens at 0 with the given place and range. OK writes the value into the
        /// TextBlock, which must be a TextBlock because the as cast would give null. Only
        /// vSampleGap also pushes the value to NetManager.UpdateSampleGap, while the NH3 fields are
        /// read later by the query and modify handlers.
        /// </summary>
        private void setKeyboard(UIElement control, int place, double min, double max)
        {
            TtUI.NumKey key = new TtUI.NumKey();
            key.SetNum(0);
            key.SetPlace(place);
            key.SetMin(min);
            key.SetMax(max);
            key.Ok += (s, w) => {
                (control as TextBlock).Text = w.ToString();
                if(control == vSampleGap)
                {
                    NortaRo.NetManager.UpdateSampleGap((int)w);
                }
                key.Close();
            };
            key.ShowDialog();
        }

        /// <summary>
        /// Assigned once in the constructor before DataContext is set; the private setter keeps
        /// bindings from replacing it.
        /// </summary>
        public System.Windows.Input.ICommand SwitchCommand { get; private set; }

        /// <summary>
        /// Replaced on every Loaded pass and stopped on Unloaded.
        /// </summary>
        private DispatcherTimer mTimer;
        /// <summary>
        /// Set true only at the end of Loaded and false on Unloaded; both port SelectionChanged
        /// handlers check it before writing.
        /// </summary>
        private bool mHasWork;

       

        /// <summary>
        /// 刷新状态
        /// </summary>
        private void freshView()
        {
            // Every vSwitch child must be a CheckBox and every vInput child a TextBlock with a
            // numeric Tag. Any exception, such as a cast or parse failure, ends that tick's
            // refresh at that item, and the next tick retries.
            try
            {
                foreach (CheckBox item in vSwitch.Children)
                {
                    item.IsChecked = NortaRo.DeviceManager.GetCtrl().GetNumStatus(int.Parse(item.Tag.ToString()));
                }
                foreach (TextBlock item in vInput.Children)
                {
                    // An active input turns the block LightGreen, and an inactive one turns it
                    // Gray.
                    item.Background = NortaRo.DeviceManager.GetCtrl().GetInputStatus(int.Parse(item.Tag.ToString())) ? Brushes.LightGreen : Brushes.Gray;
                }
                vUsername.Text = NortaRo.NetManager.Account;
            }
            catch (Exception)
            {                
            }
            
        }

        /// <summary>
        /// The leading empty entry lets the user pick no port, which stores "" as CTRL_COM.
        /// </summary>
        private void updateCtrl()
        {
            vCtrlCom.Items.Clear();
            vCtrlCom.Items.Add("");
            foreach (string item in SerialPort.GetPortNames())
            {
                vCtrlCom.Items.Add(item);
            }
        }
        /// <summary>
        /// Builds the same list as updateCtrl, including the empty first entry, for the collector
        /// port.
        /// </summary>
        private void updateCollector()
        {
            vCollectorCom.Items.Clear();
            vCollectorCom.Items.Add("");
            foreach (string item in SerialPort.GetPortNames())
            {
                vCollectorCom.Items.Add(item);
            }
        }

        /// <summary>
        /// Writes at once without the mHasWork gate, because this runs only on a user click and not
        /// on the IsChecked assignment made during Loaded.
        /// </summary>
        private void vWaterInvert_Click(object sender, RoutedEventArgs e)
        {
            bool invert = vWaterInvert.IsChecked == true;
            PrilaNia.ConfigData.UpdateValue("WATER_LEVEL_INVERT", invert.ToString());
            TtUI.Toast.Show(invert ? "水位信号已反转（新浮球）" : "水位信号已恢复（旧浮球）");
        }
    }


}
