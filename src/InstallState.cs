using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace CosmixSetup
{
    //
    // What Setup put in a folder: the version, and the content hash of each component as it
    // was installed. The manifest it came from is kept beside it, so a later update knows
    // which files an older component had and a repair can work without a connection.
    //
    [DataContract]
    internal sealed class InstallState
    {
        private const string StateFile = "cosmix-install.json";
        private const string ManifestFile = "cosmix-manifest.json";

        [DataMember(Name = "version")] public string Version;
        // Component id -> content hash.
        [DataMember(Name = "components")] public Dictionary<string, string> Components = new Dictionary<string, string>();

        public static InstallState Read(string dir)
        {
            string path = Path.Combine(dir, StateFile);
            return File.Exists(path) ? Json.Read<InstallState>(path) : null;
        }

        public static Manifest ReadManifest(string dir)
        {
            string path = Path.Combine(dir, ManifestFile);
            return File.Exists(path) ? Json.Read<Manifest>(path) : null;
        }

        // The state file goes last: it is the sign that a run got as far as committing.
        public void Write(string dir, Manifest manifest)
        {
            Json.Write(Path.Combine(dir, ManifestFile), manifest);
            Json.Write(Path.Combine(dir, StateFile), this);
        }
    }
}
