using System;
using System.Diagnostics;
using System.Threading;

namespace CosmixSetup
{
    //
    // Where releases come from, and how they compare. The server keeps the newest release's
    // manifest at latest.json and every release's at <version>/manifest.json; the files a
    // manifest names are relative to the server's address.
    //
    internal static class Release
    {
        // --server points Setup at another server, and is handed on to the setup it starts.
        public static string Server = "https://download.cosmix.app/";

        public static string LatestUrl { get { return Server + "latest.json"; } }

        public static string ManifestUrl(string version)
        {
            return Server + version + "/manifest.json";
        }

        // Number by number, so 1.10.0 is newer than 1.9.2; a missing number counts as 0.
        public static int Compare(string a, string b)
        {
            string[] left = a.Split('.'), right = b.Split('.');
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                int difference = Number(left, i).CompareTo(Number(right, i));
                if (difference != 0) return difference;
            }
            return 0;
        }

        private static long Number(string[] parts, int index)
        {
            return index < parts.Length && long.TryParse(parts[index], out long number) ? number : 0;
        }

        // This running setup is the one the release names.
        public static bool IsCurrent(Asset setup)
        {
            string self = Process.GetCurrentProcess().MainModule.FileName;
            return Files.Sha256Of(self, _ => { }, CancellationToken.None) == setup.Sha256;
        }
    }
}
