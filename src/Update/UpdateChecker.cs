using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json;

namespace MiteFen.Update
{
    /// <summary>
    /// Asks the update server for the newest version and offers it when it is newer than this one.
    /// The server's base address is the "UpdateServer" registry value, else the product site.
    /// </summary>
    internal static class UpdateChecker
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string DefaultServer = "https://www.lormevia.example/api/";
        private const string Title = "Lormevia Explorer";

        /// <summary>
        /// The server's answer to "update/latest".
        /// </summary>
        private class LatestVersion
        {
            public string Version { get; set; }
            public string Download { get; set; }
        }

        /// <summary>
        /// Check for updates from About: says whether a newer version exists, or that the check
        /// failed.
        /// </summary>
        public static void ManualCheck()
        {
            LatestVersion latest = null;
            Version newest = null;
            try
            {
                AsyncHelper.RunSync(async () => latest = await GetLatest());
                newest = Version.Parse(latest.Version);
            }
            catch (Exception ex)
            {
                log.Error("Update check failed", ex);
                MessageBox.Show(GL.ExcelWindow, string.Format("Could not check for updates.\n\n{0}", ex.GetBaseException().Message),
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!Offer(newest, latest.Download))
            {
                MessageBox.Show(GL.ExcelWindow, string.Format("Lormevia Explorer is up to date (version {0}).", GL.ApplicationVersion.ToText()),
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The check after the first explore: speaks only of a newer version; failures are logged.
        /// </summary>
        public static async Task BackgroundCheck()
        {
            try
            {
                LatestVersion latest = await GetLatest();
                Offer(Version.Parse(latest.Version), latest.Download);
            }
            catch (Exception ex)
            {
                log.Warn("Background update check failed", ex);
            }
        }

        private static async Task<LatestVersion> GetLatest()
        {
            string server = GL.GetApplicationRegistryValueLMCU("UpdateServer") as string ?? DefaultServer;
            using (var client = new HttpClient { BaseAddress = new Uri(server) })
            {
                HttpResponseMessage response = await client.GetAsync("update/latest");
                response.EnsureSuccessStatusCode();
                var latest = JsonConvert.DeserializeObject<LatestVersion>(await response.Content.ReadAsStringAsync());
                if (latest == null || string.IsNullOrEmpty(latest.Version) || string.IsNullOrEmpty(latest.Download))
                    throw new UnexpectedException("The update server sent no version.");
                log.InfoFormat("Newest version on the update server: {0}", latest.Version);
                return latest;
            }
        }

        /// <summary>
        /// Returns false when newest is not newer than this version. Otherwise asks, and on Yes opens
        /// the download and marks the update as taken.
        /// </summary>
        private static bool Offer(Version newest, string download)
        {
            if (Full(newest) <= Full(GL.ApplicationVersion)) return false;

            if (MessageBox.Show(GL.ExcelWindow,
                    string.Format("Lormevia Explorer {0} is available (this is version {1}).\n\nDownload it now?", newest.ToText(), GL.ApplicationVersion.ToText()),
                    Title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                try
                {
                    Process.Start(download);
                    GL.AlreadyUpdated = true;
                }
                catch (Win32Exception ex)
                {
                    // No program opens the address (no browser): the user can still take it by hand.
                    log.Error("Could not open the download", ex);
                    MessageBox.Show(GL.ExcelWindow, string.Format("Could not open the download address:\n{0}\n\n{1}", download, ex.Message),
                        Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            return true;
        }

        // "4.1" and "4.1.0.0" are the same version: missing parts count as 0.
        private static Version Full(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }
    }
}
