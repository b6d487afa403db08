/*
 * Drives the jobs that change Cosmix on disk: applying an update Cosmix staged, installing into a
 * chosen folder, updating or repairing the installed copy, and uninstalling. Each job runs in the
 * same order. It sets manifest, job and dir, then builds or reuses an Engine whose reports go into
 * pending and whose close-Cosmix question goes to AskToCloseCosmix. It then shows the progress
 * screen, creates a new CancellationTokenSource, sets busy, and runs the engine work on a
 * thread-pool task. Afterwards Idle runs first, and closeWhenIdle decides whether the window
 * closes or shows an outcome screen. When a newer Setup is published, the lock is released and
 * that executable is started before this window closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CosmixSetup
{
    partial class MainWindow
    {
        // ---------------------------------------------------------------
        // Opening it with Cosmix already installed.
        // ---------------------------------------------------------------

        /// <summary>
        /// Install an update Cosmix has already downloaded, then start Cosmix again.
        /// <para>If it fails, Cosmix stays as it was, and the outcome is written
        /// where Cosmix asked for it either way.</para>
        /// </summary>
        private async void StartApply()
        {
            // The folder comes from --dir when given, otherwise from the folder this executable
            // runs from. Both the staged update and the install state are read from that same
            // folder.
            dir = App.ArgAfter(args, "--dir") ?? Path.GetDirectoryName(Self);
            var staged = StagedUpdate.Read(dir);
            var state = InstallState.Read(dir);
            // May be null. It is handed to WriteResult unchanged on success and on failure alike.
            string? result = App.ArgAfter(args, "--result");

            // There is nothing to apply when either record is missing or the staged version is not
            // newer (Compare <= 0, e.g. equal versions). The staged record is cleared, and Cosmix
            // is started again if --relaunch was given, before the window closes.
            if (staged is null || state is null || Release.Compare(staged.Version, state.Version) <= 0)
            {
                StagedUpdate.Clear(dir);
                Relaunch();
                Close();
                return;
            }
            manifest = staged.Manifest;
            job = Job.Update;
            removing = false;

            // Reports are stored in the volatile pending field from the background thread rather
            // than written to controls; the ticker started by ShowProgress shows them on the UI
            // thread.
            engine = new Engine(dir) { OnReport = report => pending = report, AskToCloseCosmix = AskToCloseCosmix };
            ShowProgress("Updating Cosmix", "Cosmix " + staged.Version, withSteps: true);
            // A new source for this job, so a cancel left on an earlier one can't stop it. busy
            // makes OnClosing cancel the job instead of closing the window.
            cancel = new CancellationTokenSource();
            busy = true;

            try
            {
                // The token is taken before the lambda, so the task keeps this job's source even
                // if cancel is replaced later.
                var token = cancel.Token;
                await Task.Run(() =>
                {
                    // The third argument is false here; StartJob passes true only for Job.Repair.
                    var plan = engine.MakePlan(manifest, null, false, token);
                    engine.RequireDownloaded(plan);
                    return engine.Run(Job.Update, plan, null, token);
                });

                // Idle comes first so the close button works again and the ticker stops. Then the
                // staged record is cleared and success is written for the version just applied.
                Idle();
                StagedUpdate.Clear(dir);
                StagedUpdate.WriteResult(result, true, staged.Version, null);
                ShowMessage("Cosmix is ready",
                            "Updated to " + staged.Version + ". Opening Cosmix",
                            Mark.Ok);
                // A short pause, so the message can be read before Cosmix starts and the window
                // fades out.
                await Task.Delay(900);
                Relaunch();
                FadeOutAndClose();
            }
            catch (Exception caught)
            {
                Idle();
                engine.Discard();
                // A Cosmix this job closed starts again: here, or with --relaunch as the window
                // closes.
                if (!Has("--relaunch")) ReopenIfClosed();
                // The staged record is cleared after a failure too, as it is after success.
                StagedUpdate.Clear(dir);

                // A SetupException passes through as it is. A cancel becomes "The update was
                // stopped." with "cancelled" as its details, and anything else carries the full
                // exception text as details. Only the title reaches WriteResult.
                var problem = caught as SetupException
                    ?? (caught is OperationCanceledException
                        ? new SetupException("The update was stopped.",
                            "Cosmix stays as it was and downloads the update again later.", "cancelled", false)
                        : new SetupException("The update couldn't be installed.",
                            "Cosmix stays as it was and tries again later.", caught.ToString(), false));
                StagedUpdate.WriteResult(result, false, staged.Version, problem.Title);

                // Closing was asked for during the job, so the window closes without a message.
                // OnClosing then calls Relaunch, because this run has --apply-update.
                if (closeWhenIdle) { Close(); return; }
                ShowMessage(problem.Title, problem.Hint, Mark.Error,
                            ("Open Cosmix", Close), details: problem.Details);
            }
        }

        // ---------------------------------------------------------------
        // Installing.
        // ---------------------------------------------------------------

        private void ShowChoose()
        {
            SetHeader("Install Cosmix",
                      "Spotify, SoundCloud, Apple Music and your own files, in one library.", Mark.None);

            // These start as they are on this PC, so leaving them alone
            // changes nothing there.
            initial = new Choices
            {
                Startup = Installation.StartupOn(),
                Performance = Installation.PerformanceNow(),
            };
            // The startup switch and performance choice mirror initial. Desktop shortcut,
            // launch-after and the dark theme start on regardless. InstallClicked compares against
            // initial to tell which choices changed.
            StartupSwitch.IsChecked = initial.Startup;
            DesktopSwitch.IsChecked = true;
            LaunchSwitch.IsChecked = true;
            PerfAuto.IsChecked = initial.Performance == "auto";
            PerfLight.IsChecked = initial.Performance == "light";
            PerfFull.IsChecked = initial.Performance == "full";
            ThemeDark.IsChecked = true;
            // SetLocation also sets whether Install is enabled; it stays off until LoadManifest
            // has set manifest.
            SetLocation(dir);

            Show(ChoosePanel);
            InstallButton.Focus();
            // Not awaited. LoadManifest handles its own failures and enables Install once the
            // manifest arrives.
            _ = LoadManifest();
        }

        private void SetLocation(string path)
        {
            dir = path;
            LocationText.Text = path;
            LocationText.ToolTip = path;

            var kind = Installation.KindOf(path);
            // Every kind except Other counts as usable. For Other, a warning replaces the path
            // text, though dir still holds the path.
            locationOk = kind != Installation.Kind.Other;
            if (!locationOk)
            {
                LocationText.Text = "This folder has other files in it. Choose an empty one.";
                LocationText.Foreground = (Brush)FindResource("Danger");
            }
            else
            {
                LocationText.Foreground = (Brush)FindResource("TextFaint");
            }
            // Install needs both a usable folder and a loaded manifest; either one alone leaves it
            // off.
            InstallButton.IsEnabled = locationOk && manifest is not null;
        }

        private void ChangeLocationClicked(object sender, RoutedEventArgs e)
        {
            // The window handle parents the picker. A null result means nothing was picked, and
            // the current location stays.
            var picked = FolderPicker.Pick(new WindowInteropHelper(this).Handle, dir);
            if (picked is not null) SetLocation(Installation.Normalize(picked));
        }

        private void RetryManifestClicked(object sender, RoutedEventArgs e) => _ = LoadManifest();

        private async Task LoadManifest()
        {
            SizeText.Text = "Checking the Cosmix download server";
            SizeText.Foreground = (Brush)FindResource("TextDim");
            RetryManifestButton.Visibility = Visibility.Collapsed;
            // Install stays off while the server is checked, so it can't start with a stale or
            // missing manifest.
            InstallButton.IsEnabled = false;

            try
            {
                var latest = await Download.Latest(CancellationToken.None);

                // This copy is not the newest Cosmix Setup: fetch that one and
                // hand over to it rather than install with this one.
                if (!Release.IsCurrent(latest.Setup))
                {
                    SizeText.Text = "Getting the newest Cosmix Setup";
                    // The newer Setup is saved in the temp folder under a name that carries its
                    // version. The download is skipped when Download.Have reports that file as
                    // present.
                    string next = Path.Combine(Path.GetTempPath(), "CosmixSetup-" + latest.Version + ".exe");
                    if (!Download.Have(latest.Setup, next))
                        await Download.File(latest.Setup, next, _ => { }, CancellationToken.None);

                    // The lock is released before the newer copy starts, and this window closes.
                    // TestArgs is passed on to the new process.
                    App.ReleaseLock();
                    var newer = new ProcessStartInfo(next, App.TestArgs()) { UseShellExecute = false };
                    Process.Start(newer)?.Dispose();
                    Close();
                    return;
                }
                manifest = latest;
                // Only required components count. For example, required archives of 40 MB and 10
                // MB show "Downloads about 50 MB", whatever optional parts exist.
                SizeText.Text = "Downloads about "
                    + Files.Size(manifest.Components.Where(c => c.Required).Sum(c => c.Archive.Size));
                // The manifest is ready now, so only the folder check can still keep Install off.
                InstallButton.IsEnabled = locationOk;
            }
            catch (Exception caught) when (Download.IsTransient(caught) || caught is TaskCanceledException)
            {
                // Connection-type failures and timeouts show a retry button here. Any other
                // exception goes to the error screen, whose Retry reruns ShowChoose.
                SizeText.Text = "Cosmix needs an internet connection to finish installing.";
                SizeText.Foreground = (Brush)FindResource("Warn");
                RetryManifestButton.Visibility = Visibility.Visible;
            }
            catch (Exception problem)
            {
                ShowError(problem, retry: ShowChoose);
            }
        }

        private void InstallClicked(object sender, RoutedEventArgs e)
        {
            // With neither light nor full picked, performance is "auto". With neither light nor
            // system theme picked, the theme is "dark".
            choices = new Choices
            {
                Startup = StartupSwitch.IsChecked == true,
                Desktop = DesktopSwitch.IsChecked == true,
                LaunchAfter = LaunchSwitch.IsChecked == true,
                Performance = PerfLight.IsChecked == true ? "light"
                           : PerfFull.IsChecked == true ? "full" : "auto",
                Theme = ThemeLight.IsChecked == true ? "light"
                      : ThemeSystem.IsChecked == true ? "system" : "dark",
            };

            // Mark what differs from how the choices started.
            choices.StartupChanged = choices.Startup != initial.Startup;
            choices.PerformanceChanged = choices.Performance != initial.Performance;
            // initial holds no theme, so any theme other than the dark default counts as changed.
            choices.ThemeChanged = choices.Theme != "dark";

            StartJob(Job.Install);
        }

        // ---------------------------------------------------------------
        // Updating from within this window.
        // ---------------------------------------------------------------

        private async Task UpdateToLatest()
        {
            // The message screen is shown before the network call, so there is feedback while it
            // runs.
            ShowMessage("Updating Cosmix", "Checking for a newer Cosmix", Mark.None);
            try
            {
                var latest = await Download.Latest(CancellationToken.None);
                // Compare <= 0 means the installed version is the same or newer, so nothing is
                // downloaded.
                if (Release.Compare(latest.Version, installedVersion) <= 0)
                {
                    ShowInstalled(upToDate: true);
                    return;
                }

                // A newer Cosmix Setup comes first: fetch it and let it run
                // the update.
                if (!Release.IsCurrent(latest.Setup))
                {
                    SetHeader("Updating Cosmix", "Getting the newest Cosmix Setup", Mark.None);
                    string next = Path.Combine(Path.GetTempPath(), "CosmixSetup-" + latest.Version + ".exe");
                    // Unlike LoadManifest, there is no Download.Have check here; the newer Setup
                    // is downloaded each time.
                    await Download.File(latest.Setup, next, _ => { }, CancellationToken.None);

                    App.ReleaseLock();
                    // --update makes the newer copy's Start go straight to UpdateToLatest. Trim
                    // drops the trailing space when TestArgs is empty.
                    var newer = new ProcessStartInfo(next, ("--update " + App.TestArgs()).Trim())
                        { UseShellExecute = false };
                    Process.Start(newer)?.Dispose();
                    Close();
                    return;
                }

                // StartJob reads manifest, so it must be set before the job starts.
                manifest = latest;
                StartJob(Job.Update);
            }
            catch (Exception caught) when (Download.IsTransient(caught) || caught is TaskCanceledException)
            {
                ShowMessage("Cosmix needs an internet connection to update.", "Connect, then try again.",
                            Mark.Warn, ("Try again", () => _ = UpdateToLatest()), ("Close", Close),
                            details: caught.ToString());
            }
            catch (Exception problem)
            {
                ShowError(problem, retry: () => _ = UpdateToLatest());
            }
        }

        private void ShowInstalled(bool upToDate)
        {
            // When upToDate, the Ok badge shows with three actions. Otherwise a fourth link offers
            // "Check for updates"; with a null link2 that button is hidden.
            ShowMessage(
                upToDate ? "Cosmix is up to date" : "Cosmix " + installedVersion + " is installed",
                "In " + installedDir,
                upToDate ? Mark.Ok : Mark.None,
                ("Open Cosmix", OpenAndClose),
                ("Repair", StartRepair),
                ("Uninstall", ShowUninstall),
                upToDate ? null : ("Check for updates", () => _ = UpdateToLatest()));
        }

        // ---------------------------------------------------------------
        // Repairing.
        // ---------------------------------------------------------------

        /// <summary>
        /// Put this version back the way it was.
        /// <para>
        /// Repair takes the file list of the installed version rather than
        /// the newest one, so the installed Cosmix is put back as itself.
        /// </para>
        /// </summary>
        private async void StartRepair()
        {
            // dir is pointed at the installed folder, so StartJob builds or reuses an engine for
            // that folder.
            dir = installedDir;
            manifest = InstallState.ReadManifest(installedDir);         // What this version was installed with.

            // The saved list is used only when it matches the installed version. For example, a
            // saved 1.2 list with 1.3 installed makes it fetch the 1.3 list instead.
            if (manifest is null || manifest.Version != installedVersion)
            {
                ShowMessage("Repairing Cosmix", "Getting the list of Cosmix's files", Mark.None);
                try
                {
                    manifest = await Download.Manifest(Release.ManifestUrl(installedVersion!),
                                                       installedVersion!, CancellationToken.None);
                }
                catch (Exception caught) when (Download.IsTransient(caught) || caught is TaskCanceledException)
                {
                    ShowMessage("Cosmix needs an internet connection to repair.", "Connect, then try again.",
                                Mark.Warn, ("Try again", StartRepair), ("Close", Close),
                                details: caught.ToString());
                    return;
                }
                catch (Exception problem)
                {
                    ShowError(problem, retry: StartRepair);
                    return;
                }
            }

            // No choices are passed for repair; Engine.Run gets null.
            choices = null;
            StartJob(Job.Repair);
        }

        private async void StartJob(Job next)
        {
            job = next;
            removing = false;
            // The engine is reused when its Dir equals the full path with trailing backslashes
            // trimmed, ignoring case, so "C:\Cosmix\" matches "c:\cosmix". Otherwise a new one is
            // made.
            if (engine is null || !string.Equals(engine.Dir, Path.GetFullPath(dir).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
                engine = new Engine(dir);
            // The callbacks are set again even on a reused engine, so a reused one still reports
            // to this window.
            engine.OnReport = report => pending = report;
            engine.AskToCloseCosmix = AskToCloseCosmix;

            ShowProgress(job == Job.Install ? "Installing Cosmix"
                        : job == Job.Update ? "Updating Cosmix" : "Repairing Cosmix",
                         "Cosmix " + manifest!.Version, withSteps: true);
            cancel = new CancellationTokenSource();
            busy = true;

            Plan plan;
            try
            {
                var token = cancel.Token;
                // Planning and running are two separate background tasks. The third argument is
                // true only for repair.
                plan = await Task.Run(() => engine.MakePlan(manifest!, null, job == Job.Repair, token));
                await Task.Run(() => engine.Run(job, plan, choices, token));

                Idle();
                // Closing was asked for while the job ran, but it finished anyway: Cosmix is
                // started again if the job closed it, then the window closes.
                if (closeWhenIdle) { ReopenIfClosed(); Close(); return; }
                await ShowDone(plan);
            }
            catch (OperationCanceledException)
            {
                Idle();
                // After a cancel the engine's work is discarded, and Cosmix is reopened if this
                // job closed it. "Start again" reruns Start, which picks the first screen anew.
                engine.Discard();
                ReopenIfClosed();

                if (closeWhenIdle) { Close(); return; }
                ShowMessage(job == Job.Install ? "Installation cancelled" : "Nothing was changed",
                            job == Job.Install ? "Nothing was installed." : "Cosmix stays as it was.",
                            Mark.None,
                            ("Start again", Start), ("Close", Close));
            }
            catch (Exception caught)
            {
                Idle();
                // When closing was requested, a failure cleans up and closes without showing the
                // error.
                if (closeWhenIdle) { engine.Discard(); ReopenIfClosed(); Close(); return; }

                // The job is copied so Retry reruns this job even if the job field changes before
                // Retry is pressed.
                var again = job;
                ShowError(caught, retry: () => StartJob(again));
            }
        }

        /// <summary>The job is over: closing is allowed again and the progress animation stops.</summary>
        private void Idle()
        {
            busy = false;
            // canCancel is reset because the last report may have turned it off.
            canCancel = true;
            CloseButton.IsEnabled = true;
            ticker.Stop();
            sheen?.Stop(this);
        }

        private async Task ShowDone(Plan plan)
        {
            // When this job closed a running Cosmix, each job kind below opens Cosmix again on its
            // own.
            bool closedCosmix = engine!.ClosedCosmix;

            // An install opens Cosmix on its own when it closed Cosmix or launch-after was chosen.
            // Otherwise it offers Launch and Close.
            if (job == Job.Install && (closedCosmix || choices!.LaunchAfter))
            {
                ShowMessage("Cosmix is ready", "Opening Cosmix", Mark.Ok);
                await Task.Delay(1400);
                OpenAndClose();
            }
            else if (job == Job.Install)
            {
                ShowMessage("Cosmix is ready", "Installed in " + dir, Mark.Ok,
                            ("Launch Cosmix", OpenAndClose), ("Close", Close));
            }
            else if (job == Job.Update && closedCosmix)
            {
                ShowMessage("Cosmix is ready", "Updated to " + manifest!.Version + ". Opening Cosmix", Mark.Ok);
                await Task.Delay(1400);
                OpenAndClose();
            }
            else if (job == Job.Update)
            {
                ShowMessage("Cosmix is up to date", "Updated to " + manifest!.Version + ".", Mark.Ok,
                            ("Open Cosmix", OpenAndClose), ("Close", Close));
            }
            else if (job == Job.Repair && closedCosmix)
            {
                ShowMessage("Cosmix is repaired", "Opening Cosmix", Mark.Ok);
                await Task.Delay(1400);
                OpenAndClose();
            }
            else
            {
                // Repair without closing Cosmix: the names of the components the plan fetched are
                // listed. An empty list means every file passed its check.
                var fixedParts = plan.Fetch.Select(c => c.Name).ToList();
                ShowMessage("Cosmix is repaired",
                    fixedParts.Count > 0
                        ? "Downloaded again: " + string.Join(", ", fixedParts) + ". Your library and settings weren't touched."
                        : "Every file checked out. Its shortcuts and Windows entry were refreshed.",
                    Mark.Ok,
                    ("Open Cosmix", OpenAndClose), ("Close", Close));
            }
        }

        /// <summary>Cosmix didn't close when asked: ask for it to be closed, then retry or cancel.</summary>
        private Task<bool> AskToCloseCosmix()
        {
            // The engine calls this from its background thread and waits on the returned task. The
            // task completes with true on Retry and false on Cancel.
            var answer = new TaskCompletionSource<bool>();
            // Background thread, so through the dispatcher.
            Dispatcher.Invoke(() =>
            {
                // Progress updates pause while the question shows; Retry starts them again.
                ticker.Stop();
                ShowMessage("Close Cosmix to continue",
                    "Cosmix didn't close on its own. Right click its icon near the clock and choose Quit, then press Retry.",
                    Mark.Warn,
                    ("Retry", () =>
                    {
                        // ShowMessage replaced the header, so the saved progress title and
                        // subtitle are put back before the progress panel returns.
                        SetHeader(progressTitle, progressSub, Mark.None);
                        Show(ProgressPanel);
                        ticker.Start();
                        // TrySetResult makes a second press do nothing instead of throwing.
                        answer.TrySetResult(true);
                    }),
                    ("Cancel", () => answer.TrySetResult(false)));
            });
            return answer.Task;
        }

        private void ShowError(Exception caught, Action retry)
        {
            // Anything that isn't a SetupException is shown as an unexpected problem, with its
            // details.
            var error = caught as SetupException
                ?? new SetupException("Cosmix Setup ran into a problem.",
                    "Press Retry. If it happens again, the details say what went wrong.",
                    caught.ToString());
            // Cancel discards the engine's work, reopens Cosmix if this job closed it, and closes
            // the window.
            ShowMessage(error.Title, error.Hint, Mark.Error,
                        ("Retry", retry),
                        ("Cancel", () =>
                        {
                            engine?.Discard();
                            ReopenIfClosed();
                            Close();
                        }),
                        details: error.Details);
        }

        /// <summary>
        /// If this job closed Cosmix and then stopped, start Cosmix again.
        /// </summary>
        private void ReopenIfClosed()
        {
            // Nothing happens unless the engine reports that it closed Cosmix and Cosmix.exe still
            // exists in the engine's folder. Launch failures are ignored.
            if (engine?.ClosedCosmix != true) return;
            if (!File.Exists(Path.Combine(engine.Dir, "Cosmix.exe"))) return;
            try { Processes.Launch(engine.Dir, ""); } catch { }
        }

        private void OpenAndClose()
        {
            try
            {
                // On failure the window stays open with a message, instead of fading out.
                Processes.Launch(dir, "");
            }
            catch (Exception caught)
            {
                ShowMessage("Cosmix didn't open.", "Open it from the Start menu.", Mark.Warn,
                            ("Close", Close), details: caught.ToString());
                return;
            }
            FadeOutAndClose();
        }

        // ---------------------------------------------------------------
        // Uninstalling.
        // ---------------------------------------------------------------

        private void ShowUninstall()
        {
            // Unchecked each time the question is shown.
            RemoveDataCheck.IsChecked = false;
            ShowMessage("Uninstall Cosmix", "This removes the Cosmix app from this PC.", Mark.None,
                        ("Uninstall", StartUninstall),
                        ("Cancel", () =>
                        {
                            // A run started with --uninstall closes on Cancel; otherwise it goes
                            // back to the installed screen.
                            if (Has("--uninstall")) { Close(); return; }
                            ShowInstalled(upToDate: false);
                        }),
                        removeData: true, danger: true);
        }

        private async void StartUninstall()
        {
            // Read before any handover, because the copy gets this answer as --remove-data.
            bool removeData = RemoveDataCheck.IsChecked == true;
            string self = Path.GetFullPath(Self);

            // Running from inside the folder being removed: hand over to a
            // copy elsewhere, or remove from here when that can't be done.
            if (self.StartsWith(installedDir + "\\", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The copy overwrites any file already there. --confirmed makes the copy's
                    // Start skip the question and use --remove-data as the answer.
                    File.Copy(self, Processes.UninstallCopy, true);
                    App.ReleaseLock();
                    var copy = new ProcessStartInfo(Processes.UninstallCopy,
                        ("--uninstall --confirmed" + (removeData ? " --remove-data" : "") + " " + App.TestArgs()).Trim())
                        { UseShellExecute = false };
                    // Once the copy has started, this process closes.
                    Process.Start(copy)?.Dispose();
                    Close();
                    return;
                }
                catch (Exception caught) when (caught is IOException || caught is UnauthorizedAccessException
                                                   || caught is Win32Exception)
                {
                    // Removed from here instead.
                }
            }

            // A new engine for the installed folder; dir is not used here.
            engine = new Engine(installedDir!) { OnReport = report => pending = report, AskToCloseCosmix = AskToCloseCosmix };
            removing = true;
            ShowProgress("Removing Cosmix",
                         removeData ? "And your Cosmix data" : "Your library, settings and sign-ins stay",
                         withSteps: false);
            cancel = new CancellationTokenSource();
            busy = true;

            try
            {
                var token = cancel.Token;
                // The remove-data answer read at the start is passed in; removing makes Apply
                // label the files stage "Removing files".
                await Task.Run(() => engine.Uninstall(removeData, token));

                Idle();
                ShowMessage("Cosmix was removed",
                            removeData ? "Your Cosmix data was removed too."
                                       : "Your library, settings and sign-ins were kept for next time.",
                            Mark.Ok, ("Close", Close));
            }
            catch (OperationCanceledException)
            {
                // A stopped uninstall returns to the installed screen, or closes the window when
                // closing stopped it.
                Idle();
                if (closeWhenIdle) { Close(); return; }
                ShowInstalled(upToDate: false);
            }
            catch (Exception caught)
            {
                Idle();
                // Retry reruns StartUninstall, which reads the checkbox again.
                ShowError(caught as SetupException
                              ?? new SetupException("Cosmix couldn't be removed completely.", "Press Retry.",
                                                    caught.ToString(), false),
                          retry: StartUninstall);
            }
        }
    }
}
