/*
 * Provides a tool window for device and network settings: dosing air time, the four NH3 sensor
 * switches, a QR-code dialog and a paged list of nearby Wi-Fi networks. Handlers are attached in
 * the constructor. The Loaded handler fills the controls and starts a 3-second timer that
 * refreshes the network-access check box and rescans Wi-Fi, and Unloaded stops that timer.
 * loadWifi rebuilds mNetWorkList and the page count, and changePage draws the current page of up
 * to PAGE_SIZE WifiCard controls. Most handlers swallow every exception.
 */
using NortaRo;
using PrilaNia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using TtUI;
using Wifi.Wlan;
using Deodorization.Cards;
using System.Reflection.Emit;

namespace Deodorization.Widgets
{
    /// <summary>
    /// Tools.xaml 的交互逻辑
    /// </summary>
    public partial class Tools : Window
    {
        /// <summary>
        /// The first wireless interface found by the last successful scan. It is passed to each
        /// WifiCard.
        /// </summary>
        private Wifi.WlanClient.WlanInterface mWlanIface;
        /// <summary>
        /// Networks with one entry per SSID, sorted by signal quality from strongest to weakest.
        /// </summary>
        private List<WlanAvailableNetwork> mNetWorkList = new List<WlanAvailableNetwork>();
        /// <summary>
        /// One-based page number, kept between 1 and mTotalPage by the paging handlers and by
        /// loadWifi.
        /// </summary>
        private int mPage;
        private int mTotalPage;
        private const int PAGE_SIZE = 3;
        private DispatcherTimer mTimer;

        public Tools()
        {
            InitializeComponent();

            this.Loaded += (w, t) =>
            {
                vAirTime.Content = ConfigData.GetOne("AIR_TIME");
                vVersion.Text = "V1.20.1";
                vNh3One.IsChecked = DeviceManager.IsNh3One;
                vNh3Two.IsChecked = DeviceManager.IsNh3Two;
                vNh3Three.IsChecked = DeviceManager.IsNh3Three;
                vNh3Four.IsChecked = DeviceManager.IsNh3Four;
                // mPage is set before the first loadWifi, which clamps it and draws that page.
                mPage = 1;
                loadWifi();
                vWifiNet.IsChecked = NetManager.Accessible;

                mTimer = new DispatcherTimer();
                mTimer.Interval = new TimeSpan(0, 0, 3);
                // Each tick rescans Wi-Fi and rebuilds the list, keeping the current page when it
                // still exists. Exceptions are ignored so a failed scan does not stop the timer.
                mTimer.Tick += (s, e) =>
                {
                    try
                    {
                        vWifiNet.IsChecked = NetManager.Accessible;
                        loadWifi();
                    }
                    catch (Exception)
                    {
                    }
                };
                mTimer.Start();
            };
            this.Unloaded += (w, t) =>
            {
                if (mTimer != null)
                {
                    mTimer.Stop();
                }
            };
            vNh3One.Click += (w, t) =>
            {
                try
                {
                    // The stored value is the negation of DeviceManager's current flag, not the
                    // check box state. UpdateNh3 then applies the change.
                    ConfigData.UpdateValue("NH3_ONE", !DeviceManager.IsNh3One);
                    DeviceManager.UpdateNh3();
                }
                catch (Exception)
                {
                }
            };
            vNh3Two.Click += (w, t) =>
            {
                try
                {
                    ConfigData.UpdateValue("NH3_TWO", !DeviceManager.IsNh3Two);
                    DeviceManager.UpdateNh3();
                }
                catch (Exception)
                {
                }
            };
            vNh3Three.Click += (w, t) =>
            {
                try
                {
                    ConfigData.UpdateValue("NH3_THREE", !DeviceManager.IsNh3Three);
                    DeviceManager.UpdateNh3();
                }
                catch (Exception)
                {
                }
            };
            vNh3Four.Click += (w, t) =>
            {
                try
                {
                    ConfigData.UpdateValue("NH3_FOUR", !DeviceManager.IsNh3Four);
                    DeviceManager.UpdateNh3();
                }
                catch (Exception)
                {
                }
            };
            vQr.Click += (w, t) =>
            {
                try
                {
                    QrCode qr = new QrCode();
                    qr.ShowDialog();
                }
                catch (Exception)
                {
                }
            };
            vClose.Click += (w, t) =>
            {
                Close();
            };
            vAirTime.Click += (w, t) =>
            {
                try
                {
                    // The keypad takes whole numbers from 0 to 60 with no decimals.
                    NumKey num = new NumKey();
                    num.SetNum(0);
                    num.SetPlace(0);
                    num.SetMin(0);
                    num.SetMax(60);
                    num.Ok += (s, e) =>
                    {
                        (w as Button).Content = e.ToString();
                        // The new air time is persisted and then dosing is updated, so
                        // UpdateDosing runs with the stored value.
                        ConfigData.UpdateValue("AIR_TIME", e);
                        CtrlManager.UpdateDosing();
                        num.Close();
                    };
                    num.ShowDialog();
                }
                catch (Exception)
                {
                }
            };

            vTop.MouseLeftButtonDown += (w, t) =>
            {
                DragMove();
            };

            vWifiPre.MouseLeftButtonUp += delegate (object w, MouseButtonEventArgs t)
            {
                try
                {
                    // The page does not move past the first or the last page.
                    if (mPage == 1)
                    {
                        return;
                    }
                    mPage--;
                    changePage();
                }
                catch (Exception)
                {
                }
            };
            vWifiNext.MouseLeftButtonUp += delegate (object w, MouseButtonEventArgs t)
            {
                try
                {
                    if (mPage == mTotalPage)
                    {
                        return;
                    }
                    mPage++;
                    changePage();
                }
                catch (Exception)
                {
                }
            };
        }

        private void loadWifi()
        {
            // A new WlanClient is made on every call. With no interfaces the method returns early
            // and the last list and page stay on screen.
            Wifi.WlanClient wlanClient = new Wifi.WlanClient();
            if (wlanClient.Interfaces.Length == 0)
            {
                return;
            }
            mWlanIface = wlanClient.Interfaces[0];
            mWlanIface.Scan();
            mNetWorkList.Clear();
            Wifi.Wlan.WlanAvailableNetwork[] availableNetworkList = mWlanIface.GetAvailableNetworkList(0);
            List<string> names = new List<string>();
            // Duplicate SSIDs are dropped by keeping the first one returned. This happens before
            // sorting, so the kept entry is not always the strongest.
            foreach (Wifi.Wlan.WlanAvailableNetwork network in availableNetworkList)
            {
                string ssid = Wifi.WlanHelper.GetStringForSSID(network.dot11Ssid);
                if (!names.Contains(ssid))
                {
                    mNetWorkList.Add(network);
                    names.Add(ssid);
                }
            }
            mNetWorkList.Sort((WlanAvailableNetwork a, WlanAvailableNetwork b) =>
            {
                return b.wlanSignalQuality.CompareTo(a.wlanSignalQuality);
            });
            // Ceiling division: 7 networks give 6/3+1 = 3 pages. An empty list gives (-1)/3+1 = 1,
            // because integer division truncates toward zero.
            mTotalPage = (mNetWorkList.Count - 1) / PAGE_SIZE + 1;
            // If a rescan shrinks the list, the current page is pulled back to the last page that
            // still exists.
            if (mPage > mTotalPage)
            {
                mPage = mTotalPage;
            }
            changePage();
        }
        private void changePage()
        {
            vWifi.Children.Clear();
            // The loop covers indices (mPage-1)*PAGE_SIZE to mPage*PAGE_SIZE-1, capped at the list
            // length. With 7 networks, page 3 shows only index 6.
            for (int i = (mPage - 1) * PAGE_SIZE; i < mPage * PAGE_SIZE && i < mNetWorkList.Count; i++)
            {
                WifiCard card = new WifiCard();
                card.SetData(mWlanIface, mNetWorkList[i]);
                card.UpdateView();
                vWifi.Children.Add(card);
            }
            vWifiPage.Text = string.Format("{0}/{1}", mPage, mTotalPage);
        }
    }
}
