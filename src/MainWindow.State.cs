using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CosmixSetup
{
    partial class MainWindow
    {
        /// <summary>
        /// Pick the first screen from the command line and from what Cosmix
        /// already has on this PC.
        /// </summary>
        private void Start()
        {
            // The apply flow reads its folder from --dir and skips the installed-copy lookup
            // entirely.
            if (Has("--apply-update"))
            {
                StartApply();
                return;
            }

            installedDir = Installation.Find();
            string here = Path.GetDirectoryName(Self)!;
            if (installedDir is null
                && File.Exists(Path.Combine(here, "Cosmix.exe"))
                && Installation.KindOf(here) == Installation.Kind.Cosmix)
            {
                // Run from inside a Cosmix folder the lookup didn't find:
                // that folder is the installed one.
                installedDir = Path.GetFullPath(here).TrimEnd('\\');
            }

            if (installedDir is not null)
            {
                installedVersion = Installation.VersionIn(installedDir);
                dir = installedDir;
            }

            // Uninstall is handled before the "nothing installed" check, so a missing install
            // shows a message rather than the install screen.
            if (Has("--uninstall"))
            {
                // Run again from the uninstall copy by now.
                if (installedDir is not null && Has("--confirmed"))
                {
                    // "remove the data" was answered in the copy before this one.
                    RemoveDataCheck.IsChecked = Has("--remove-data");
                    StartUninstall();
                }
                else if (installedDir is not null)
                {
                    ShowUninstall();
                }
                else
                {
                    // Nothing installed, so there is nothing to remove.
                    ShowMessage("Cosmix isn't installed", "There's nothing to remove.", Mark.None,
                                ("Close", Close));
                }
                return;
            }

            // Nothing installed: install.
            if (installedDir is null)
            {
                ShowChoose();
                return;
            }

            // Repair and update need an install; they are only reached once installedDir is known.
            if (Has("--repair"))
            {
                StartRepair();
                return;
            }

            if (Has("--update"))
            {
                _ = UpdateToLatest();
                return;
            }

            _ = ShowHome();
        }

        /// <summary>
        /// Cosmix is already there: say so, and offer what there is to do,
        /// with the update check running behind it rather than in front of it.
        /// </summary>
        private async Task ShowHome()
        {
            ShowMessage("Cosmix " + installedVersion + " is installed",
                        "In " + installedDir,
                        Mark.None,
                        ("Open Cosmix", OpenAndClose), ("Repair", StartRepair), ("Uninstall", ShowUninstall));

            Note("Checking for updates");
            // Each await is checked against this, so a late result does not replace a screen the
            // user already moved to.
            int here = screen;
            try
            {
                var saved = InstallState.ReadManifest(installedDir);
                // With no saved manifest the damage check is skipped and the update check runs.
                var damaged = saved is null
                    ? new System.Collections.Generic.List<Component>()
                    : await Task.Run(() => new Engine(installedDir!).Damaged(saved));
                if (screen != here) return;

                // Damaged files come before updates: the message offers Repair and no update check
                // runs.
                if (damaged.Count > 0)
                {
                    ShowMessage("Some Cosmix files are missing or damaged",
                                string.Join(", ", damaged.Select(c => c.Name)) + ". Repair downloads them again.",
                                Mark.Warn, ("Repair", StartRepair), ("Open Cosmix", OpenAndClose), ("Uninstall", ShowUninstall));
                    return;
                }

                var latest = await Download.Latest(CancellationToken.None);
                if (screen != here) return;

                // An equal or older published version counts as up to date.
                if (Release.Compare(latest.Version, installedVersion!) <= 0)
                {
                    ShowInstalled(upToDate: true);
                    return;
                }

                ShowMessage("Cosmix " + latest.Version + " is out",
                            "You have " + installedVersion + ". Update here, or in Cosmix under Settings.",
                            Mark.None,
                            ("Update Cosmix", () => _ = UpdateToLatest()),
                            ("Open Cosmix", OpenAndClose),
                            ("Uninstall", ShowUninstall),
                            ("Repair", StartRepair));

                // Showing the update message moved the screen counter on, so the plan is checked
                // against the new screen.
                here = screen;
                var plan = await Task.Run(() => new Engine(installedDir!)
                    .MakePlan(latest, null, false, CancellationToken.None));
                if (screen != here) return;

                Note(plan.Fetch.Count == 0
                    ? "Nothing new to download"
                    : "Downloads " + Files.Size(plan.FetchSize) + ": "
                      + string.Join(", ", plan.Fetch.Select(c => c.Name)));
            }
            catch (Exception caught) when (Download.IsTransient(caught) || caught is TaskCanceledException
                                               || caught is SetupException || caught is UnauthorizedAccessException)
            {
                if (screen == here) Note("Couldn't check for updates right now.", warn: true);
            }
        }

        /// <summary>
        /// Start Cosmix again now the files are in place, if this copy was
        /// run with --relaunch; only once.
        /// </summary>
        private void Relaunch()
        {
            if (relaunched || !Has("--relaunch")) return;
            relaunched = true;
            // A failed launch is ignored; the update result is already written by then.
            try { Processes.Launch(dir, App.ArgAfter(args, "--args") ?? ""); }
            catch { }
        }
    }
}
