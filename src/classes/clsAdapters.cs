/*
 * Uses NetworkInterface to check whether any Ethernet adapter is up and, only then, runs netsh to
 * set the admin state of each Wi-Fi adapter that is up to disabled. Names whose netsh call exited
 * with code 0 are kept in _disabledWifi. EnableWifi later runs netsh with "enabled" on exactly
 * those names and then empties the list, so CheckAdapters must run first for it to do anything.
 * Every outcome, including failures, goes to FrmBrowser.Log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;

namespace ElraRex.classes
{
    /// <summary>
    /// While a wired network adapter is up, the wireless ones are turned off (so the machine talks
    /// over the cable); EnableWifi turns them back on when the program closes.
    /// </summary>
    public class clsAdapters
    {
        /// <summary>
        /// Holds only adapters this instance disabled, so EnableWifi never turns on one that was
        /// already off.
        /// </summary>
        private readonly List<string> _disabledWifi = new List<string>();

        public void CheckAdapters()
        {
            try
            {
                NetworkInterface[] all = NetworkInterface.GetAllNetworkInterfaces();
                bool wiredUp = all.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet && n.OperationalStatus == OperationalStatus.Up);
                FrmBrowser.Log("adapters: " + all.Length + " found, wired up=" + wiredUp);
                // With no wired link nothing is disabled, and the list stays as it was.
                if (!wiredUp) return;
                foreach (NetworkInterface n in all.Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && n.OperationalStatus == OperationalStatus.Up))
                {
                    if (Netsh(n.Name, "disabled")) _disabledWifi.Add(n.Name);
                }
            }
            catch (Exception ex) { FrmBrowser.Log("adapters check failed: " + ex.Message); }
        }

        public void EnableWifi()
        {
            foreach (string name in _disabledWifi) Netsh(name, "enabled");
            _disabledWifi.Clear();
        }

        /// <summary>
        /// Returns true only when netsh exited with code 0. If netsh is still running after the
        /// 10-second wait, reading p.ExitCode throws; the catch turns that, like a failed start,
        /// into false and a log line.
        /// </summary>
        private static bool Netsh(string name, string state)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", "interface set interface name=\"" + name + "\" admin=" + state)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit(10000);
                    FrmBrowser.Log("adapters: " + name + " admin=" + state + " exit=" + p.ExitCode);
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                FrmBrowser.Log("adapters: netsh " + name + " admin=" + state + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
