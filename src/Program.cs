/*
 * Reads the command-line switches, waits briefly for related programs to close, then starts
 * UpdateApplier on a worker thread and shows the Updater form on this thread. StartTray and
 * StartConnect are shared static state. They must be set before UpdateApplier.Start, because its
 * RestartApps reads them after installing. Missing package names stop the program before anything
 * is installed.
 */
using System;
using Lorvator.Languages;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Lorvator.Updater
{
    static class Program
    {
        /// <summary>
        /// Set by /starttray. After the update, RestartApps then relaunches LorvatorTray.exe from
        /// the install path.
        /// </summary>
        public static Boolean StartTray = false;
        /// <summary>
        /// Set by /startconnect. After the update, RestartApps then relaunches ContentManager.exe
        /// from the install path.
        /// </summary>
        public static Boolean StartConnect = false;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            String[] packages = new string[0];



            if (args != null && args.Length > 0)
            {
                List<String> packageToUpdateList = new List<string>();

                // Switches match case-insensitively and unknown arguments are ignored. A later
                // /packages switch replaces an earlier one.
                foreach (String arg in args)
                {
                    if (String.Compare(arg, "/starttray", true) == 0)
                    {
                        Program.StartTray = true;
                    }
                    else if (String.Compare(arg, "/startconnect", true) == 0)
                    {
                        Program.StartConnect = true;
                    }
                    else if (arg.StartsWith("/packages", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "/packages=A;B" splits on '=' into {"/packages", "A;B"}, and
                        // the second part splits on ';' into {"A", "B"}. Each name is a folder
                        // under the update files directory.
                        String[] splitArgs = arg.Split('=');
                        packages = splitArgs[1].Split(';');
                    }
                }

            }

            // Without a usable /packages switch, a message is shown and the program exits before
            // any install begins.
            if (packages.Length == 0)
            {
                MessageBox.Show("Packages parameter missing or incorrect", "Lorvator.Updater.exe");
                return;

            }

            if (packages.Length > 0)
            {
                bool keepRunning = true;
                DateTime exitAt = DateTime.Now.AddSeconds(10);

                // Polls every 100 ms until none of the listed programs is running. After 10
                // seconds the update goes ahead even if some are still open.
                while (keepRunning && (DateTime.Now < exitAt))
                {
                    bool atleastOneAppRunning = false;
                    Process[] processes = Process.GetProcesses();
                    if (processes != null)
                    {
                        foreach (Process process in processes)
                        {
                            try
                            {
                                if (String.Compare(process.ProcessName, "ContentManager", true) == 0 ||
                                    String.Compare(process.ProcessName, "POWERPNT", true) == 0 ||
                                    String.Compare(process.ProcessName, "AnswerKey", true) == 0 ||
                                    String.Compare(process.ProcessName, "Survey", true) == 0 ||
                                    String.Compare(process.ProcessName, "LorvatorTray", true) == 0 ||                                
                                    String.Compare(process.ProcessName, "WizTeach", true) == 0)
                                {
                                    atleastOneAppRunning = true;

                                }
                            }
                            catch (InvalidOperationException)
                            {
                                // the process has ended since the list was taken
                            }
                        }

                        if (atleastOneAppRunning == false)
                        {
                            keepRunning = false;
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                }

                // The installer work runs on its own thread while Application.Run blocks here.
                // That thread calls Application.Exit when it finishes, which ends this message
                // loop.
                UpdateApplier updateApplier = new UpdateApplier();
                updateApplier.Packages = packages;
                updateApplier.Start();
                Application.Run(new Updater());
            }
        }

    }
}
