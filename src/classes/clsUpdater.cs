/*
 * Wraps Velopack's UpdateManager in static state. CheckAndDownloadAsync records when and how the
 * last check went. After a successful download it keeps the UpdateInfo in _pending and sets
 * IsUpdatePending and PendingVersion. ApplyAndRestart or ApplyOnExit then hand that pending
 * release to a fresh UpdateManager; both return without effect until a download has succeeded.
 * Every public method catches and logs its exceptions, so callers see only true, false or no
 * effect.
 */
using System;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;

namespace ElraRex.classes
{
    /// <summary>Velopack updates from the release feed named by updateUrl in the settings.</summary>
    public static class clsUpdater
    {
        public static bool IsUpdatePending;
        public static string PendingVersion;
        public static DateTime? LastCheckTime;
        public static string LastCheckResult = "";
        private static UpdateInfo _pending;

        private static UpdateManager Manager()
        {
            // A new manager per call picks up the current UpdateUrl, so a value re-read from
            // settings applies to the next check.
            return new UpdateManager(clsSettings.UpdateUrl);
        }

        public static bool IsVelopackInstall
        {
            get
            {
                // An exception from the locator counts as not installed, so the check is skipped
                // rather than reported as failed.
                try { return VelopackLocator.Current.CurrentlyInstalledVersion != null; }
                catch (Exception ex) { FrmBrowser.Log("updater: " + ex.Message); return false; }
            }
        }

        /// <summary>Checks the feed and downloads a newer release; true when one is ready to install.</summary>
        public static async Task<bool> CheckAndDownloadAsync()
        {
            LastCheckTime = DateTime.Now;
            try
            {
                bool installed = IsVelopackInstall;
                // A run outside a Velopack install, or with an empty updateUrl, stops here without
                // touching the network.
                if (!installed || string.IsNullOrEmpty(clsSettings.UpdateUrl))
                {
                    LastCheckResult = installed ? "no updateUrl set, no update check" : "not a Velopack install, no update check";
                    FrmBrowser.Log("updater: " + LastCheckResult);
                    return false;
                }
                UpdateManager mgr = Manager();
                UpdateInfo info = await mgr.CheckForUpdatesAsync();
                // CheckForUpdatesAsync gives null when the feed has nothing newer than the running
                // version.
                if (info == null)
                {
                    LastCheckResult = "up to date (" + mgr.CurrentVersion + ")";
                    FrmBrowser.Log("updater: " + LastCheckResult);
                    return false;
                }
                await mgr.DownloadUpdatesAsync(info);
                // _pending is set only after DownloadUpdatesAsync finished; a failed download
                // leaves the earlier state untouched.
                _pending = info;
                PendingVersion = info.TargetFullRelease.Version.ToString();
                IsUpdatePending = true;
                LastCheckResult = "downloaded " + PendingVersion;
                FrmBrowser.Log("updater: " + LastCheckResult);
                return true;
            }
            catch (Exception ex)
            {
                LastCheckResult = "failed: " + ex.Message;
                FrmBrowser.Log("updater check failed: " + ex);
                return false;
            }
        }

        public static void ApplyAndRestart()
        {
            try
            {
                if (_pending == null) return;
                FrmBrowser.Log("updater: applying " + PendingVersion + " and restarting");
                Manager().ApplyUpdatesAndRestart(_pending.TargetFullRelease);
            }
            catch (Exception ex) { FrmBrowser.Log("updater apply failed: " + ex); }
        }

        /// <summary>A downloaded release is applied once this process has exited.</summary>
        public static void ApplyOnExit()
        {
            try
            {
                if (_pending == null) return;
                FrmBrowser.Log("updater: " + PendingVersion + " will be applied on exit");
                // Applies silently and does not relaunch the program afterwards (silent true,
                // restart false).
                Manager().WaitExitThenApplyUpdates(_pending.TargetFullRelease, true, false);
            }
            catch (Exception ex) { FrmBrowser.Log("updater apply on exit failed: " + ex); }
        }
    }
}
