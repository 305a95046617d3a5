/*
 * End-to-end tests that run the built updater under mono as a separate process, then check what it
 * did on disk and what it printed. The constructor makes a fresh temporary home holding the
 * package folder, and Dispose deletes all of it. Script and Package write executable shell scripts
 * that play installers and apps. Run points HOME, the Mono registry and PATH at folders the test
 * controls, then starts the updater and waits for it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Lorvator.Updater.Tests
{
    /// <summary>Starts the built Lorvator.Updater.exe as a user would, one at a time, each in a home of its own.</summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp folder, so each test instance has a home of its own.
        /// </summary>
        private readonly String home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly String updateFiles;
        private readonly String log;

        public UpdateTests()
        {
            // Run sets HOME and removes XDG_DATA_HOME, so Mono's local application data folder is
            // home/.local/share, which is where this path begins.
            updateFiles = Path.Combine(home, ".local", "share", "Lorvator", "UpdatePackagaes", "UpdateFiles");
            log = Path.Combine(home, "log");
            Directory.CreateDirectory(updateFiles);
        }

        public void Dispose()
        {
            // The recursive delete removes everything the test and its started scripts left under
            // home.
            Directory.Delete(home, true);
        }

        private String Script(String path, String body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Marks the script executable and waits for chmod, so the script can be started
            // directly even when it is named .exe, .msi or .msp.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        private String Package(String name, String file, String body = "")
        {
            // Each package is a folder of its name under UpdateFiles that holds one file; the
            // default body gives an empty script.
            return Script(Path.Combine(updateFiles, name, file), body);
        }

        private String Run(String args, String installPath = null)
        {
            String registry = Path.Combine(home, "registry");
            // A registry value is written only when an install path is given. It follows Mono's
            // file-backed registry layout: a folder per key with a values.xml inside.
            if (installPath != null)
            {
                String key = Path.Combine(registry, "LocalMachine", "software", "lorvator", "actionpoint");
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"),
                    "<values>\n<value name=\"InstallPath\"\ntype=\"string\">" + installPath + "</value>\n</values>\n");
            }
            String exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lorvator.Updater.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            // MONO_IOMAP=all lets Mono resolve Windows-style paths without regard to case and with
            // backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The stubs folder, five levels up from the test output, goes first on PATH, so its
            // commands are found before system ones.
            start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"))
                + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process updater = Process.Start(start))
            {
                // Reading all output before waiting drains the pipe, so the updater cannot block
                // on a full buffer. The sixty-second wait then fails the test rather than hanging
                // it.
                String output = updater.StandardOutput.ReadToEnd();
                Assert.True(updater.WaitForExit(60000), "the updater did not end");
                return output;
            }
        }

        [Fact]
        public void OnePackageRunsItsInstallerThenEverythingUnderUpdateFilesIsDeleted()
        {
            // setup.exe appends one line to the log, so the log's exact content shows that it ran
            // once.
            Package("Pkg1", "setup.exe", "echo setup ran >> " + log);
            // A loose file and a nested empty folder check that cleanup removes all of
            // UpdateFiles, not only the named package.
            File.WriteAllText(Path.Combine(updateFiles, "left.txt"), "");
            Directory.CreateDirectory(Path.Combine(updateFiles, "Old", "Sub"));
            Run("/packages=Pkg1");
            Assert.Equal("setup ran\n", File.ReadAllText(log));
            Assert.Empty(Directory.GetFileSystemEntries(updateFiles));

            // The later runs check, from standard output, that an .msi goes to msiexec /i and an
            // .msp to msiexec /p with reinstall options.
            Package("Msi", "product.msi");
            Assert.Matches(@"msiexec.exe /i \S*Msi/product\.msi\n", Run("/packages=Msi"));
            Package("Msp", "patch.msp");
            Assert.Matches(@"msiexec.exe /p \S*Msp/patch\.msp REINSTALL=ALL REINSTALLMODE=omus\n", Run("/packages=Msp"));
        }

        [Fact]
        public void SeveralPackagesGiveOneMsiexecWithAllTheirPatches()
        {
            Package("Pkg1", "a.msp");
            Package("Pkg2", "b.msp");
            // Anchors at both ends require a single msiexec line whose /p list joins both patches
            // with a semicolon, in package order.
            Assert.Matches(@"^msiexec.exe /p \S*Pkg1/a\.msp;\S*Pkg2/b\.msp REINSTALL=ALL REINSTALLMODE=omus\n$", Run("/packages=Pkg1;Pkg2"));
            Assert.Empty(Directory.GetFileSystemEntries(updateFiles));
        }

        [Fact]
        public void StartTrayAndStartConnectRestartTheirAppsFromInstallPath()
        {
            String[] installPaths = { Path.Combine(home, "tray"), Path.Combine(home, "connect") };
            foreach (String installPath in installPaths)
            {
                // Each fake app touches a marker named after its own path ($0), so the marker
                // shows which copy ran.
                Script(Path.Combine(installPath, "LorvatorTray.exe"), "touch \"$0.ran\"");
                Script(Path.Combine(installPath, "ContentManager.exe"), "touch \"$0.ran\"");
            }
            Package("Pkg1", "product.msi");
            Run("/packages=Pkg1 /starttray", installPaths[0]);
            // The package is written again because the first run deleted everything under
            // UpdateFiles.
            Package("Pkg1", "product.msi");
            Run("/packages=Pkg1 /startconnect", installPaths[1]);

            String trayStarted = Path.Combine(installPaths[0], "LorvatorTray.exe.ran");
            String connectStarted = Path.Combine(installPaths[1], "ContentManager.exe.ran");
            // Polls up to 100 times at 100 ms, ten seconds in all, because the apps may still be
            // starting after the updater has ended.
            for (int i = 0; i < 100 && !(File.Exists(trayStarted) && File.Exists(connectStarted)); i++)
            {
                Thread.Sleep(100);
            }
            // Exactly one marker per folder: starttray ran only the tray app from the first
            // install path, and startconnect ran only ContentManager from the second.
            Assert.Equal(new[] { trayStarted }, Directory.GetFiles(installPaths[0], "*.ran"));
            Assert.Equal(new[] { connectStarted }, Directory.GetFiles(installPaths[1], "*.ran"));
        }

        [Fact]
        public async Task TheInstallerWaitsUntilTheAppsHaveEnded()
        {
            String tray = Path.Combine(home, "LorvatorTray");
            // A copy of sleep named LorvatorTray runs as a process of that name; given 2, it lasts
            // two seconds.
            File.Copy("/bin/sleep", tray);
            Package("Pkg1", "setup.exe", "echo setup ran >> " + log);
            using (Process app = Process.Start(tray, "2"))
            {
                Task<String> updater = Task.Run(() => Run("/packages=Pkg1"));
                app.WaitForExit();
                // Checked just as the app ends: setup must not have run yet, but it must have run
                // by the time the updater finishes.
                bool ranWhileAppRan = File.Exists(log);
                await updater;
                Assert.False(ranWhileAppRan);
                Assert.True(File.Exists(log));
            }
        }

        [Fact]
        public void TheUpdaterWaitsForAnMsiexecThatTheInstallerLeftRunning()
        {
            String package = Path.Combine(updateFiles, "Pkg1");
            // The fake msiexec sleeps one second, then writes to the log only if the package
            // folder still exists.
            String msiexec = Script(Path.Combine(home, "bin", "msiexec.exe"),
                "sleep 1; [ -d \"" + package + "\" ] && echo package still there >> " + log);
            // setup.exe starts it in the background and returns at once, so the log line shows the
            // updater waited for msiexec before deleting the package.
            Package("Pkg1", "setup.exe", msiexec + " &");
            Run("/packages=Pkg1");
            Assert.Equal("package still there\n", File.ReadAllText(log));
            Assert.False(Directory.Exists(package));
        }
    }
}
