using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Tests share the download server's address and Setup's one-instance lock.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CosmixSetup.Tests
{
    //
    // A folder of releases as the stand-in download server reads it, made in a temporary
    // folder, and the folders a test installs into. Everything is removed afterwards.
    //
    internal sealed class Releases : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "cosmix-test-" + Guid.NewGuid().ToString("N"));
        private DownloadServer.Server server;

        public string Folders { get { return Path.Combine(Root, "releases"); } }

        // "components" is one line a component: id,name,required,group; "files" maps
        // "id/relative path" to the file's text.
        public void Add(string version, string components, Dictionary<string, string> files)
        {
            string folder = Path.Combine(Folders, version);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "components.txt"), components);
            File.WriteAllText(Path.Combine(folder, "Cosmix Setup.exe"), "setup " + version);
            foreach (KeyValuePair<string, string> file in files)
            {
                string path = Path.Combine(folder, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value);
            }
        }

        public Manifest Manifest(string version)
        {
            using (MemoryStream stream = new MemoryStream(DownloadServer.Server.Build(Folders)[version + "/manifest.json"]))
                return Json.Read<Manifest>(stream);
        }

        // Starts the stand-in on a free port and points the setup at it.
        public string Serve()
        {
            int port = FreePort();
            server = new DownloadServer.Server(Folders, port);
            return Release.Server = "http://127.0.0.1:" + port + "/";
        }

        // A port on this machine that nothing listens on.
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // A folder for the setup to work in, not yet made.
        public string Dir(string name)
        {
            return Path.Combine(Root, name);
        }

        // Lays "version" into "dir" as an install of the components named.
        public string Install(string version, string dir, params string[] ids)
        {
            Manifest manifest = Manifest(version);
            Directory.CreateDirectory(dir);
            InstallState state = new InstallState { Version = version };
            foreach (Component component in manifest.Components.Where(c => ids.Contains(c.Id)))
            {
                CopyFiles(version, component.Id, dir);
                state.Components[component.Id] = component.ContentHash;
            }
            state.Write(dir, manifest);
            return dir;
        }

        public void CopyFiles(string version, string id, string dir)
        {
            string from = Path.Combine(Folders, version, id);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dir, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to, true);
            }
        }

        public void Dispose()
        {
            server?.Dispose();
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }
}
