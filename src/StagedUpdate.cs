using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CosmixSetup
{
    //
    // An update downloaded behind a running Cosmix and waiting to be put in place: its
    // archives in the install's downloads folder, and in the update folder the manifest and
    // the Cosmix Setup of that release, which Cosmix runs with --apply-update.
    //
    internal sealed class StagedUpdate
    {
        private const string ManifestFile = "update.json";

        public Manifest Manifest;
        public string Version { get { return Manifest.Version; } }

        public static StagedUpdate Read(string dir)
        {
            string path = Path.Combine(new Engine(dir).UpdateDir, ManifestFile);
            return File.Exists(path) ? new StagedUpdate { Manifest = Json.Read<Manifest>(path) } : null;
        }

        public static void Write(string dir, Manifest manifest)
        {
            string updateDir = new Engine(dir).UpdateDir;
            Directory.CreateDirectory(updateDir);
            Json.Write(Path.Combine(updateDir, ManifestFile), manifest);
        }

        // Everything in the update folder but the setup running from it.
        public static void Clear(string dir)
        {
            new Engine(dir).ClearUpdate();
        }

        // For Cosmix, which asked with --result where to find how the update went.
        public static void WriteResult(string path, bool ok, string version, string error)
        {
            if (path == null) return;
            File.WriteAllText(path, Json.Line(new Dictionary<string, object>
            {
                ["ok"] = ok,
                ["version"] = version,
                ["error"] = error
            }) + "\n");
        }

        //
        // A setup that runs from the update folder can't delete its own file, so once this
        // process has ended a hidden PowerShell removes what Clear had to leave.
        //
        public static void CleanUpAfterExit(string dir)
        {
            string updateDir = new Engine(dir).UpdateDir;
            Process self = Process.GetCurrentProcess();
            if (!Installation.Into(Path.GetFullPath(self.MainModule.FileName), updateDir))
                return;

            string script = string.Format(
                "Wait-Process -Id {0} -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '{1}' -Recurse -Force",
                self.Id, updateDir.Replace("'", "''"));
            Process.Start(new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -Command \"" + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            })?.Dispose();
        }
    }
}
