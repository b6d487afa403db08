using System;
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

            instance = new Mutex(true, "Cosmix Setup", out bool first);
            if (!first)
            {
                instance.Dispose();
                instance = null;
                return 1; // another copy is already at work
            }

            try
            {
                // The commands without a window branch off here, before anything loads WPF.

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
