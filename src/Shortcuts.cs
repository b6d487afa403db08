/*
 * Creates and reads .lnk shortcut files through the shell's link COM object. NewLink makes a fresh
 * object; Place sets its target and working folder and saves it through IPersistFile; PointsInto
 * loads an existing file into one and reads its target back. RemoveIfInto builds on PointsInto and
 * deletes a link only when Installation.Into places its target inside the given folder. StartMenu
 * and Desktop give the two link paths, both named Cosmix.lnk, in the current user's Programs and
 * desktop folders.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace CosmixSetup
{
    //
    // The Start Menu and desktop shortcuts, made and read through the Windows shell's own
    // link object, so they are the same .lnk files Explorer makes.
    //
    internal static class Shortcuts
    {
        public static string StartMenu
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Cosmix.lnk"); }
        }

        public static string Desktop
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Cosmix.lnk"); }
        }

        public static void Place(string link, string exe)
        {
            IShellLinkW shell = NewLink();
            shell.SetPath(exe);
            // The working folder is the exe's own folder, so Cosmix started from the shortcut runs
            // with its install folder as the current directory.
            shell.SetWorkingDirectory(Path.GetDirectoryName(exe));
            // Creates the link's folder first, so Save has a folder to write the file into.
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            ((IPersistFile)shell).Save(link, true);
        }

        // A missing link points nowhere.
        public static bool PointsInto(string link, string dir)
        {
            if (!File.Exists(link)) return false;
            IShellLinkW shell = NewLink();
            ((IPersistFile)shell).Load(link, 0);
            // A buffer of 260 characters, the usual Windows path limit, for GetPath to fill with
            // the link's target.
            StringBuilder target = new StringBuilder(260);
            // IntPtr.Zero asks for no find data about the target; only the path text in the buffer
            // is used.
            shell.GetPath(target, target.Capacity, IntPtr.Zero, 0);
            return Installation.Into(target.ToString(), dir);
        }

        // A shortcut to another copy of Cosmix stays.
        public static void RemoveIfInto(string link, string dir)
        {
            // A missing file gives false from PointsInto, so Delete is reached only for an
            // existing link whose target was read and found inside dir.
            if (PointsInto(link, dir)) File.Delete(link);
        }

        private static IShellLinkW NewLink()
        {
            // Makes the shell link object from its class id; the cast works because that object
            // implements IShellLinkW.
            return (IShellLinkW)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046")));
        }

        // The shell's IShellLinkW, in its order; only the calls Setup makes are spelled out.
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr data, uint flags);
            /// <summary>
            /// The placeholders hold each method's slot: COM calls go by position in the interface,
            /// so dropping or reordering one would send SetPath or GetPath to a different method.
            /// </summary>
            void GetIDList();
            void SetIDList();
            void GetDescription();
            void SetDescription();
            void GetWorkingDirectory();
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments();
            void SetArguments();
            void GetHotkey();
            void SetHotkey();
            void GetShowCmd();
            void SetShowCmd();
            void GetIconLocation();
            void SetIconLocation();
            void SetRelativePath();
            void Resolve();
            /// <summary>
            /// SetPath sits after Resolve, in the slot it has in the shell's interface, not beside
            /// GetPath.
            /// </summary>
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
