/*
 * Tests update checks and Help against local processes. xUnit builds a new instance for each test,
 * so the constructor and Dispose wrap every test with a temporary folder, the remembered
 * UpdateServer setting and a TestHost. Server must be called before a check because it points the
 * setting at a fresh port, with or without a process behind it. Dispose stops any server, restores
 * or removes the setting, closes the host and deletes the folder, in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiteFen.Update;
using Xunit;

namespace MiteFen.Tests
{
    public class UpdateTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "MiteFenUpdateTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Null means there was no value, so Dispose deletes the setting instead of writing it
        /// back.
        /// </summary>
        private readonly object _updateServer = GL.GetApplicationRegistryValueLMCU("UpdateServer");
        private readonly TestHost _host = new TestHost();
        private Process _server;

        public UpdateTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            StopServer();
            using (var key = GL.RegistryKeySettings)
            {
                // False keeps DeleteValue from throwing when the test never created the value.
                if (_updateServer == null) key.DeleteValue("UpdateServer", false);
                else key.SetValue("UpdateServer", _updateServer);
            }
            _host.Dispose();
            Directory.Delete(_dir, true);
        }

        // The UpdateServer setting points at a free local port; with a version, the update server
        // stand-in listens there and offers it, else nothing listens (a stopped server).
        private void Server(Version version)
        {
            // Port 0 picks a free port and the listener is closed at once. With a null version
            // nothing takes the port, so requests to it fail.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            if (version != null)
            {
                string file = Path.Combine(_dir, "update.txt");
                // The file offers this version plus a download link, one key=value per line.
                File.WriteAllText(file, "version=" + version + "\ndownload=https://www.lormevia.example/download/MiteFen.zip\n");
                string exe = Path.Combine(Path.GetDirectoryName(typeof(Manager).Assembly.Location), "MiteFenServers.exe");
                _server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} \"{file}\"") { UseShellExecute = false, RedirectStandardOutput = true });
                // Waits for the process's first output line before the setting is pointed at it.
                _server.StandardOutput.ReadLine();
            }
            GL.SetApplicationRegistryValue("UpdateServer", "http://127.0.0.1:" + port + "/api/");
        }

        private void StopServer()
        {
            if (_server == null) return;
            _server.Kill();
            _server.WaitForExit();
            _server = null;
        }

        // Check for Updates (About's button); returns the message it shows, answered No.
        private string CheckForUpdates()
        {
            // Single asserts the check shows exactly one box. No declines any offer to update.
            Form box = TestHost.Answer(() => _host.Manager.ExecuteCommand(Command.CheckForUpdates), f => DialogResult.No).Single();
            return TestHost.Message(box);
        }

        [Fact]
        public void CheckForUpdatesOffersNewerVersion()
        {
            Version current = GL.ApplicationVersion;
            // One minor version above the current one, for example 3.2 offering 3.3.
            Server(new Version(current.Major, current.Minor + 1, 0));
            Assert.StartsWith($"Lormevia Explorer {current.Major}.{current.Minor + 1} is available (this is version {current.ToText()})", CheckForUpdates());
            // Declining the offer must not mark the add-in as updated.
            Assert.False(GL.AlreadyUpdated);
        }

        [Fact]
        public void CheckForUpdatesSaysUpToDateForSameVersion()
        {
            // The offered version carries only the first three parts of the current version.
            Server(new Version(GL.ApplicationVersion.ToString(3)));
            Assert.Equal($"Lormevia Explorer is up to date (version {GL.ApplicationVersion.ToText()}).", CheckForUpdates());
        }

        [Fact]
        public void CheckForUpdatesSaysItCouldNotCheckWhenServerStopped()
        {
            Server(null);
            Assert.StartsWith("Could not check for updates.", CheckForUpdates());
        }

        // After the first explore: nothing is said of the same version or of a failed check.
        [Fact]
        public void BackgroundCheckIsQuietUnlessNewer()
        {
            Server(GL.ApplicationVersion);
            // Runs without TestHost.Answer, so a message box would block the task and the
            // 20-second Wait would fail. Finishing in time shows both the same-version check and
            // the failed check stay silent.
            Assert.True(Task.Run(UpdateChecker.BackgroundCheck).Wait(20000));
            StopServer();
            Assert.True(Task.Run(UpdateChecker.BackgroundCheck).Wait(20000));
        }

        // Mono looks for hh.exe in the current folder, then on the PATH: here one that notes what it was given.
        [Fact]
        public void HelpStartsHhWithTheChm()
        {
            string given = Path.Combine(_dir, "given.txt");
            string hh = Path.Combine(_dir, "hh.exe");
            // The script writes its arguments to a .part file and then renames it, so the poll
            // below never reads a half-written file.
            File.WriteAllText(hh, $"#!/bin/sh\necho \"$@\" > \"{given}.part\" && mv \"{given}.part\" \"{given}\"\n");
            Process.Start("chmod", $"+x \"{hh}\"").WaitForExit();
            string folder = Environment.CurrentDirectory;
            // Switched so Mono finds this hh.exe in the current folder; it is restored in the
            // finally block.
            Environment.CurrentDirectory = _dir;
            try
            {
                Assert.Empty(TestHost.Answer(() => _host.Manager.ExecuteCommand(Command.Help), f => DialogResult.Cancel));
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
            // hh runs apart from the test, so the file is polled every 100 ms for up to 10
            // seconds.
            for (int i = 0; i < 100 && !File.Exists(given); i++) Thread.Sleep(100);
            string chm = Path.Combine(GL.InstallationPath, "MiteFen.chm");
            // hh.exe must receive the full path of the help file in the installation folder, and
            // that file must exist.
            Assert.Equal(chm, File.ReadAllText(given).Trim());
            Assert.True(File.Exists(chm));
        }
    }
}
