/*
 * Drives Engine directly on folders made from one release, 1.0.0, with required core and player,
 * optional German and French in a languages group, and an optional visualizer. The tests cover how
 * a plan is chosen for a new install and for repair, which recorded parts count as damaged,
 * refusing to uninstall a folder that isn't an install, how a folder holding only setup's own
 * files is judged, and what a cancelled install leaves behind. CancelInstall points Release.Server
 * at a free port, so the install there can't download anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace CosmixSetup.Tests
{
    // What Engine does as the window uses it, without a download server.
    public sealed class EngineTests : IDisposable
    {
        private readonly Releases releases = new Releases();
        private readonly Manifest manifest;

        public EngineTests()
        {
            releases.Add("1.0.0",
                "core,Cosmix,true,\nplayer,Player,true,\nlang-de,German,false,languages\n"
                + "lang-fr,French,false,languages\nvisualizer,Visualizer,false,\n",
                new Dictionary<string, string>
                {
                    ["core/Cosmix.exe"] = "the app",
                    ["player/player.dll"] = "the player",
                    ["lang-de/de.pak"] = "Deutsch",
                    ["lang-fr/fr.pak"] = "Francais",
                    ["visualizer/visualizer.dll"] = "the visualizer"
                });
            manifest = releases.Manifest("1.0.0");
        }

        public void Dispose()
        {
            releases.Dispose();
        }

        /// <summary>
        /// Ids keep the given order, so the asserts below check the plan's order as well.
        /// </summary>
        private static string[] Ids(IEnumerable<Component> components)
        {
            return components.Select(c => c.Id).ToArray();
        }

        [Fact]
        public void InstallPlanTakesRequiredPartsAndTheWholeGroupOfAPartAskedFor()
        {
            // Asking for lang-de alone brings in lang-fr too, as both are in the languages group;
            // the visualizer, optional and not asked for, stays out.
            Plan plan = new Engine(releases.Dir("new")).MakePlan(manifest, new[] { "lang-de" }, false, CancellationToken.None);

            Assert.Equal(new[] { "core", "player", "lang-de", "lang-fr" }, Ids(plan.Wanted));
            // On a new folder everything wanted is fetched and nothing is adopted.
            Assert.Equal(Ids(plan.Wanted), Ids(plan.Fetch));
            Assert.Empty(plan.Adopt);
            // FetchSize is the sum of the archive sizes of the parts to fetch.
            Assert.Equal(plan.Fetch.Sum(c => c.Archive.Size), plan.FetchSize);
        }

        [Fact]
        public void RepairFetchesWhatChangedLeavesWhatMatchesAndAdoptsAnUnrecordedCopy()
        {
            string dir = releases.Install("1.0.0", releases.Dir("installed"), "core", "player", "visualizer");
            File.WriteAllText(Path.Combine(dir, "Cosmix.exe"), "the ap?"); // same size, other bytes
            // The release is built again under the same version, with a new player.
            File.WriteAllText(Path.Combine(releases.Folders, "1.0.0", "player", "player.dll"), "the new player");
            Manifest rebuilt = releases.Manifest("1.0.0");

            // Repair fetches core, whose Cosmix.exe has the right size but other bytes, and
            // player, whose release content changed; visualizer still matches and is left as it
            // is.
            Plan repair = new Engine(dir).MakePlan(rebuilt, null, true, CancellationToken.None);
            Assert.Equal(new[] { "core", "player" }, Ids(repair.Fetch));
            Assert.Empty(repair.Adopt);

            // A folder holding core's and visualizer's files without an install: the matching
            // parts are adopted, and player, required but absent, is fetched.
            string copied = releases.Dir("copied");
            releases.CopyFiles("1.0.0", "core", copied);
            releases.CopyFiles("1.0.0", "visualizer", copied);
            Plan adopt = new Engine(copied).MakePlan(rebuilt, null, true, CancellationToken.None);
            Assert.Equal(new[] { "core", "visualizer" }, Ids(adopt.Adopt));
            Assert.Equal(new[] { "player" }, Ids(adopt.Fetch));
        }

        [Fact]
        public void DamageCheckNamesARecordedComponentThatLostAFile()
        {
            string dir = releases.Install("1.0.0", releases.Dir("installed"), "core", "player");
            File.Delete(Path.Combine(dir, "player.dll"));
            File.Delete(Path.Combine(dir, "de.pak")); // never installed, so not damage

            // Only player counts: it was recorded as installed and lost its file.
            Assert.Equal(new[] { "player" }, Ids(new Engine(dir).Damaged(manifest)));
        }

        [Fact]
        public async Task UninstallRefusesAForeignFolderAndEmptiesAnInstall()
        {
            string foreign = releases.Dir("documents");
            Directory.CreateDirectory(foreign);
            File.WriteAllText(Path.Combine(foreign, "letter.txt"), "mine");
            // A folder with a user's file and no install is refused, and the file is still there
            // afterwards.
            SetupException refused = await Assert.ThrowsAsync<SetupException>(
                () => new Engine(foreign).Uninstall(false, CancellationToken.None));
            Assert.Equal("Nothing was removed.", refused.Hint);
            Assert.True(File.Exists(Path.Combine(foreign, "letter.txt")));

            string dir = releases.Install("1.0.0", releases.Dir("installed"), "core", "player");
            // After Register, Find must give back the same folder in Normalize's form.
            Installation.Register(dir, "1.0.0", 100);
            Assert.Equal(Installation.Normalize(dir), Installation.Find());

            await new Engine(dir).Uninstall(false, CancellationToken.None);

            Assert.False(Directory.Exists(dir));
            // The uninstall entry under the current user's registry must be gone along with the
            // folder.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Cosmix"));
        }

        [Fact]
        public void AFolderHoldingOnlySetupsOwnWorkingFilesIsFreeButNotOneWithTheUsersFiles()
        {
            // A .part file under .cosmix-downloads and a Cosmix Setup.exe are setup's own files,
            // so the folder still counts as Kind.None; one notes.txt makes it Kind.Other.
            string dir = releases.Dir("stopped");
            Directory.CreateDirectory(Path.Combine(dir, ".cosmix-downloads"));
            File.WriteAllText(Path.Combine(dir, ".cosmix-downloads", "core.zip.part"), "half");
            File.WriteAllText(Path.Combine(dir, "Cosmix Setup.exe"), "setup");
            Assert.Equal(Installation.Kind.None, Installation.KindOf(dir));

            File.WriteAllText(Path.Combine(dir, "notes.txt"), "mine");
            Assert.Equal(Installation.Kind.Other, Installation.KindOf(dir));
        }

        // Cancelled while the download waits to retry, as the window's Cancel does it.
        private async Task CancelInstall(Engine engine)
        {
            // With no server behind this port the download fails and the engine waits to retry;
            // the first report carrying a notice cancels the token.
            Release.Server = "http://127.0.0.1:" + Releases.FreePort() + "/";
            CancellationTokenSource cancel = new CancellationTokenSource();
            engine.OnReport = report => { if (report.Notice != null) cancel.Cancel(); };
            Plan plan = engine.MakePlan(manifest, null, false, cancel.Token);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => engine.Run(Job.Install, plan, new Choices(), cancel.Token));
            // The caller's checks come after Discard, so they see the folder as Discard leaves it.
            engine.Discard();
        }

        [Fact]
        public async Task CancellingRemovesTheFolderSetupMadeButNeverOneWithTheUsersFiles()
        {
            string made = releases.Dir("made");
            await CancelInstall(new Engine(made));
            // A folder the install created is gone after cancelling.
            Assert.False(Directory.Exists(made));

            string existing = releases.Dir("existing");
            Directory.CreateDirectory(existing);
            File.WriteAllText(Path.Combine(existing, "notes.txt"), "mine");
            await CancelInstall(new Engine(existing));
            // A folder that held notes.txt beforehand keeps it, and nothing else is left in it.
            Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(existing).Select(Path.GetFileName));
        }
    }
}
