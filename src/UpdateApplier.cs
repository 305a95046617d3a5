/*
 * Applies update packages on a worker thread. It picks each package's folder under local
 * application data and installs a single package with whatever installer it contains, or applies
 * the .msp patches of several packages in one msiexec run. After each install it waits for this
 * user's installer processes to finish, then empties the update directory. It restarts the apps
 * requested by Program's flags and exits the application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;


namespace Lorvator.Updater
{
    class UpdateApplier
    {
        private delegate void ThreadUIUpdate();

        /// <summary>
        /// Package folder names from the command line, which must be set before Start. One name
        /// selects InstallPackage; two or more select InstallPatches.
        /// </summary>
        public String[] Packages { get; set; }

        public void Start()
        {
            // A new Thread is a foreground thread by default, so the process stays alive until
            // ApplyUpdates finishes, while the caller returns at once to run the form.
            Thread t = new Thread(new ThreadStart(ApplyUpdates));
            t.Start();
        }

        private void ApplyUpdates()
        {
            String updateFilesdir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Each package name is a subfolder of this directory. InstallPatches builds the same
            // path on its own.
            updateFilesdir = Path.Combine(updateFilesdir, @"Lorvator\UpdatePackagaes\UpdateFiles\");

            if (Directory.Exists(updateFilesdir))
            {

                // One package is installed and its folder removed. With several, only their .msp
                // patches are applied. If the directory is missing, nothing is installed but apps
                // are still restarted.
                if (Packages.Length == 1)
                {
                    string package = Packages[0];
                    string updateFilesPath = Path.Combine(updateFilesdir, package);
                    InstallPackage(updateFilesPath);
                    try
                    {
                        Directory.Delete(updateFilesPath, true);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.ToString());
                    }
                }
                else
                {
                    InstallPatches();
                }
            }

            // Runs whether or not installing succeeded and empties the whole update directory,
            // including every package folder.
            DeleteFilesFromPath(updateFilesdir);
            RestartApps();
            // Ends the form's message loop so the process can exit.
            Application.Exit();
        }

        private void InstallPackage(String packagePath)
        {

            String processToRun = null;
            String processParams = null;
            // Installer priority: the first .exe returned, else the first .msi through msiexec /i,
            // else the first .msp through msiexec /p. Only the folder's top level is searched.
            String[] installerFiles = Directory.GetFiles(packagePath, "*.exe", SearchOption.TopDirectoryOnly);
            if (installerFiles != null && installerFiles.Length > 0)
            {
                processToRun = installerFiles[0];
            }

            if (processToRun == null)
            {
                installerFiles = Directory.GetFiles(packagePath, "*.msi", SearchOption.TopDirectoryOnly);
                if (installerFiles != null && installerFiles.Length > 0)
                {
                    processToRun = @"msiexec.exe";
                    processParams = "/i \"" + installerFiles[0] + "\"";
                }
            }

            if (processToRun == null)
            {
                installerFiles = Directory.GetFiles(packagePath, "*.msp", SearchOption.TopDirectoryOnly);
                if (installerFiles != null && installerFiles.Length > 0)
                {
                    processToRun = @"msiexec.exe";
                    // In Windows Installer, REINSTALL=ALL with REINSTALLMODE=omus reinstalls every
                    // feature, replacing older or missing files and rewriting machine and user
                    // registry entries and shortcuts.
                    processParams = "/p \"" + installerFiles[0] + "\" REINSTALL=ALL REINSTALLMODE=omus";
                }
            }


            try
            {
                Process p = Process.Start(processToRun, processParams);
                // After the started process exits or 30 minutes pass, a second wait of up to 30
                // more minutes polls every 500 ms. It continues until no msiexec.exe or Setup.exe
                // owned by this user remains, so installers it spawned are awaited before files
                // are deleted.
                p.WaitForExit(1800000); // 30 minutes
                DateTime waitEnd = DateTime.Now.AddMinutes(30);
                bool runningMsiExec = true;
                while (runningMsiExec && DateTime.Now < waitEnd)
                {
                    runningMsiExec = this.MSIExecRunning() || this.SetupExeRunning();
                    Thread.Sleep(500);
                }

            }
            catch (Exception ex)
            {
                // Any failure, including a failed start, is only traced, and ApplyUpdates goes on
                // to cleanup and restart.
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }

        private void InstallPatches()
        {
            String processToRun = "msiexec.exe";
            String processParams = null;

            String updateFilesdir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            updateFilesdir = Path.Combine(updateFilesdir, @"Lorvator\UpdatePackagaes\UpdateFiles\");

            List<String> patches = new List<string>();
            foreach (String package in this.Packages)
            {
                String packagePath = Path.Combine(updateFilesdir, package);
                // Only the first .msp in each package folder is used, and packages without one are
                // skipped.
                String[] msps = Directory.GetFiles(packagePath, "*.msp", SearchOption.TopDirectoryOnly);
                if (msps != null && msps.Length > 0)
                {
                    patches.Add(msps[0]);
                }

            }
            // Example: patches ...\A\a.msp and ...\B\b.msp become /p "...\A\a.msp;...\B\b.msp"
            // REINSTALL=ALL REINSTALLMODE=omus, so msiexec applies both in one run, followed by
            // the same two-stage wait as InstallPackage.
            processParams = "/p \"" + string.Join(";", patches.ToArray()) + "\" REINSTALL=ALL REINSTALLMODE=omus";
            try
            {
                Process p = Process.Start(processToRun, processParams);
                p.WaitForExit(1800000); // 30 minutes
                DateTime waitEnd = DateTime.Now.AddMinutes(30);
                bool runningMsiExec = true;
                while (runningMsiExec && DateTime.Now < waitEnd)
                {
                    runningMsiExec = this.MSIExecRunning() || this.SetupExeRunning();
                    Thread.Sleep(500);
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }

        private static void RestartApps()
        {
            try
            {
                String installPath = null;
                // The install path comes from this key, falling back to the Wow6432Node key. If
                // neither exists, nothing is restarted.
                RegistryKey instPathKey = Registry.LocalMachine.OpenSubKey(@"Software\Lorvator\Actionpoint");
                if (instPathKey == null)
                {
                    instPathKey = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Lorvator\Actionpoint");
                }

                if (instPathKey != null)
                {
                    installPath = instPathKey.GetValue("InstallPath").ToString();
                }

                if (installPath != null)
                {
                    // Only apps whose switch was passed are started, and only if their exe exists
                    // under the install path.
                    if (Program.StartTray)
                    {
                        String trayAppPath = Path.Combine(installPath, "LorvatorTray.exe");
                        if (File.Exists(trayAppPath))
                        {
                            Process.Start(trayAppPath);
                        }
                    }

                    if (Program.StartConnect)
                    {
                        String connectAppPath = Path.Combine(installPath, "ContentManager.exe");
                        if (File.Exists(connectAppPath))
                        {
                            Process.Start(connectAppPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry and start errors are traced and swallowed, so Application.Exit still
                // runs.
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Empties path but keeps the directory itself. Each file and subdirectory is deleted on
        /// its own, and failures such as a locked file are ignored so the rest still go. A null,
        /// empty or missing path does nothing.
        /// </summary>
        private void DeleteFilesFromPath(String path)
        {
            if (String.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return;
            }

            String[] files = Directory.GetFiles(path);
            foreach (String tmpFile in files)
            {
                try
                {
                    File.Delete(tmpFile);
                }
                catch (Exception)
                {
                }
            }

            files = Directory.GetDirectories(path);
            foreach (String tmpFile in files)
            {
                try
                {
                    Directory.Delete(tmpFile, true);
                }
                catch (Exception)
                {
                }
            }
        }


        private bool MSIExecRunning()
        {

            bool retVal = false;
            String user = Environment.UserName;

            // WMI lists msiexec processes and GetOwner fills userinfo with user name then domain.
            // Only the user name is compared, so a same-named user in another domain also matches.
            ObjectQuery objectQuery =
                new ObjectQuery("Select * From Win32_Process where Name='MSIExec.exe'");

            ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(objectQuery);

            foreach (ManagementObject processObject in objectSearcher.Get())
            {
                String[] userinfo = new string[2];
                processObject.InvokeMethod("GetOwner", userinfo);
                if (userinfo[0] != null && userinfo[0] == user)
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Same owner check as MSIExecRunning, applied to Setup.exe processes.
        /// </summary>
        private bool SetupExeRunning()
        {

            bool retVal = false;
            String user = Environment.UserName;

            ObjectQuery objectQuery =
                new ObjectQuery("Select * From Win32_Process where Name='Setup.exe'");

            ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(objectQuery);

            foreach (ManagementObject processObject in objectSearcher.Get())
            {
                String[] userinfo = new string[2];
                processObject.InvokeMethod("GetOwner", userinfo);
                if (userinfo[0] != null && userinfo[0] == user)
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

    }
}
