// A STAND-IN for the Cosmix download server, which can't be had here. It serves what the
// setup reads from the real one - latest.json, <version>/manifest.json, the component
// archives and each release's setup - built from a folder of releases on this machine:
//
//   <releases>/<version>/components.txt   one line a component: id,name,required,group
//   <releases>/<version>/<id>/...          the component's files
//   <releases>/<version>/Cosmix Setup.exe  that release's setup
//
// Sizes and SHA256s are worked out from those files. It listens on 127.0.0.1 only, and
// answers HTTP Range requests so the setup's resumed downloads can be tried.
//
//   DownloadServer <releases folder> <port>

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DownloadServer
{
    public sealed class Server : IDisposable
    {
        private readonly Dictionary<string, byte[]> files;
        private readonly HttpListener listener = new HttpListener();

        public Server(string releases, int port)
        {
            files = Build(releases);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: DownloadServer <releases folder> <port>");
                return 2;
            }
            using (new Server(args[0], int.Parse(args[1], CultureInfo.InvariantCulture)))
            {
                Console.WriteLine("Serving " + args[0] + " on http://127.0.0.1:" + args[1] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        // Everything the server answers, by path: each release's archives, setup and
        // manifest, and the newest manifest again as latest.json.
        public static Dictionary<string, byte[]> Build(string releases)
        {
            Dictionary<string, byte[]> built = new Dictionary<string, byte[]>();
            JavaScriptSerializer json = new JavaScriptSerializer();
            List<string> versions = Directory.GetDirectories(releases).Select(Path.GetFileName)
                .OrderBy(v => v.Split('.').Select(n => int.Parse(n, CultureInfo.InvariantCulture)).Aggregate(0L, (a, n) => a * 100000 + n))
                .ToList();

            foreach (string version in versions)
            {
                string folder = Path.Combine(releases, version);
                List<object> components = new List<object>();
                foreach (string line in File.ReadAllLines(Path.Combine(folder, "components.txt")).Where(l => l.Trim().Length > 0))
                {
                    string[] field = line.Split(',');
                    string id = field[0].Trim();
                    string source = Path.Combine(folder, id);
                    List<object> entries = new List<object>();
                    MemoryStream zip = new MemoryStream();
                    using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        {
                            byte[] bytes = File.ReadAllBytes(file);
                            string path = file.Substring(source.Length + 1).Replace('\\', '/');
                            // Stamped with the file's own time, so building again gives the same archive.
                            ZipArchiveEntry made = archive.CreateEntry(path);
                            made.LastWriteTime = File.GetLastWriteTime(file);
                            using (Stream entry = made.Open())
                                entry.Write(bytes, 0, bytes.Length);
                            entries.Add(new { path, size = bytes.LongLength, sha256 = Sha256(bytes) });
                        }
                    components.Add(new
                    {
                        id,
                        name = field[1].Trim(),
                        required = field[2].Trim() == "true",
                        group = field.Length > 3 && field[3].Trim().Length > 0 ? field[3].Trim() : null,
                        archive = Asset(built, version + "/" + id + ".zip", zip.ToArray()),
                        files = entries
                    });
                }
                string manifest = json.Serialize(new
                {
                    version,
                    setup = Asset(built, version + "/Cosmix Setup.exe", File.ReadAllBytes(Path.Combine(folder, "Cosmix Setup.exe"))),
                    components
                });
                built[version + "/manifest.json"] = System.Text.Encoding.UTF8.GetBytes(manifest);
            }
            if (versions.Count > 0)
                built["latest.json"] = built[versions.Last() + "/manifest.json"];
            return built;
        }

        private static object Asset(Dictionary<string, byte[]> built, string url, byte[] bytes)
        {
            built[url] = bytes;
            return new { url, size = bytes.LongLength, sha256 = Sha256(bytes) };
        }

        private static string Sha256(byte[] bytes)
        {
            using (SHA256 hasher = SHA256.Create())
                return string.Concat(hasher.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; } // stopped
                try { Answer(context); }
                catch (Exception) { } // the client went away
                finally { context.Response.Close(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
            HttpListenerResponse response = context.Response;
            if (!files.TryGetValue(path, out byte[] bytes))
            {
                response.StatusCode = 404;
                return;
            }

            // "bytes=N-" or "bytes=N-M": the part from N on.
            long from = 0, to = bytes.Length - 1;
            string range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal))
            {
                string[] ends = range.Substring(6).Split('-');
                from = long.Parse(ends[0], CultureInfo.InvariantCulture);
                if (ends[1].Length > 0) to = Math.Min(to, long.Parse(ends[1], CultureInfo.InvariantCulture));
                if (from > to)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", "bytes */" + bytes.Length);
                    return;
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + bytes.Length);
            }
            response.ContentLength64 = to - from + 1;
            response.OutputStream.Write(bytes, (int)from, (int)(to - from + 1));
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
