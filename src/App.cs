using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace CosmixSetup
{
    //
    // The start: one copy at a time, then the window - or, for the commands that run behind
    // Cosmix, no window at all.
    //
    internal static class App
    {
        private static string[] args = new string[0];
        private static Mutex instance;

        [STAThread]
        public static int Main(string[] args)
        {
            App.args = args;
            Release.Server = ArgAfter(args, "--server") ?? Release.Server;

            Mutex mutex = new Mutex(true, "Cosmix Setup", out bool first);
            if (!first)
            {
                mutex.Dispose();
                return 1; // another copy is already at work
            }
            instance = mutex;

            try
            {
                // The commands without a window branch off here, before anything loads WPF.
                if (args.Contains("--download-update") || args.Contains("--add"))
                    return Quiet(args);
                return Window(args);
            }
            finally
            {
                ReleaseLock();
            }
        }

        //
        // Its own method, so that the window's types are only loaded when a window is shown.
        //
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Window(string[] args)
        {
            Application application = new Application();
            application.Resources = (ResourceDictionary)Application.LoadComponent(
                new Uri("/Cosmix Setup;component/Theme.xaml", UriKind.Relative));
            return application.Run(new MainWindow(args));
        }

        //
        // What a running Cosmix asks for behind its own window: an update downloaded and
        // staged for --apply-update, or optional parts added. Each report is one line of
        // JSON on standard output; a failure is one line more, and exit code 1.
        //
        private static int Quiet(string[] args)
        {
            string dir = Installation.Normalize(ArgAfter(args, "--dir")
                ?? Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
            Engine engine = new Engine(dir) { OnReport = report => Console.WriteLine(Engine.ReportLine(report)) };
            CancellationToken cancel = CancellationToken.None;
            try
            {
                if (Installation.KindOf(dir) != Installation.Kind.Cosmix)
                    throw new SetupException("Cosmix isn't installed here.", "Nothing was changed.", dir, false);
                string version = Installation.VersionIn(dir);

                if (args.Contains("--download-update"))
                {
                    Manifest latest = Download.Latest(cancel).GetAwaiter().GetResult();
                    if (Release.Compare(latest.Version, version) <= 0) return 0;

                    Plan update = engine.MakePlan(latest, null, false, cancel);
                    engine.DownloadUpdate(update, cancel).GetAwaiter().GetResult();
                    // The setup Cosmix runs with --apply-update.
                    string setup = Path.Combine(engine.UpdateDir, "Cosmix Setup.exe");
                    Directory.CreateDirectory(engine.UpdateDir);
                    if (!Download.Have(latest.Setup, setup))
                        Download.File(latest.Setup, setup, _ => { }, cancel).GetAwaiter().GetResult();
                    StagedUpdate.Write(dir, latest);
                    return 0;
                }

                // The parts come from the installed release, as a repair takes it.
                Manifest manifest = InstallState.ReadManifest(dir);
                if (manifest == null || manifest.Version != version)
                    manifest = Download.Manifest(Release.ManifestUrl(version), version, cancel).GetAwaiter().GetResult();
                Plan plan = engine.MakePlan(manifest, ArgAfter(args, "--add").Split(','), false, cancel);
                engine.Run(Job.Add, plan, null, cancel).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception caught)
            {
                SetupException problem = caught as SetupException;
                Console.WriteLine(Json.Line(new Dictionary<string, object>
                {
                    ["error"] = problem?.Title ?? caught.Message,
                    ["hint"] = problem?.Hint,
                    ["details"] = problem?.Details ?? caught.ToString()
                }));
                return 1;
            }
        }

        // The value after "flag", or null.
        public static string ArgAfter(string[] args, string flag)
        {
            int at = Array.IndexOf(args, flag);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        // What points this setup at another download server, for the setup it starts next.
        public static string TestArgs()
        {
            string server = ArgAfter(args, "--server");
            return server != null ? "--server " + server : "";
        }

        // Lets the setup started next take the lock instead of leaving as a second copy.
        public static void ReleaseLock()
        {
            if (instance == null) return;
            instance.ReleaseMutex();
            instance.Dispose();
            instance = null;
        }
    }
}
