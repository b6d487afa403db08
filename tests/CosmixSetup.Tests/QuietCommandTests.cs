/*
 * Runs App.Main in-process with Console.Out redirected, always adding --server with the address
 * the constructor got from Serve. The two releases, 1.0.0 and 1.1.0, differ only in core's
 * Cosmix.exe, and both have an optional visualizer. The tests check the exit code and the printed
 * lines: --download-update stages 1.1.0 for a 1.0.0 install and nothing for a 1.1.0 one, and --add
 * adopts a visualizer copied into the folder, or prints an error and returns 1 where nothing is
 * installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CosmixSetup.Tests
{
    // --download-update and --add, run through App.Main as Cosmix starts them.
    public sealed class QuietCommandTests : IDisposable
    {
        private readonly Releases releases = new Releases();
        private readonly string server;

        public QuietCommandTests()
        {
            releases.Add("1.0.0", "core,Cosmix,true,\nvisualizer,Visualizer,false,\n", new Dictionary<string, string>
            {
                ["core/Cosmix.exe"] = "the app, 1.0",
                ["visualizer/visualizer.dll"] = "the visualizer"
            });
            releases.Add("1.1.0", "core,Cosmix,true,\nvisualizer,Visualizer,false,\n", new Dictionary<string, string>
            {
                ["core/Cosmix.exe"] = "the app, 1.1",
                ["visualizer/visualizer.dll"] = "the visualizer"
            });
            server = releases.Serve();
        }

        public void Dispose()
        {
            releases.Dispose();
        }

        // The exit code and the lines printed.
        private (int Code, string[] Lines) Run(params string[] args)
        {
            TextWriter before = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                int code = App.Main(args.Concat(new[] { "--server", server }).ToArray());
                // Split on \n with empty entries dropped, so a trailing newline adds no empty
                // line; any \r stays at the end of a line, which the StartsWith checks allow.
                return (code, output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
            finally
            {
                // Console.Out is put back in finally, so a Main that throws doesn't leave later
                // tests writing into this StringWriter.
                Console.SetOut(before);
            }
        }

        [Fact]
        public void DownloadUpdateStagesTheNewerReleaseAndNothingWhenUpToDate()
        {
            string dir = releases.Install("1.0.0", releases.Dir("installed"), "core");

            var (code, lines) = Run("--download-update", "--dir", dir);

            Assert.Equal(0, code);
            Assert.NotEmpty(lines);
            // Every printed line must be a JSON object whose first key is stage.
            Assert.All(lines, line => Assert.StartsWith("{\"stage\":", line));
            Assert.Equal("1.1.0", StagedUpdate.Read(dir).Version);
            Assert.True(File.Exists(Path.Combine(dir, ".cosmix-downloads", "core.zip")));
            // The staged setup in .cosmix-update is the 1.1.0 release's, whose content is "setup
            // 1.1.0".
            Assert.Equal("setup 1.1.0", File.ReadAllText(Path.Combine(dir, ".cosmix-update", "Cosmix Setup.exe")));

            string current = releases.Install("1.1.0", releases.Dir("current"), "core");
            // Already on 1.1.0: exit code 0 and nothing staged, so Read gives null.
            Assert.Equal(0, Run("--download-update", "--dir", current).Code);
            Assert.Null(StagedUpdate.Read(current));
        }

        [Fact]
        public void AddAdoptsAnOptionalPartAlreadyInTheFolderAndKeepsTheRest()
        {
            string dir = releases.Install("1.0.0", releases.Dir("installed"), "core");
            // Core's recorded hash before --add, to show that adding leaves it unchanged.
            string core = InstallState.Read(dir).Components["core"];
            releases.CopyFiles("1.0.0", "visualizer", dir);

            Assert.Equal(0, Run("--add", "visualizer", "--dir", dir).Code);

            InstallState state = InstallState.Read(dir);
            Assert.Equal("1.0.0", state.Version);
            Assert.Equal(core, state.Components["core"]);
            // The visualizer is recorded with the manifest's content hash; Components[1] is the
            // visualizer because it is the second line of components.txt.
            Assert.Equal(releases.Manifest("1.0.0").Components[1].ContentHash, state.Components["visualizer"]);
        }

        [Fact]
        public void AddOnAFolderWithNoInstallPrintsTheErrorAndFails()
        {
            var (code, lines) = Run("--add", "visualizer", "--dir", releases.Dir("empty"));

            Assert.Equal(1, code);
            // The error goes to standard output as a single JSON line that starts with the error
            // text.
            Assert.StartsWith("{\"error\":\"Cosmix isn't installed here.\"", Assert.Single(lines));
        }
    }
}
