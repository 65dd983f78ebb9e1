// Stand-in for the Windows WLAN wrapper (the Native Wifi API is not here): one interface whose
// networks come from wifi.txt beside this assembly; saved profiles and the connected network are
// kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Wifi.Wlan;

namespace Wifi.Wlan
{
    [Flags]
    public enum WlanAvailableNetworkFlags
    {
        Connected = 1,
        HasProfile = 2
    }

    public struct Dot11Ssid
    {
        public uint SSIDLength;
        public byte[] SSID;
    }

    public struct WlanAvailableNetwork
    {
        public string profileName;
        public Dot11Ssid dot11Ssid;
        public uint wlanSignalQuality;
        public bool securityEnabled;
        public WlanAvailableNetworkFlags flags;
    }
}

namespace Wifi
{
    public class WlanClient
    {
        static readonly WlanInterface sInterface = new WlanInterface();

        public WlanInterface[] Interfaces => new[] { sInterface };

        public class WlanInterface
        {
            internal readonly HashSet<string> Profiles = new HashSet<string>();
            internal string Connected;
            List<(string Ssid, uint Signal, bool Secured)> mNetworks = new List<(string, uint, bool)>();

            /// <summary>Re-reads wifi.txt: one "SSID,signal,secured" line per network.</summary>
            public void Scan()
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wifi.txt");
                var networks = new List<(string, uint, bool)>();
                foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                {
                    string[] parts = line.Split(',');
                    if (line.StartsWith("#") || parts.Length != 3) continue;
                    uint.TryParse(parts[1].Trim(), out uint signal);
                    networks.Add((parts[0].Trim(), Math.Min(signal, 100u), parts[2].Trim().Equals("true", StringComparison.OrdinalIgnoreCase)));
                }
                // The list is complete as soon as Scan returns here, whereas a Native Wifi scan is
                // asynchronous and its results arrive after the call has returned.
                mNetworks = networks;
            }

            /// <summary>
            /// The flags argument is ignored in this stub. In the Native Wifi API it chooses
            /// whether ad hoc and hidden-network profiles are included in the list.
            /// </summary>
            public WlanAvailableNetwork[] GetAvailableNetworkList(int flags)
            {
                return mNetworks.Select(n =>
                {
                    byte[] ssid = Encoding.UTF8.GetBytes(n.Ssid);
                    bool hasProfile = Profiles.Contains(n.Ssid);
                    return new WlanAvailableNetwork
                    {
                        profileName = hasProfile ? n.Ssid : "",
                        dot11Ssid = new Dot11Ssid { SSID = ssid, SSIDLength = (uint)ssid.Length },
                        wlanSignalQuality = n.Signal,
                        securityEnabled = n.Secured,
                        flags = (hasProfile ? WlanAvailableNetworkFlags.HasProfile : 0)
                            | (Connected == n.Ssid ? WlanAvailableNetworkFlags.Connected : 0)
                    };
                }).ToArray();
            }

            /// <summary>Forgets a saved network, disconnecting from it.</summary>
            public void DeleteProfile(string profileName)
            {
                Profiles.Remove(profileName);
                if (Connected == profileName) Connected = null;
            }
        }
    }

    public static class WlanHelper
    {
        public static string GetStringForSSID(Dot11Ssid ssid)
        {
            return Encoding.UTF8.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }

        public static bool HasProfile(WlanClient.WlanInterface face, string name)
        {
            return face.Profiles.Contains(name);
        }

        /// <summary>Nothing to set here: every saved network reconnects.</summary>
        public static void SetAutoConnect(string name)
        {
        }

        /// <summary>
        /// Connects, saving a profile; a secured network without a saved profile needs a password.
        /// </summary>
        public static void ConnetWifi(WlanClient.WlanInterface face, WlanAvailableNetwork network, string password = null)
        {
            string name = GetStringForSSID(network.dot11Ssid);
            if (network.securityEnabled && !face.Profiles.Contains(name) && string.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException("需要密码: " + name);
            }
            face.Profiles.Add(name);
            face.Connected = name;
        }
    }
}
