using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace CosmixSetup
{
    // The steps a job goes through, in the order the window shows them.
    internal enum Stage { Preparing, Downloading, Verifying, Installing, Finishing }

    internal enum Job { Install, Update, Repair, Add }

    //
    // What the engine is doing right now. Made on the engine's thread and handed to whoever
    // shows it; Fetch changes Notice and RetryIn on a copy while it waits to retry.
    //
    internal sealed class Report
    {
        public Stage Stage { get; set; }
        public string Part { get; set; }
        public long Done { get; set; }
        public long Total { get; set; }
        public double Fraction { get; set; }
        public string Notice { get; set; }
        public int RetryIn { get; set; }
        public bool CanCancel { get; set; } = true;
    }

    // What the user picked on the install screen, and which of them differ from this PC.
    internal sealed class Choices
    {
        public bool Startup { get; set; }
        public bool Desktop { get; set; }
        public bool LaunchAfter { get; set; }
        public string Performance { get; set; }
        public string Theme { get; set; }
        public bool StartupChanged { get; set; }
        public bool PerformanceChanged { get; set; }
        public bool ThemeChanged { get; set; }
    }

    //
    // A problem worth showing: a title, what to do about it, and the details behind it.
    // "Retry" says whether trying again can help.
    //
    internal sealed class SetupException : Exception
    {
        public readonly string Title;
        public readonly string Hint;
        public readonly string Details;
        public readonly bool Retry;

        public SetupException(string title, string hint, string details, bool retry = true)
            : base(title + " " + hint)
        {
            Title = title;
            Hint = hint;
            Details = details;
            Retry = retry;
        }
    }

    // What a job will do: the components it wants, and which of them it downloads or adopts.
    internal sealed class Plan
    {
        public Manifest Manifest;
        public readonly List<Component> Wanted = new List<Component>();
        public readonly List<Component> Adopt = new List<Component>();
        public readonly List<Component> Fetch = new List<Component>();

        // Bytes to download, and bytes those downloads unpack to.
        public long FetchSize { get { return Fetch.Sum(c => c.Archive.Size); } }
        public long InstallSize { get { return Fetch.Sum(c => c.InstalledSize); } }
    }

    // ----- the release, as the download server describes it ---------------------------

    [DataContract]
    internal sealed class Manifest
    {
        [DataMember(Name = "version")] public string Version;
        // The Cosmix Setup of this release.
        [DataMember(Name = "setup")] public Asset Setup;
        [DataMember(Name = "components")] public List<Component> Components;
    }

    [DataContract]
    internal sealed class Component
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "required")] public bool Required;
        [DataMember(Name = "group")] public string Group;
        [DataMember(Name = "archive")] public Asset Archive;
        [DataMember(Name = "files")] public List<FileEntry> Files;

        public long InstalledSize { get { return Files.Sum(f => f.Size); } }

        //
        // Worked out from the file list, so a release that keeps its version but changes a
        // file's path or contents gives the component a new hash.
        //
        public string ContentHash
        {
            get
            {
                StringBuilder text = new StringBuilder();
                foreach (FileEntry file in Files)
                    text.Append(file.Path).Append('\n').Append(file.Sha256).Append('\n');
                using (var hasher = CosmixSetup.Files.NewSha256())
                    return CosmixSetup.Files.Hex(hasher.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
            }
        }

        // Asking for a group asks for every component in it.
        public bool In(string name)
        {
            return name == Id || name == Group;
        }
    }

    [DataContract]
    internal sealed class FileEntry
    {
        // Relative, with '/' between folders.
        [DataMember(Name = "path")] public string Path;
        [DataMember(Name = "size")] public long Size;
        // Lower-case hex.
        [DataMember(Name = "sha256")] public string Sha256;
    }

    // A file on the download server: a component's archive or a release's setup.
    [DataContract]
    internal sealed class Asset
    {
        // Relative to the server's address.
        [DataMember(Name = "url")] public string Url;
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "sha256")] public string Sha256;
    }
}
