using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Win32;

namespace CosmixSetup
{
    //
    // Where Cosmix lives on this PC and what Windows knows of it. Everything is per user, in
    // the user's own folders and HKEY_CURRENT_USER, so Setup never needs admin rights.
    //
    internal static class Installation
    {
        public enum Kind { None, Cosmix, Other }

        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Cosmix";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static string DefaultDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Cosmix"); }
        }

        // The app's library, settings and sign-ins: not part of the install.
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cosmix"); }
        }

        //
        // Missing or empty is free to use; a state file or Cosmix.exe makes it Cosmix's. Setup's
        // own working files (a stopped download, the uninstall copy) don't count as anything.
        //
        public static Kind KindOf(string dir)
        {
            if (!Directory.Exists(dir)
                || Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).All(name =>
                    name.StartsWith(".cosmix-", StringComparison.Ordinal)
                    || name.Equals("Cosmix Setup.exe", StringComparison.OrdinalIgnoreCase)))
                return Kind.None;
            return File.Exists(Path.Combine(dir, "cosmix-install.json")) || File.Exists(Path.Combine(dir, "Cosmix.exe"))
                ? Kind.Cosmix
                : Kind.Other;
        }

        // The folder the uninstall entry names, while Cosmix is still in it.
        public static string Find()
        {
            string dir = Registered();
            return dir != null && KindOf(dir) == Kind.Cosmix ? Normalize(dir) : null;
        }

        // The folder the uninstall entry names, or null when there is none.
        private static string Registered()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                return key?.GetValue("InstallLocation") as string;
        }

        // A Cosmix copied in by hand has no state file; its exe still says what it is.
        public static string VersionIn(string dir)
        {
            return InstallState.Read(dir)?.Version
                ?? FileVersionInfo.GetVersionInfo(Path.Combine(dir, "Cosmix.exe")).ProductVersion
                ?? "0";
        }

        // Full path, no trailing backslash, the way Engine.Dir has it.
        public static string Normalize(string path)
        {
            return Path.GetFullPath(path).TrimEnd('\\');
        }

        public static bool StartupOn()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key?.GetValue("Cosmix") != null;
        }

        public static void SetStartup(string exe)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                key.SetValue("Cosmix", "\"" + exe + "\"");
        }

        // Only an entry that starts this folder's Cosmix: another copy's is not ours to clear.
        public static void ClearStartup(string dir)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (key?.GetValue("Cosmix") is string command && Into(command.Trim('"'), dir))
                    key.DeleteValue("Cosmix");
        }

        // A path inside "dir", not just one whose name starts the same.
        public static bool Into(string path, string dir)
        {
            return path.StartsWith(Normalize(dir) + "\\", StringComparison.OrdinalIgnoreCase);
        }

        // The part of the app's settings Setup reads.
        [DataContract]
        private sealed class Settings
        {
            [DataMember(Name = "performance")] public string Performance;
        }

        public static string PerformanceNow()
        {
            string path = Path.Combine(DataDir, "settings.json");
            try
            {
                string performance = File.Exists(path) ? Json.Read<Settings>(path).Performance : null;
                return performance == "light" || performance == "full" ? performance : "auto";
            }
            catch (SerializationException)
            {
                return "auto";
            }
        }

        //
        // The choices the user changed, left for Cosmix to take up on its first start; what
        // the user left alone stays as Cosmix has it.
        //
        public static void HandOver(Choices choices)
        {
            Dictionary<string, object> changed = new Dictionary<string, object>();
            if (choices.StartupChanged) changed["startup"] = choices.Startup;
            if (choices.PerformanceChanged) changed["performance"] = choices.Performance;
            if (choices.ThemeChanged) changed["theme"] = choices.Theme;
            if (changed.Count == 0) return;

            Directory.CreateDirectory(DataDir);
            File.WriteAllText(Path.Combine(DataDir, "setup-choices.json"), Json.Line(changed) + "\n");
        }

        // So the install can be uninstalled, updated and repaired from its own folder.
        public static void CopySetupInto(string dir)
        {
            string self = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
            string copy = Path.Combine(dir, "Cosmix Setup.exe");
            if (!string.Equals(self, Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase))
                Files.Retry(() => File.Copy(self, copy, true));
        }

        // The entry in Settings > Apps. The size is in kilobytes, as Windows reads it.
        public static void Register(string dir, string version, long size)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Cosmix");
                key.SetValue("DisplayVersion", version);
                key.SetValue("InstallLocation", dir);
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, size / 1024), RegistryValueKind.DWord);
                key.SetValue("UninstallString", "\"" + Path.Combine(dir, "Cosmix Setup.exe") + "\" --uninstall");
            }
        }

        // Only while the entry still names this folder.
        public static void Unregister(string dir)
        {
            string named = Registered();
            if (named != null && string.Equals(Normalize(named), Normalize(dir), StringComparison.OrdinalIgnoreCase))
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }
    }
}
