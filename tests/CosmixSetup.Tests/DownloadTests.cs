/*
 * Tests the download side of setup against a local server, which the constructor fills with two
 * releases, 1.9.0 and 1.10.0, and starts; Dispose stops it. The tests check that the newest
 * manifest is found and that a manifest fetched under another version is refused, that a
 * half-written .part file is resumed and a file with the wrong hash is deleted, that an update
 * fetches only archives whose content changed and that applying checks they are still there, and
 * that a missing archive fails at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CosmixSetup.Tests
{
    // The jobs that read from the download server, against the stand-in.
    public sealed class DownloadTests : IDisposable
    {
        private readonly Releases releases = new Releases();

        public DownloadTests()
        {
            // Large enough that an archive takes more than one read to download.
            string music = string.Concat(Enumerable.Range(0, 10000).Select(_ => Guid.NewGuid().ToString("N")));
            // Player is identical in both releases and only core changes, which the update test
            // relies on when it expects core.zip alone.
            releases.Add("1.9.0", "core,Cosmix,true,\nplayer,Player,true,\n", new Dictionary<string, string>
            {
                ["core/Cosmix.exe"] = "the app, 1.9",
                ["player/player.dll"] = "the player"
            });
            releases.Add("1.10.0", "core,Cosmix,true,\nplayer,Player,true,\n", new Dictionary<string, string>
            {
                ["core/Cosmix.exe"] = "the app, 1.10",
                ["core/sounds.dat"] = music,
                ["player/player.dll"] = "the player"
            });
            releases.Serve();
        }

        public void Dispose()
        {
            releases.Dispose();
        }

        [Fact]
        public async Task UpdateCheckFindsTheNewestAndRepairGetsTheInstalledVersionsList()
        {
            Manifest latest = await Download.Latest(CancellationToken.None);
            Assert.Equal("1.10.0", latest.Version);
            // Compared number by number, 1.10.0 is newer than 1.9.0, though as plain strings
            // "1.10.0" sorts before "1.9.0".
            Assert.True(Release.Compare(latest.Version, "1.9.0") > 0);

            Manifest installed = await Download.Manifest(Release.ManifestUrl("1.9.0"), "1.9.0", CancellationToken.None);
            // The manifest's size is the file's byte count: "the app, 1.9" is 12 ASCII characters,
            // so 12 bytes.
            Assert.Equal("the app, 1.9".Length, installed.Components[0].Files[0].Size);

            // Asking for 1.9.0's manifest while expecting 1.10.0 must throw, so a manifest whose
            // version differs from the one asked for is refused.
            await Assert.ThrowsAsync<SetupException>(
                () => Download.Manifest(Release.ManifestUrl("1.9.0"), "1.10.0", CancellationToken.None));
        }

        [Fact]
        public async Task ABrokenOffDownloadIsResumedAndADamagedOneRefused()
        {
            Asset archive = releases.Manifest("1.10.0").Components[0].Archive;
            // The archive is rebuilt from the same folders; its entries carry each file's own
            // time, so the bytes match what the server sends.
            byte[] whole = DownloadServer.Server.Build(releases.Folders)[archive.Url];
            string target = releases.Dir("core.zip");
            Directory.CreateDirectory(releases.Root);
            // Half the archive saved as a .part file stands for a download broken off midway.
            File.WriteAllBytes(target + ".part", whole.Take(whole.Length / 2).ToArray());

            List<long> progress = new List<long>();
            await Download.File(archive, target, progress.Add, CancellationToken.None);

            // The first progress report is the length already on disk, so the download went on
            // from the .part file instead of from 0: for a 1000-byte archive, 500 first and 1000
            // last.
            Assert.Equal(whole.Length / 2, progress[0]);
            Assert.Equal(whole.Length, progress.Last());
            Assert.True(Download.Have(archive, target));
            // Once the finished file is in place under its own name, the .part file is gone.
            Assert.False(File.Exists(target + ".part"));

            // Same url and size but a SHA256 other than the archive's, so the check after the
            // download fails.
            Asset damaged = new Asset { Url = archive.Url, Size = archive.Size, Sha256 = new string('0', 64) };
            string other = releases.Dir("other.zip");
            await Assert.ThrowsAsync<SetupException>(() => Download.File(damaged, other, _ => { }, CancellationToken.None));
            // A refused download leaves neither the target nor its .part file behind.
            Assert.False(File.Exists(other));
            Assert.False(File.Exists(other + ".part"));
        }

        [Fact]
        public async Task UpdateDownloadFetchesOnlyChangedPartsAndApplyRequiresThem()
        {
            // 1.9.0 is installed with both parts; against 1.10.0, core changed (a new Cosmix.exe
            // and an added sounds.dat) while player's file is the same.
            string dir = releases.Install("1.9.0", releases.Dir("installed"), "core", "player");
            Manifest latest = releases.Manifest("1.10.0");
            Engine engine = new Engine(dir);
            Plan plan = engine.MakePlan(latest, null, false, CancellationToken.None);
            List<Report> reports = new List<Report>();
            // Reports are collected only after the plan is made, so the list holds the download's
            // progress alone.
            engine.OnReport = reports.Add;

            await engine.DownloadUpdate(plan, CancellationToken.None);

            string downloads = Path.Combine(dir, ".cosmix-downloads");
            // Only core.zip is fetched, since player's content didn't change.
            Assert.Equal(new[] { "core.zip" }, Directory.GetFiles(downloads).Select(Path.GetFileName));
            // The last report counts all the planned bytes and a fraction of 1.
            Assert.Equal(plan.FetchSize, reports.Last().Done);
            Assert.Equal(1, reports.Last().Fraction);

            // --apply-update runs in a new process, with an engine of its own.
            new Engine(dir).RequireDownloaded(plan);
            // With the staged archive deleted, the check must throw, so an apply can't start on an
            // incomplete download.
            File.Delete(Path.Combine(downloads, "core.zip"));
            Assert.Throws<SetupException>(() => new Engine(dir).RequireDownloaded(plan));
        }

        [Fact]
        public async Task AnArchiveTheServerDoesNotHaveFailsTheDownloadWithoutRetrying()
        {
            Manifest latest = releases.Manifest("1.10.0");
            // A url the server has no file for, so it answers 404.
            latest.Components[0].Archive.Url = "1.10.0/gone.zip";
            Engine engine = new Engine(releases.Dir("new"));
            Plan plan = engine.MakePlan(latest, null, false, CancellationToken.None);

            Stopwatch clock = Stopwatch.StartNew();
            SetupException failed = await Assert.ThrowsAsync<SetupException>(
                () => engine.DownloadUpdate(plan, CancellationToken.None));
            Assert.Equal("Could not download Cosmix.", failed.Title);
            // Under two seconds shows that the 404 ended the download at once, without waiting to
            // retry.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(2));
        }
    }
}
