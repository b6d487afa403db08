using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CosmixSetup
{
    // The part that does the work. It never opens a window: it reports what it is doing,
    // so the same code runs in both the screen setup and the one that works behind an
    // updating Cosmix. Installing, repairing and updating share most of this on purpose -
    // they all end with files verified and moved into place the same safe way.
    internal sealed class Engine
    {
        public readonly string Dir;
        //
        // Set when this one closed Cosmix - along with anything else still open inside the
        // folder - so it could have the files. The caller decides whether to reopen it.
        //
        public bool ClosedCosmix { get; private set; }
        //
        // Asked, instead of closed, when something won't let go. It returns false to give
        // up cleanly; left unset, closing gives up with a cancellation.
        //
        public Func<Task<bool>> AskToCloseCosmix;

        //
        // Until the first file has been moved into place nothing has been changed, and a
        // folder Setup had to create is removed again. After that the folder may hold the
        // user's own files, which is why it is never removed once the changes have begun.
        //
        private readonly bool createdDir;

        private string Downloads { get { return Path.Combine(Dir, ".cosmix-downloads"); } }
        private string Staging { get { return Path.Combine(Dir, ".cosmix-staging"); } }
        private string Backup { get { return Path.Combine(Dir, ".cosmix-backup"); } }
        // Where a downloaded update waits to be put in place.
        public string UpdateDir { get { return Path.Combine(Dir, ".cosmix-update"); } }

        public Action<Report> OnReport = _ => { };

        //
        // Each archive that is finished and verified, and every part this run began to
        // download. "fetched" is what the rest of the setup trusts; "touched" is the
        // wider set, so Discard can remove whatever was left half done.
        //
        private readonly HashSet<string> fetched = new HashSet<string>();
        private readonly HashSet<string> touched = new HashSet<string>();

        // Files in the folder that belong to Setup itself rather than to a component.
        private static readonly HashSet<string> Ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "cosmix-install.json",
            "cosmix-manifest.json",
            "Cosmix Setup.exe"
        };

        public Engine(string dir)
        {
            // Full path without a trailing backslash, so the "Dir + \\" prefix checks and the
            // Substring(Dir.Length + 1) in Leftovers line up with paths built from it.
            Dir = Path.GetFullPath(dir).TrimEnd('\\');
            // Taken before Run calls Directory.CreateDirectory, so it records whether the folder
            // existed when this Engine was made, not when the work began.
            createdDir = !Directory.Exists(Dir);
        }

        private string InDir(string path)
        {
            // Manifest paths use '/', so they are turned into Windows separators before joining.
            return Path.Combine(Dir, path.Replace('/', '\\'));
        }

        //
        // ------------------------------------------------------------------
        // Planning
        // ------------------------------------------------------------------
        //
        // Checking a folder that already has Cosmix in it means reading every file in it
        // once. A component the state file says is installed is only re-read when
        // "checkEveryFile" is set.
        //
        public Plan MakePlan(Manifest manifest, IEnumerable<string> add, bool checkEveryFile, CancellationToken cancel)
        {
            InstallState state = InstallState.Read(Dir);
            HashSet<string> added = new HashSet<string>(add ?? Enumerable.Empty<string>());
            Plan plan = new Plan { Manifest = manifest };

            foreach (Component component in manifest.Components)
            {
                // With no state file, one existing file is enough to count a component as present.
                // It is then checked file by file below like any other.
                bool have = state != null
                    ? state.Components.ContainsKey(component.Id)
                    : component.Files.Any(f => File.Exists(InDir(f.Path)));

                // Required parts, parts already here and parts asked for in "add" are wanted.
                // Everything else stays out, even if some of its files are on disk.
                if (component.Required || have || added.Any(component.In))
                    plan.Wanted.Add(component);
            }

            //
            // Choosing an optional part inside a group checks the rest of that group too.
            //
            HashSet<string> groups = new HashSet<string>(
                plan.Wanted.Where(c => c.Group != null).Select(c => c.Group));
            // A second pass over the manifest, because the groups are only known once the first
            // pass has picked its components.
            foreach (Component component in manifest.Components)
                if (component.Group != null && groups.Contains(component.Group)
                    && !plan.Wanted.Contains(component))
                    plan.Wanted.Add(component);

            // Zero when not checking every file, which turns off the VERIFYING reports in the
            // callback. The bytes are still summed.
            long checkTotal = checkEveryFile ? plan.Wanted.Sum(c => c.InstalledSize) : 0;
            long checkedBytes = 0;

            foreach (Component component in plan.Wanted)
            {
                //
                // Trust the state file only while the release is the one it was written
                // from. state.json is a hint about what is on disk, never permission to
                // leave it alone: a release that keeps its version but changes its
                // contents gives the same component a new content hash, and the copy that
                // is here is the previous one.
                //
                bool recorded = state != null
                    && state.Components.TryGetValue(component.Id, out string hash)
                    && hash == component.ContentHash;

                // Recorded but missing a file or with a wrong size falls through to hashing, and
                // from there usually to Fetch.
                if (recorded && !checkEveryFile && FilesPresent(component))
                    continue;

                // The size check runs first because it is cheap. A component with any file absent
                // or the wrong length is never hashed.
                if (FilesPresent(component) && FilesMatch(component, read =>
                {
                    checkedBytes += read;
                    if (checkTotal > 0)
                        Send(new Report
                        {
                            Stage = Stage.Verifying,
                            Part = component.Name,
                            Fraction = Math.Min(1, checkedBytes / (double)checkTotal)
                        });
                }, cancel))
                {
                    // A folder that matches the release is Cosmix's whichever way it got
                    // there.
                    if (!recorded) plan.Adopt.Add(component);
                    // A component that is already recorded and matches goes into neither Adopt nor
                    // Fetch.
                    continue;
                }

                // Anything that didn't match, including a file that was locked while hashing, is
                // downloaded again.
                plan.Fetch.Add(component);
            }

            return plan;
        }

        //
        // Components the state file says are installed whose files are missing or have
        // the wrong size.
        //
        public List<Component> Damaged(Manifest manifest)
        {
            InstallState state = InstallState.Read(Dir);
            if (state == null) return new List<Component>();
            return manifest.Components
                .Where(c => state.Components.ContainsKey(c.Id) && !FilesPresent(c))
                .ToList();
        }

        private bool FilesPresent(Component component)
        {
            return component.Files.All(f =>
            {
                FileInfo info = new FileInfo(InDir(f.Path));
                return info.Exists && info.Length == f.Size;
            });
        }

        //
        // Hashing five hundred megabytes is the slowest thing Setup does when most of it is
        // already right, so it is reported as VERIFYING instead of standing still.
        //
        private bool FilesMatch(Component component, Action<long> progress, CancellationToken cancel)
        {
            foreach (FileEntry file in component.Files)
            {
                try
                {
                    if (Files.Sha256Of(InDir(file.Path), progress, cancel) != file.Sha256)
                        return false;
                }
                catch (IOException)
                {
                    return false; // locked by something, and will be replaced later anyway
                }
            }
            return true;
        }

        private void Send(Report report)
        {
            OnReport(report);
        }

        //
        // ------------------------------------------------------------------
        // The job
        // ------------------------------------------------------------------
        //
        public async Task Run(Job job, Plan plan, Choices choices, CancellationToken cancel)
        {
            bool committed = false;

            // Downloading is summed over real bytes. Unzipping, hashing and moving the
            // files in is not: it is done a component at a time and counts for a fixed
            // 20% of that work, so the bar never reaches 100% while setup is still on the
            // last step.
            double work = plan.FetchSize + plan.InstallSize * 0.2;
            double doneWork = 0;
            // With nothing to download or install, the bar shows full instead of dividing by zero.
            double Fraction() { return work > 0 ? Math.Min(1, doneWork / work) : 1; }

            try
            {
                Send(new Report { Stage = Stage.Preparing });

                Directory.CreateDirectory(Dir);
                // Checked after creating the folder, so a folder Setup just made is tested too.
                if (!Files.CanWrite(Dir))
                    throw new SetupException(
                        "Cosmix can't write to this folder.",
                        "Choose a folder in your own user files, like the one Setup suggests.",
                        Dir);

                // Run before CheckSpace, so archives already on disk and verified are not counted
                // as space still needed.
                TrustDownloads(plan);
                CheckSpace(plan);

                // ----- download (or confirm what an earlier run already downloaded) ------

                long done = 0;
                foreach (Component component in plan.Fetch)
                {
                    string zip = Path.Combine(Downloads, component.Id + ".zip");

                    // An archive that finished downloading verified once, and nothing has
                    // written into it since - so verifying it again would only mean hashing
                    // a gigabyte once more.
                    if (fetched.Contains(component.Id) && File.Exists(zip))
                    {
                        // Counted in full, so the byte total and the bar still add up to
                        // FetchSize.
                        done += component.Archive.Size;
                        doneWork += component.Archive.Size;
                        continue;
                    }

                    Directory.CreateDirectory(Downloads);
                    // Recorded before the download starts, so Discard also removes a part-finished
                    // .part file.
                    touched.Add(component.Id);

                    long here = 0;
                    await Fetch(component, zip, bytes =>
                    {
                        // The callback gives the running total for this archive, so only the
                        // difference since the last call is added. "here" starts again at zero for
                        // each component.
                        long read = bytes - here;
                        here = bytes;
                        done += read;
                        doneWork += read;
                        Send(new Report
                        {
                            Stage = Stage.Downloading,
                            Part = component.Name,
                            Done = done,
                            Total = plan.FetchSize,
                            Fraction = Fraction()
                        });
                    }, () => new Report
                    {
                        Stage = Stage.Downloading,
                        Part = component.Name,
                        Done = done,
                        Total = plan.FetchSize,
                        Fraction = Fraction()
                    }, cancel).ConfigureAwait(false);

                    // Only reached when Fetch returned normally. A download that failed or was
                    // cancelled never counts as trusted.
                    fetched.Add(component.Id);
                }

                Send(new Report { Stage = Stage.Verifying, Done = done, Total = plan.FetchSize, Fraction = Fraction() });

                //
                // Anything already in the folder that isn't part of the release has to
                // leave it. Cosmix runs from the folder, so they are not deleted: a running
                // process keeps its file open, and they are moved into a backup folder instead.
                //
                List<string> leftovers =
                    job == Job.Add ? new List<string>() : Leftovers(plan);

                // Adding parts never closes Cosmix. Other jobs close it only when files will be
                // replaced or when a leftover other than a __pycache__ file has to move.
                bool mustClose = job != Job.Add
                    && (plan.Fetch.Count > 0 || leftovers.Any(path => !IsCache(path)));
                if (mustClose)
                    await CloseCosmix(cancel, Fraction()).ConfigureAwait(false);
                else if (Processes.Running(Dir).Count > 0)
                    leftovers.Clear(); // it is already open, with nothing to replace

                // ----- unpack into staging, verifying every file -------------------------

                // Nothing has been moved into the folder yet, so there is nothing to set
                // aside and move back - the first move is unpacking, which touches nothing.
                Files.DeleteTree(Staging);

                foreach (Component component in plan.Fetch)
                {
                    // Every archive here is either freshly downloaded or matched its SHA256 in
                    // TrustDownloads or Fetch.
                    Unpack(Path.Combine(Downloads, component.Id + ".zip"), component,
                        read =>
                        {
                            // The same 0.2 weight used for InstallSize in "work", so unpacking
                            // fills exactly its share of the bar.
                            doneWork += read * 0.2;
                            Send(new Report { Stage = Stage.Installing, Part = component.Name, Fraction = Fraction() });
                        }, cancel);
                }

                // The last point where cancelling is honoured. From here on every report says
                // CanCancel = false.
                cancel.ThrowIfCancellationRequested();

                // ----- move the new files in, keeping the old ones until it all works ---

                Send(new Report
                {
                    Stage = Stage.Installing,
                    Part = "Moving files into place",
                    Fraction = Fraction(),
                    CanCancel = false
                });

                //
                // The manifest of the release already here says which files an earlier
                // version of each component had, so those it no longer has are set aside too.
                //
                Manifest old = InstallState.ReadManifest(Dir);

                // Records every move, so Undo can reverse them if a later step throws.
                Moves moves = new Moves();
                try
                {
                    foreach (Component component in plan.Fetch)
                        MoveIn(component,
                            old?.Components.FirstOrDefault(c => c.Id == component.Id), moves);

                    //
                    // Moved out only once the new files are in place, so a failed update
                    // can put everything back as it was.
                    //
                    // A leftover MoveIn already set aside as a dropped file is no longer here.
                    foreach (string leftover in leftovers)
                        if (File.Exists(Path.Combine(Dir, leftover)))
                            moves.Move(Path.Combine(Dir, leftover), Path.Combine(Backup, leftover));

                    // Read again here rather than reused from planning, so any parts Add leaves
                    // alone keep their entries.
                    InstallState state = InstallState.Read(Dir) ?? new InstallState();
                    if (job == Job.Add)
                    {
                        //
                        // Adding some parts keeps the others as they were.
                        //
                        foreach (Component component in plan.Fetch.Concat(plan.Adopt))
                            state.Components[component.Id] = component.ContentHash;
                        // Adding parts keeps the recorded version. The manifest's version is used
                        // only when there was none.
                        state.Version = state.Version ?? plan.Manifest.Version;
                    }
                    else
                    {
                        //
                        // An install, repair or update is the whole release: what is in
                        // the folder is now exactly this manifest, and nothing else.
                        //
                        state.Version = plan.Manifest.Version;
                        // Components that are no longer wanted drop out of the state here. Their
                        // files went out as leftovers above.
                        state.Components = plan.Wanted.ToDictionary(c => c.Id, c => c.ContentHash);
                    }
                    // Written last inside the try, so a state file that names the new release only
                    // exists once every file has moved.
                    state.Write(Dir, plan.Manifest);

                    // Set only after the state is written, so the finally below still clears
                    // staging when anything before this throws.
                    committed = true;
                }
                catch (Exception err)
                {
                    bool ok = moves.Undo();
                    // Backup is removed only after a complete undo. If putting things back partly
                    // fails, it keeps the only copies of the older files.
                    if (ok) Files.DeleteTree(Backup);

                    throw new SetupException(
                        "Cosmix couldn't move its new files into place.",
                        ok
                            ? "Nothing was changed. Close anything using the Cosmix folder, then press Retry."
                            : "Some older files are kept in " + Backup + ". Press Retry.",
                        err.ToString());
                }

                Send(new Report { Stage = Stage.Finishing, Fraction = 1, CanCancel = false });

                // Deleted only after the commit. Before it, Backup is what Undo puts back.
                Files.DeleteTree(Backup);
                Files.DeleteTree(Staging);
                Files.DeleteTree(Downloads);
                // Adding parts keeps an update that is still waiting. A full install or update
                // makes it stale.
                if (job != Job.Add) ClearUpdate();
                Files.DeleteEmptyFolders(Dir);

                if (job != Job.Add)
                    Integrate(job, plan.Manifest, choices);
            }
            finally
            {
                // Staging holds unpacked copies that are useless once a run has failed, and it is
                // cleared again at the next run anyway.
                if (!committed) Files.DeleteTree(Staging);
            }
        }

        //
        // ------------------------------------------------------------------
        // Downloading an update while Cosmix keeps running
        // ------------------------------------------------------------------
        //
        // The update's archives are downloaded and verified while Cosmix is still
        // running, so nothing in the install is moved in here.
        //
        public async Task DownloadUpdate(Plan plan, CancellationToken cancel)
        {
            // Creates only the downloads folder. Nothing in the install itself is touched.
            Directory.CreateDirectory(Downloads);

            TrustDownloads(plan);
            CheckSpace(plan);

            // Archives already verified count as done from the start, so a resumed download opens
            // with the bar part full.
            long done = plan.Fetch.Where(c => fetched.Contains(c.Id)).Sum(c => c.Archive.Size);
            // With nothing to download, the bar shows full instead of dividing by zero.
            double FractionDone() { return plan.FetchSize > 0 ? Math.Min(1, done / (double)plan.FetchSize) : 1; }

            Send(new Report { Stage = Stage.Preparing, Done = done, Total = plan.FetchSize, Fraction = FractionDone() });

            // Only archives that are not yet verified are downloaded. The rest were confirmed by
            // TrustDownloads above.
            foreach (Component component in plan.Fetch.Where(c => !fetched.Contains(c.Id)))
            {
                touched.Add(component.Id);

                long here = 0;
                await Fetch(component, Path.Combine(Downloads, component.Id + ".zip"), bytes =>
                {
                    long read = bytes - here;
                    here = bytes;
                    done += read;
                    Send(new Report { Stage = Stage.Downloading, Part = component.Name, Done = done, Total = plan.FetchSize, Fraction = FractionDone() });
                }, () => new Report { Stage = Stage.Downloading, Part = component.Name, Done = done, Total = plan.FetchSize, Fraction = FractionDone() }, cancel).ConfigureAwait(false);

                fetched.Add(component.Id);
            }
        }

        //
        // A finished install or update leaves any update waiting in the update folder
        // stale, so it is removed - all but this running setup's own file, if it is there.
        //
        public void ClearUpdate()
        {
            if (!Directory.Exists(UpdateDir)) return;

            // The setup may be running from the update folder, and a running executable can't be
            // deleted.
            string self = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
            foreach (string file in Directory.EnumerateFiles(UpdateDir))
                if (!string.Equals(Path.GetFullPath(file), self, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(file); } catch { }
            // The folder goes only when it is empty, so it stays while this setup's own file is in
            // it.
            if (!Directory.EnumerateFileSystemEntries(UpdateDir).Any())
                Files.DeleteTree(UpdateDir);
        }

        //
        // A zip downloaded in an earlier run is what is on disk - ours when its SHA256 is
        // the one the manifest expects.
        //
        public void TrustDownloads(Plan plan)
        {
            foreach (Component component in plan.Fetch)
            {
                string zip = Path.Combine(Downloads, component.Id + ".zip");
                // Only a matching archive is trusted. Its .part file is not looked at here.
                if (Download.Have(component.Archive, zip))
                    fetched.Add(component.Id);
                else if (File.Exists(zip))
                    //
                    // A file that is not what the release expects is in the way; a fresh
                    // copy is downloaded instead.
                    //
                    Files.Retry(() => File.Delete(zip));
            }
        }

        //
        // Confirms every archive is on disk - ours, never a leftover - before a step that
        // only unpacks trusts it. Throwing is the same as losing one anywhere else: the
        // step stops and the user can start again.
        //
        public void RequireDownloaded(Plan plan)
        {
            TrustDownloads(plan);
            Component missing = plan.Fetch.FirstOrDefault(c => !fetched.Contains(c.Id));
            if (missing != null)
                throw new SetupException(
                    "The downloaded update isn't complete.",
                    "Cosmix stays as it was and downloads the update again.",
                    missing.Id + ".zip is missing or doesn't match its SHA256");
        }

        //
        // Everything this run put in .cosmix-downloads for the parts it touched, and the
        // staging folder - so cancelling part way leaves the folder as it was.
        //
        public void Discard()
        {
            // Only the parts this run touched. Archives left by an earlier run and never touched
            // stay for the next attempt.
            foreach (string id in touched)
                foreach (string name in new[] { id + ".zip", id + ".zip.part" })
                    try { File.Delete(Path.Combine(Downloads, name)); } catch { }

            if (Directory.Exists(Downloads) && !Directory.EnumerateFileSystemEntries(Downloads).Any())
                Files.DeleteTree(Downloads);
            Files.DeleteTree(Staging);
            // No cosmix-install.json means no run got as far as committing, so nothing of Cosmix
            // is installed here yet.
            if (createdDir && Directory.Exists(Dir) && !File.Exists(Path.Combine(Dir, "cosmix-install.json")))
            {
                // Nothing has been installed yet. Remove the whole folder only when
                // everything that is left in it was ours - a folder with anything of the
                // user's in it is never taken away.
                if (Directory.EnumerateFileSystemEntries(Dir)
                        .All(p => Path.GetFileName(p).StartsWith(".cosmix-", StringComparison.Ordinal)))
                    Files.DeleteTree(Dir);
            }
        }

        private void CheckSpace(Plan plan)
        {
            //
            // The archives still to download and the files unpacked from them are on the
            // drive at the same time, plus some room to spare.
            //
            long needed = plan.Fetch.Where(c => !fetched.Contains(c.Id)).Sum(c => c.Archive.Size)
                + plan.InstallSize
                + 64L * 1024 * 1024;

            try
            {
                // GetPathRoot of a UNC path gives no drive letter, and DriveInfo throws
                // ArgumentException for it.
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Dir));
                if (drive.AvailableFreeSpace < needed)
                    throw new SetupException(
                        "There isn't enough free space on " + drive.Name.TrimEnd('\\') + ".",
                        "Cosmix needs about " + Files.Size(needed) + " free. "
                            + "Free up " + Files.Size(needed - drive.AvailableFreeSpace) + ", then press Retry.",
                        string.Format("{0} bytes free, {1} needed", drive.AvailableFreeSpace, needed));
            }
            catch (ArgumentException)
            {
                // No drive letter to ask about - a network share. Downloading will say
                // what happens.
            }
        }

        // Wait between tries, in seconds, after the connection drops - about a minute and
        // a half in all before giving up, but each individual wait stays short.
        private static readonly int[] RetryDelays = { 2, 4, 8, 15, 30, 30 };

        private async Task Fetch(Component component, string target, Action<long> progress,
            Func<Report> now, CancellationToken cancel)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    // Each try starts the same download again. The SetupException hint says it
                    // continues where it stopped.
                    await Download.File(component.Archive, target, progress, cancel).ConfigureAwait(false);
                    return;
                }
                catch (Exception err) when (Download.IsTransient(err) && !cancel.IsCancellationRequested)
                {
                    // "attempt" counts the waits already used. Once all six are used, the seventh
                    // failure is reported with retry: true.
                    if (attempt >= RetryDelays.Length)
                        throw new SetupException(
                            "Could not download " + component.Name + ".",
                            "Check your internet connection, then press Retry. It continues where it stopped.",
                            err.ToString(), retry: true);

                    //
                    // Counted down on screen, so it never *looks* stuck.
                    //
                    for (int seconds = RetryDelays[attempt]; seconds > 0; seconds--)
                    {
                        Report waiting = now();
                        waiting.Notice = "Connection lost";
                        waiting.RetryIn = seconds;
                        Send(waiting);
                        // Cancelling during the wait throws OperationCanceledException from
                        // Task.Delay, which ends the retries.
                        await Task.Delay(1000, cancel).ConfigureAwait(false);
                    }

                    Report retrying = now();
                    retrying.Notice = "Retrying";
                    Send(retrying);
                }
                catch (SetupException err) when (!err.Title.StartsWith("Could not", StringComparison.Ordinal))
                {
                    //
                    // Anything else - the disk filled up in the middle of it - is not going
                    // to fix itself by waiting, so it is reported with what happened as the
                    // reason the download failed.
                    //
                    throw new SetupException("Could not download " + component.Name + ".", err.Hint, err.Details);
                }

                attempt++;
            }
        }

        //
        // Every file is hashed as it is written, so a half-downloaded or corrupted
        // archive can never be unpacked into the folder - the archive hash in the manifest
        // only says the download as a whole was the right file, not that it unpacked cleanly.
        //
        private void Unpack(string zipPath, Component component, Action<long> progress, CancellationToken cancel)
        {
            string destination = Path.Combine(Staging, component.Id);
            // The trailing backslash keeps a sibling folder whose name starts the same from
            // passing the prefix check.
            string barrier = Path.GetFullPath(destination) + "\\";

            Dictionary<string, FileEntry> expected =
                component.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            // The .NET version that ships with Framework 4.7.2 has no extract-with-progress
            // call, so each entry is copied here - and is what lets the bar show movement.
            using (FileStream stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                byte[] buffer = new byte[1024 * 1024];

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    // Directory entries are skipped. Any folder a file needs is created from the
                    // file's own path.
                    if (name.EndsWith("/", StringComparison.Ordinal)) continue; // folders come from the paths themselves

                    // seen.Add also rejects an entry that appears twice in the archive.
                    if (!expected.TryGetValue(name, out FileEntry file) || !seen.Add(name))
                        throw Damaged(component, name + " is not in the manifest");

                    // GetFullPath resolves any ".." in the entry name before the barrier check.
                    string target = Path.GetFullPath(Path.Combine(destination, name.Replace('/', '\\')));
                    if (!target.StartsWith(barrier, StringComparison.OrdinalIgnoreCase))
                        throw Damaged(component, name + " points outside the folder");

                    Directory.CreateDirectory(Path.GetDirectoryName(target));

                    long size = 0;
                    // Hashing while writing means the unpacked file is never read back.
                    using (SHA256 hasher = Files.NewSha256())
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                    {
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            hasher.TransformBlock(buffer, 0, read, null, 0);
                            size += read;
                            progress(read);
                        }
                        hasher.TransformFinalBlock(new byte[0], 0, 0);

                        // A size mismatch fails the file even if the hash were somehow equal, and
                        // it is a cheaper first sign.
                        if (size != file.Size || Files.Hex(hasher.Hash) != file.Sha256)
                            throw Damaged(component, name + " doesn't match its SHA256");
                    }
                }
            }

            // An archive can pass the per-entry checks and still lack files. Every manifest file
            // has to have been written.
            string missing = expected.Keys.FirstOrDefault(name => !seen.Contains(name));
            if (missing != null)
                throw Damaged(component, missing + " is missing from the download");
        }

        private static SetupException Damaged(Component component, string why)
        {
            return new SetupException(
                "Could not install " + component.Name + ".",
                "Its download doesn't match the release. Press Retry to download it again.",
                why);
        }

        private void MoveIn(Component component, Component old, Moves moves)
        {
            // Case-insensitive, like Windows paths, so a file that only changes case in the new
            // release is not set aside as removed.
            HashSet<string> current = new HashSet<string>(
                component.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

            //
            // Files the old release had that this one doesn't are set aside as well.
            //
            foreach (FileEntry file in old?.Files ?? new List<FileEntry>())
                if (!current.Contains(file.Path) && File.Exists(InDir(file.Path)))
                    moves.Move(InDir(file.Path), Path.Combine(Backup, file.Path.Replace('/', '\\')));

            foreach (FileEntry file in component.Files)
            {
                string target = InDir(file.Path);

                //
                // Whatever is here now is set aside, so it can be put back if a later move
                // fails.
                //
                if (File.Exists(target))
                    moves.Move(target, Path.Combine(Backup, file.Path.Replace('/', '\\')));

                // Must follow the set-aside above: the target path has to be free before the
                // staged file moves in.
                moves.Move(Path.Combine(Staging, component.Id, file.Path.Replace('/', '\\')), target);
            }
        }

        //
        // Every file in the folder that no wanted component owns, apart from Setup's own
        // files and working folders. Empty folders from an old layout are left for
        // Files.DeleteEmptyFolders.
        //
        private List<string> Leftovers(Plan plan)
        {
            HashSet<string> owned = new HashSet<string>(
                plan.Wanted.SelectMany(c => c.Files).Select(f => f.Path.Replace('/', '\\')),
                StringComparer.OrdinalIgnoreCase);

            // Substring assumes Dir has no trailing separator, which the constructor guarantees.
            return Directory.EnumerateFiles(Dir, "*", SearchOption.AllDirectories)
                .Select(path => path.Substring(Dir.Length + 1))
                .Where(relative => !relative.StartsWith(".cosmix-", StringComparison.Ordinal)
                    && !Ours.Contains(relative)
                    && !owned.Contains(relative))
                .ToList();
        }

        private static bool IsCache(string relative)
        {
            // The backslash must come before the name, so only a __pycache__ inside a subfolder
            // counts. One at the top of the folder does not.
            return relative.IndexOf("\\__pycache__\\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        //
        // Cosmix can hold files open anywhere in the folder, and lets the second launch
        // just bring the first one forward - so closing it is ours to do.
        //
        public async Task CloseCosmix(CancellationToken cancel, double fraction = 0)
        {
            // The outer loop runs again after the user agrees to close, until nothing in the
            // folder is left running.
            while (Processes.Running(Dir).Count > 0)
            {
                Send(new Report { Stage = Stage.Installing, Part = "Closing Cosmix", Fraction = fraction, CanCancel = false });

                // Remembered, so the caller can open it again afterwards.
                if (Processes.Running(Dir).Any(p =>
                        p.ProcessName.Equals("Cosmix", StringComparison.OrdinalIgnoreCase)))
                    ClosedCosmix = true;

                Processes.AskToQuit(Dir);

                // Up to 60 waits of half a second, about thirty seconds, ending early once nothing
                // is left.
                for (int waited = 0; waited < 60 && Processes.Running(Dir).Count > 0; waited++)
                    await Task.Delay(500, cancel).ConfigureAwait(false);

                if (Processes.Running(Dir).Count == 0) return;

                //
                // Something is still running after half a minute. Replacing its files
                // means pulling them out from under a running process, so ask first.
                //
                if (AskToCloseCosmix == null || !await AskToCloseCosmix().ConfigureAwait(false))
                    throw new OperationCanceledException();
            }
        }

        //
        // Where Cosmix's own installer leaves things: the uninstaller entry, the Start
        // Menu shortcut, the desktop icon and the optional startup one. Runs only once the
        // files are all in place, so none of it exists for a setup that doesn't finish.
        //
        private void Integrate(Job job, Manifest manifest, Choices choices)
        {
            string exe = Path.Combine(Dir, "Cosmix.exe");

            Installation.CopySetupInto(Dir);
            // The state file is read again here, so the registered size counts the components just
            // written and nothing else.
            Installation.Register(Dir, manifest.Version, manifest.Components.Where(c =>
                InstallState.Read(Dir)?.Components.ContainsKey(c.Id) == true).Sum(c => c.InstalledSize));

            Shortcuts.Place(Shortcuts.StartMenu, exe);

            // The desktop and startup choices are applied only by a fresh install that was given
            // choices.
            if (job == Job.Install && choices != null)
            {
                if (choices.Desktop) Shortcuts.Place(Shortcuts.Desktop, exe);
                else Shortcuts.RemoveIfInto(Shortcuts.Desktop, Dir);

                if (choices.Startup) Installation.SetStartup(exe);
                else Installation.ClearStartup(Dir);

                Installation.HandOver(choices);
            }
            else if (Shortcuts.PointsInto(Shortcuts.Desktop, Dir))
            {
                // An update leaves the desktop icon alone, except where it already points
                // into this folder.
                Shortcuts.Place(Shortcuts.Desktop, exe);
            }
        }

        //
        // ------------------------------------------------------------------
        // Uninstalling
        // ------------------------------------------------------------------
        //

        public async Task Uninstall(bool removeData, CancellationToken cancel)
        {
            // Only a folder recognised as a Cosmix install is emptied. Anything else stops before
            // a file is touched.
            if (Installation.KindOf(Dir) == Installation.Kind.Other || Installation.KindOf(Dir) == Installation.Kind.None)
                throw new SetupException("This folder doesn't look like a Cosmix install.",
                    "Nothing was removed.", Dir);

            //
            // Anything still open has to close or the folder can't be removed.
            //
            await CloseCosmix(cancel).ConfigureAwait(false);

            Send(new Report { Stage = Stage.Preparing, Part = "Removing shortcuts", CanCancel = false });
            Shortcuts.RemoveIfInto(Shortcuts.Desktop, Dir);
            Shortcuts.RemoveIfInto(Shortcuts.StartMenu, Dir);
            Installation.ClearStartup(Dir);
            Installation.Unregister(Dir);

            string self = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);

            // Setup's own file is skipped, because a running executable can't be deleted.
            List<string> files = Directory.EnumerateFiles(Dir, "*", SearchOption.AllDirectories)
                .Where(f => !string.Equals(f, self, StringComparison.OrdinalIgnoreCase))
                .ToList();

            for (int i = 0; i < files.Count; i++)
            {
                try
                {
                    // Clears read-only and other attributes that would make File.Delete fail.
                    File.SetAttributes(files[i], FileAttributes.Normal);
                    Files.Retry(() => File.Delete(files[i]));
                }
                catch { }

                // A report every 50 files, the first one included. Removing files fills up to 90%
                // of the bar.
                if (i % 50 == 0)
                    Send(new Report
                    {
                        Stage = Stage.Installing,
                        Part = "Removing files",
                        Fraction = (i + 1) / (double)files.Count * 0.9,
                        CanCancel = false
                    });
            }

            if (removeData)
            {
                Send(new Report { Stage = Stage.Finishing, Part = "Removing your Cosmix data", Fraction = 0.95, CanCancel = false });
                Files.DeleteTree(Installation.DataDir);
            }

            Send(new Report { Stage = Stage.Finishing, Fraction = 1, CanCancel = false });

            //
            // When Setup is running from inside the folder its own file can't be removed,
            // so the folder itself is left; otherwise it goes.
            //
            if (!self.StartsWith(Dir + "\\", StringComparison.OrdinalIgnoreCase))
                Files.DeleteTree(Dir);
        }

        //
        // ----- protocol output ----------------------------------------------
        //
        // One line of JSON per report, for whatever is reading Setup's output.
        //
        public static string ReportLine(Report report)
        {
            return Json.Line(new Dictionary<string, object>
            {
                ["stage"] = report.Stage.ToString().ToLowerInvariant(),
                ["part"] = report.Part,
                ["done"] = report.Done,
                ["total"] = report.Total,
                ["fraction"] = Math.Round(report.Fraction, 4),
                ["notice"] = report.Notice,
                ["retryIn"] = report.RetryIn
            });
        }
    }
}
