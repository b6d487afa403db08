using System;
using System.Windows.Forms;

namespace CosmixSetup
{
    // The Windows folder dialog, over the setup window.
    internal static class FolderPicker
    {
        // The folder chosen, or null when the dialog was closed.
        public static string Pick(IntPtr owner, string start)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = start, ShowNewFolderButton = true })
                return dialog.ShowDialog(new Window(owner)) == DialogResult.OK ? dialog.SelectedPath : null;
        }

        private sealed class Window : IWin32Window
        {
            public Window(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }
    }
}
