using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CosmixSetup
{
    // The programs running out of the Cosmix folder.
    internal static class Processes
    {
        //
        // Every process whose exe is inside "dir", this setup left out. One whose path can't
        // be read belongs to another user or to the system, and is skipped.
        //
        public static List<Process> Running(string dir)
        {
            int self = Process.GetCurrentProcess().Id;
            List<Process> running = new List<Process>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (process.Id != self
                        && Installation.Into(process.MainModule.FileName, dir))
                        running.Add(process);
                }
                catch (Exception err) when (err is System.ComponentModel.Win32Exception
                                            || err is InvalidOperationException || err is NotSupportedException)
                {
                }
            }
            return running;
        }

        // Asked the way a user would close them, so Cosmix can save what it has open.
        public static void AskToQuit(string dir)
        {
            foreach (Process process in Running(dir))
                try { process.CloseMainWindow(); } catch (InvalidOperationException) { }
        }

        public static void Launch(string dir, string args)
        {
            Process.Start(new ProcessStartInfo(Path.Combine(dir, "Cosmix.exe"), args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false
            })?.Dispose();
        }

        // Where the setup copies itself to uninstall the folder it was running from.
        public static string UninstallCopy
        {
            get { return Path.Combine(Path.GetTempPath(), "Cosmix Uninstall.exe"); }
        }
    }
}
