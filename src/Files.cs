using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CosmixSetup
{
    // The file work the rest of Setup shares.
    internal static class Files
    {
        //
        // Tried for real, since a folder's permissions don't say everything: a folder that
        // syncs to the cloud or that an antivirus guards can refuse a file all the same.
        //
        public static bool CanWrite(string dir)
        {
            string probe = Path.Combine(dir, ".cosmix-probe-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return true;
            }
            catch (Exception err) when (err is IOException || err is UnauthorizedAccessException)
            {
                return false;
            }
        }

        // Lower-case hex, the way the manifest writes it. "progress" gets the bytes of each chunk.
        public static string Sha256Of(string path, Action<long> progress, CancellationToken cancel)
        {
            byte[] buffer = new byte[1024 * 1024];
            using (SHA256 hasher = NewSha256())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length))
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    hasher.TransformBlock(buffer, 0, read, null, 0);
                    progress(read);
                }
                hasher.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(hasher.Hash);
            }
        }

        //
        // The system's own implementation: the managed one is refused on a PC whose policy
        // allows only FIPS-validated algorithms.
        //
        public static SHA256 NewSha256()
        {
            return new SHA256CryptoServiceProvider();
        }

        public static string Hex(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                hex.Append(b.ToString("x2"));
            return hex.ToString();
        }

        // "340 MB": whole numbers, with one decimal only for gigabytes.
        public static string Size(long bytes)
        {
            if (bytes >= 1L << 30) return string.Format("{0:0.#} GB", bytes / (double)(1L << 30));
            if (bytes >= 1L << 20) return string.Format("{0:0} MB", bytes / (double)(1L << 20));
            if (bytes >= 1L << 10) return string.Format("{0:0} KB", bytes / (double)(1L << 10));
            return bytes + " bytes";
        }

        //
        // An antivirus or the search indexer often holds a file for a moment just after it
        // was written, so a few short waits usually see it through.
        //
        public static void Retry(Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception err) when (attempt < 5 && (err is IOException || err is UnauthorizedAccessException))
                {
                    Thread.Sleep(200 * attempt);
                }
            }
        }

        public static void DeleteTree(string path)
        {
            if (Directory.Exists(path))
                Retry(() => Directory.Delete(path, true));
        }

        // Every empty folder below "dir", deepest first; "dir" itself always stays.
        public static void DeleteEmptyFolders(string dir)
        {
            foreach (string folder in Directory.GetDirectories(dir))
            {
                DeleteEmptyFolders(folder);
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
        }
    }
}
