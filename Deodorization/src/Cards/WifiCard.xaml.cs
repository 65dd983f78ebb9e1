/*
 * Shows one available Wi-Fi network as a card and lets the user connect to it or delete its saved
 * profile. SetData must supply the interface and network before UpdateView or either button
 * handler runs, since all of them read those two fields. UpdateView labels the card with the
 * network's SSID text and shows either the connected marker or the connect button, depending on
 * the Connected flag. It shows the disconnect button only when a profile with that name exists.
 */
using Deodorization.Widgets;
using System;
using System.Windows;
using System.Windows.Controls;
using TtUI;
using Wifi;
using Wifi.Wlan;

namespace Deodorization.Cards
{
    /// <summary>
    /// WifiCard.xaml 的交互逻辑
    /// </summary>
    public partial class WifiCard: UserControl
    {
        public WifiCard()
        {            
            InitializeComponent();
            this.vConnect.Click += (w, t) =>
            {
                try
                {
                    var name = WlanHelper.GetStringForSSID(mNetWork.dot11Ssid);
                    // Only a secured network with no saved profile needs a password; open networks
                    // and networks with a profile connect using their stored settings.
                    if (mNetWork.securityEnabled && !WlanHelper.HasProfile(mWlanIface, name))
                    {
                        var pwd = string.Empty;
                        var dialog = new WifiPwd();
                        dialog.OK += s => pwd = s;
                        dialog.ShowDialog();
                        // pwd stays empty unless the dialog raises OK with text, so closing the
                        // dialog or entering nothing skips connecting.
                        if (!string.IsNullOrEmpty(pwd))
                        {
                            WlanHelper.SetAutoConnect(name);
                            WlanHelper.ConnetWifi(mWlanIface, mNetWork, pwd);
                        }
                    }
                    else
                    {
                        WlanHelper.SetAutoConnect(name);
                        WlanHelper.ConnetWifi(mWlanIface, mNetWork);
                    }
                }
                catch (Exception e)
                {
                    // Any exception thrown by the helper calls appears as a toast instead of
                    // escaping the click handler.
                    Toast.Show(e.Message);
                }               
            };

            this.vDisconnect.Click += (w, t) =>
            {
                try
                {
                    // Removes the stored profile named by the network's profileName; any exception
                    // here is swallowed.
                    this.mWlanIface.DeleteProfile(this.mNetWork.profileName);
                }
                catch (Exception)
                {
                    
                }
            };
        }

        private WlanAvailableNetwork mNetWork;
        private WlanClient.WlanInterface mWlanIface;
        public void SetData(WlanClient.WlanInterface face, WlanAvailableNetwork network)
        {
            this.mWlanIface = face;
            this.mNetWork = network;
        }

        public void UpdateView()
        {
            var name = WlanHelper.GetStringForSSID(mNetWork.dot11Ssid);
            this.vName.Text = name;

            if (mNetWork.flags.HasFlag(WlanAvailableNetworkFlags.Connected))
            {
                this.vHas.Visibility = Visibility.Visible;
                this.vConnect.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.vHas.Visibility = Visibility.Collapsed;
                this.vConnect.Visibility = Visibility.Visible;
            }
            if (WlanHelper.HasProfile(this.mWlanIface, name))
            {
                this.vDisconnect.Visibility = Visibility.Visible;
            }
            else
            {
                this.vDisconnect.Visibility = Visibility.Collapsed;
            }
        }
    }
}
