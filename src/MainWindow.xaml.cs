/*
 * Holds the window's shared state and its presentation: which of three panels shows, the header
 * and its badge, four message buttons whose actions are swapped for each message, and the progress
 * view. Background work hands reports over through the volatile pending field. A 100 ms
 * DispatcherTimer applies the newest report on the UI thread and works out download speed and time
 * left. The screen counter goes up on each panel change, so async work can tell that its screen
 * has gone. Closing during a job cancels it and defers the close through closeWhenIdle; closing an
 * --apply-update run starts Cosmix again and cleans up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CosmixSetup
{
    /// <summary>
    /// The setup window and everything it shows: what to do with an installed
    /// Cosmix, installing, updating, repairing, uninstalling, or saying
    /// something went wrong and asking what to do about it.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// SetStep receives (int)report.Stage, so the order here follows the numeric values of
        /// Stage.
        /// </summary>
        private static readonly string[] StepNames = { "Preparing", "Downloading", "Verifying", "Installing", "Finishing" };

        // ---------------------------------------------------------------
        // Install flow state.
        // ---------------------------------------------------------------

        private readonly string[] args;

        /// <summary>Where Cosmix is currently installed, if it is.</summary>
        private string? installedDir;
        private string? installedVersion;
        private Manifest? manifest;                 // The version being installed, updated or repaired.
        private Engine? engine;
        private CancellationTokenSource? cancel;
        private Job job = Job.Install;
        private Choices? choices;
        private Choices? initial;                   // What they were when this opened.
        private bool locationOk;
        /// <summary>
        /// Used until an installed folder or a picked one replaces it.
        /// </summary>
        private string dir = Installation.DefaultDir;

        /// <summary>Goes up when the screen changes, so work that finishes after the screen moved on leaves the new one alone.</summary>
        private int screen;
        /// <summary>
        /// While true, OnClosing refuses to close and cancels the job instead.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set from each report's CanCancel; while false, both Cancel and the window's close do
        /// nothing.
        /// </summary>
        private bool canCancel = true;
        private bool closeWhenIdle;                 // Closing was asked for while a job ran.
        /// <summary>
        /// Only changes the label of the Installing stage to "Removing files".
        /// </summary>
        private bool removing;
        private string? progressTitle, progressSub;
        /// <summary>
        /// The actions of the four message buttons, replaced on each ShowMessage. A null action
        /// makes a click do nothing.
        /// </summary>
        private Action? firstAction, secondAction, linkAction, link2Action;
        /// <summary>
        /// The most recent report, handed over from the background thread. The
        /// ticker below picks it up, so however many reports come in during a
        /// tick they are shown as one update.
        /// </summary>
        private volatile Report? pending;
        /// <summary>
        /// The last report applied. It is compared by reference, so a report left unchanged between
        /// ticks isn't animated again.
        /// </summary>
        private Report? shown;
        private readonly DispatcherTimer ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        private readonly List<(Ellipse Dot, TextBlock Label)> steps = new List<(Ellipse Dot, TextBlock Label)>();

        /// <summary>
        /// Bytes done and time at the last speed sample; speedAt at default means no sample yet.
        /// </summary>
        private long speedBytes;
        private DateTime speedAt;
        private DateTime downloadStarted;
        /// <summary>
        /// Smoothed bytes per second; 0 until the first half-second sample.
        /// </summary>
        private double speed;

        private Storyboard? sheen;
        private bool relaunched;    // Cosmix was started again already.

        private enum Mark
        {
            None,
            Ok,
            Warn,
            Error,
        }

        public MainWindow(string[] args)
        {
            this.args = args;
            // BuildSteps needs the Steps grid that InitializeComponent creates.
            InitializeComponent();
            BuildSteps();

            ticker.Tick += (_, __) => Tick();
            FirstButton.Click += (_, __) => firstAction?.Invoke();
            SecondButton.Click += (_, __) => secondAction?.Invoke();
            LinkButton.Click += (_, __) => linkAction?.Invoke();
            Link2Button.Click += (_, __) => link2Action?.Invoke();
            // The clip follows the fill's size, so the 5-pixel rounded corners stay correct as the
            // width animates.
            Fill.SizeChanged += (_, __) =>
                Fill.Clip = new RectangleGeometry(new Rect(0, 0, Fill.ActualWidth, Fill.ActualHeight), 5, 5);
            // Start runs on Loaded, after the window is shown, alongside the entrance animation.
            Loaded += (_, __) =>
            {
                Entrance();
                Start();
            };
            Closing += OnClosing;
        }

        /// <summary>
        /// An exact match against a whole argument; no prefixes or values.
        /// </summary>
        private bool Has(string flag) => args.Contains(flag);

        private static string Self => Process.GetCurrentProcess().MainModule.FileName;

        // ---------------------------------------------------------------
        // Progress.
        // ---------------------------------------------------------------

        private void ShowProgress(string title, string sub, bool withSteps)
        {
            SetHeader(title, sub, Mark.None);
            // Cleared so a report left from an earlier job isn't shown on the new progress screen.
            pending = null;
            shown = null;
            speed = 0;
            speedAt = default;

            // Removing the running width animation lets the width of 0 take effect.
            Fill.BeginAnimation(WidthProperty, null);
            Fill.Width = 0;
            StageText.Text = "Preparing";
            StageText.Foreground = (Brush)FindResource("Text");
            PercentText.Text = "0%";
            BytesText.Text = SpeedText.Text = EtaText.Text = PartText.Text = "";

            progressTitle = title;
            progressSub = sub;
            Steps.Visibility = withSteps ? Visibility.Visible : Visibility.Collapsed;
            SetStep(0);
            CancelButton.IsEnabled = true;
            Show(ProgressPanel);
            // Without the steps row, the header sits lower than Show placed it.
            if (!withSteps) Header.Margin = new Thickness(40, 56, 40, 0);

            StartSheen();
            ticker.Start();
        }

        private void Tick()
        {
            // The volatile field is read once, so every check below uses the same report.
            var report = pending;
            if (report is null) return;
            if (!ReferenceEquals(report, shown)) Apply(report);

            var now = DateTime.UtcNow;
            // Speed is measured only while downloading with a known total and no notice showing.
            if (report.Stage == Stage.Downloading && report.Notice is null && report.Total > 0)
            {
                if (speedAt == default)
                {
                    speedAt = downloadStarted = now;
                    speedBytes = report.Done;
                }

                double seconds = (now - speedAt).TotalSeconds;
                if (seconds >= 0.5)
                {
                    // Sampled at least 0.5 s apart, then smoothed. For example, a speed of 2 MB/s
                    // and a sample of 4 MB/s give 2×0.75 + 4×0.25 = 2.5 MB/s. Max keeps a drop in
                    // Done from going negative.
                    double latest = Math.Max(0, (report.Done - speedBytes) / seconds);
                    speed = speed <= 0 ? latest : speed * 0.75 + latest * 0.25;
                    speedAt = now;
                    speedBytes = report.Done;
                }

                SpeedText.Text = speed >= 1024 ? Speed(speed) + "/s" : "";
                // Time left shows only after 2 s of downloading and at least 1 KiB/s. For example,
                // 30 MB left at 3 MB/s is 10 s, shown as "About 10 seconds remaining".
                EtaText.Text = (now - downloadStarted).TotalSeconds >= 2 && speed >= 1024
                    ? Remaining((report.Total - report.Done) / speed)
                    : "";
                return;
            }

            // A pause in the download starts the speed over when it resumes.
            if (report.Notice is not null) speedAt = default;
            SpeedText.Text = "";
            EtaText.Text = "";
        }

        private static string Speed(double bytes)
        {
            // From 1 to 10 MiB/s, one decimal is shown (e.g. "2.5 MB"); other speeds go through
            // Files.Size.
            if (bytes >= 1048576 && bytes < 10485760)
                return string.Format("{0:0.0} MB", bytes / 1048576);
            return Files.Size((long)bytes);
        }

        private static string Remaining(double seconds)
        {
            if (seconds < 1.5) return "Almost done";
            // Rounded up. For example, 90 s gives ceil(1.5) = 2, "About 2 minutes remaining", and
            // 5400 s gives "About 1.5 hours remaining".
            if (seconds < 60)
                return string.Format("About {0} seconds remaining", (int)Math.Ceiling(seconds));
            if (seconds < 3600)
            {
                int minutes = (int)Math.Ceiling(seconds / 60);
                return minutes == 1
                    ? "About a minute remaining"
                    : string.Format("About {0} minutes remaining", minutes);
            }
            return string.Format("About {0:0.#} hours remaining", Math.Round(seconds / 3600, 1));
        }

        private void Apply(Report report)
        {
            shown = report;

            // The notice strings are matched exactly; any other notice falls through to the stage
            // name, though still coloured as a warning.
            if (report.Notice == "Connection lost")
                StageText.Text = string.Format("Connection lost. Retrying in {0} s", report.RetryIn);
            else if (report.Notice == "Retrying")
                StageText.Text = "Retrying";
            else
                StageText.Text = report.Stage switch
                {
                    Stage.Downloading => "Downloading files",
                    Stage.Verifying => "Verifying files",
                    Stage.Installing => removing ? "Removing files" : "Installing files",
                    Stage.Finishing => "Finishing up",
                    _ => "Preparing",
                };
            StageText.Foreground = (Brush)FindResource(report.Notice != null ? "Warn" : "Text");

            // Floored, so 99.6% shows as 99% until the fraction reaches 1.
            PercentText.Text = string.Format("{0}%", (int)Math.Floor(report.Fraction * 100));
            // The fraction is clamped to 0..1 and scaled to the track's current width.
            // SnapshotAndReplace starts each move from wherever the fill has got to.
            double width = Track.ActualWidth * Math.Max(0, Math.Min(1, report.Fraction));
            Fill.BeginAnimation(WidthProperty,
                new DoubleAnimation(width, TimeSpan.FromMilliseconds(260))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                },
                HandoffBehavior.SnapshotAndReplace);

            // Byte counts show only while downloading or verifying with a known total.
            BytesText.Text = report.Total > 0 && (report.Stage == Stage.Downloading || report.Stage == Stage.Verifying)
                ? Files.Size(report.Done) + " / " + Files.Size(report.Total)
                : "";
            PartText.Text = report.Part ?? "";
            SetStep((int)report.Stage);

            // Each report decides whether Cancel and the window's close button work.
            canCancel = report.CanCancel;
            CancelButton.IsEnabled = report.CanCancel;
            CloseButton.IsEnabled = report.CanCancel;

            // The sheen pauses while a notice shows and resumes when the notice clears.
            if (report.Notice != null) sheen?.Pause(this);
            else sheen?.Resume(this);
        }

        private void BuildSteps()
        {
            // Each step is a column holding a dot over its label, placed in the Steps grid column
            // that matches its index.
            for (int i = 0; i < StepNames.Length; i++)
            {
                var dot = new Ellipse { Width = 8, Height = 8, HorizontalAlignment = HorizontalAlignment.Center };
                var label = new TextBlock
                {
                    Text = StepNames[i],
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 0),
                };
                var column = new StackPanel();
                column.Children.Add(dot);
                column.Children.Add(label);
                Grid.SetColumn(column, i);
                Steps.Children.Add(column);
                steps.Add((dot, label));
            }
        }

        private void SetStep(int current)
        {
            for (int i = 0; i < steps.Count; i++)
            {
                var (dot, label) = steps[i];
                // Done steps and the current one are accented, and the current dot is larger (10
                // against 8). Labels of later steps are faint.
                dot.Fill = (Brush)FindResource(i <= current ? "Accent" : "Surface3");
                dot.Width = dot.Height = i == current ? 10 : 8;
                label.Foreground = (Brush)FindResource(i == current ? "Text" : i < current ? "TextDim" : "TextFaint");
            }
        }

        private void StartSheen()
        {
            // The previous storyboard is stopped, so only one sheen runs. Begin(this, true) makes
            // it controllable, which Stop, Pause and Resume need.
            sheen?.Stop(this);
            var move = new DoubleAnimation(-90, 520, TimeSpan.FromSeconds(1.8))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            // Targets the element named SheenMove, sliding its X offset from -90 to 520 and back
            // round forever.
            Storyboard.SetTargetName(move, "SheenMove");
            Storyboard.SetTargetProperty(move, new PropertyPath(TranslateTransform.XProperty));
            sheen = new Storyboard();
            sheen.Children.Add(move);
            sheen.Begin(this, true);
        }

        // ---------------------------------------------------------------
        // Messages and the header.
        // ---------------------------------------------------------------

        private void ShowMessage(string? title, string? sub, Mark mark,
                                 (string Text, Action Run)? first = null,
                                 (string Text, Action Run)? second = null,
                                 (string Text, Action Run)? link = null,
                                 (string Text, Action Run)? link2 = null,
                                 string? details = null, bool removeData = false, bool danger = false)
        {
            SetHeader(title, sub, mark);
            // Each button takes its text and action from its spec and is hidden when the spec is
            // null.
            Configure(FirstButton, first, ref firstAction);
            Configure(SecondButton, second, ref secondAction);
            Configure(LinkButton, link, ref linkAction);
            Configure(Link2Button, link2, ref link2Action);
            FirstButton.Style = (Style)FindResource(danger ? "DangerButton" : "Primary");
            FirstButton.IsEnabled = true;

            // Hidden on each message; callers such as ShowHome call Note after ShowMessage to show
            // it.
            NoteText.Visibility = Visibility.Collapsed;
            DetailsButton.Visibility = details != null ? Visibility.Visible : Visibility.Collapsed;
            DetailsButton.Content = "View details";
            DetailsBox.Text = details ?? "";
            DetailsBox.Visibility = Visibility.Collapsed;
            RemoveDataBox.Visibility = removeData ? Visibility.Visible : Visibility.Collapsed;

            Show(MessagePanel);
            // Focus moves only when a first button exists.
            if (first.HasValue) FirstButton.Focus();
        }

        private static void Configure(Button button, (string Text, Action Run)? spec, ref Action? action)
        {
            action = spec?.Run;
            button.Content = spec?.Text;
            button.Visibility = spec.HasValue ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Note(string text, bool warn = false)
        {
            NoteText.Text = text;
            NoteText.Foreground = (Brush)FindResource(warn ? "Warn" : "TextDim");
            NoteText.Visibility = Visibility.Visible;
        }

        private void DetailsClicked(object sender, RoutedEventArgs e)
        {
            bool open = DetailsBox.Visibility != Visibility.Visible;
            DetailsBox.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            DetailsButton.Content = open ? "Hide details" : "View details";
        }

        private void SetHeader(string? title, string? sub, Mark mark)
        {
            TitleText.Text = title;
            SubText.Text = sub ?? "";
            SubText.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;

            if (mark == Mark.None)
            {
                // The running fade is removed first, so the opacity of 0 holds.
                Badge.BeginAnimation(OpacityProperty, null);
                Badge.Opacity = 0;
                return;
            }

            // Error, like anything else besides Warn and Ok, gets the Danger colour. The
            // exclamation mark shows for Warn and Error, the tick only for Ok.
            BadgeDisc.Fill = (Brush)FindResource(mark == Mark.Warn ? "Warn" : mark == Mark.Ok ? "Ok" : "Danger");
            BadgeTick.Visibility = mark == Mark.Ok ? Visibility.Visible : Visibility.Collapsed;
            BadgeBang.Visibility = mark == Mark.Ok ? Visibility.Collapsed : Visibility.Visible;

            Badge.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            var pop = new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 },
            };
            BadgeScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            BadgeScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        }

        private void Show(FrameworkElement panel)
        {
            // Async work that saved the old value sees the change and leaves the new screen alone.
            screen++;
            foreach (var each in new FrameworkElement[] { ChoosePanel, ProgressPanel, MessagePanel })
                each.Visibility = each == panel ? Visibility.Visible : Visibility.Collapsed;
            Header.Margin = new Thickness(40, panel == MessagePanel ? 56 : 0, 40, 0);

            var slide = new TranslateTransform(0, 10);
            panel.RenderTransform = slide;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            panel.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
            slide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });
        }

        // ---------------------------------------------------------------
        // The window itself.
        // ---------------------------------------------------------------

        private void Entrance()
        {
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            var grow = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(420))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        }

        private void FadeOutAndClose()
        {
            // Fades from the current opacity to 0, and closes when the fade completes.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
            fade.Completed += (_, __) => Close();
            BeginAnimation(OpacityProperty, fade);
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void MinimizeClicked(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void CloseClicked(object sender, RoutedEventArgs e) => Close();

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            // Ignored while the last report disallows cancelling. The button is disabled so a
            // second press can't repeat the cancel.
            if (!canCancel) return;
            CancelButton.IsEnabled = false;
            StageText.Text = "Cancelling";
            cancel?.Cancel();
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // A running job is cancelled first; the window closes once it has stopped.
            if (busy)
            {
                e.Cancel = true;
                // When cancelling isn't allowed, the close is simply refused and closeWhenIdle
                // stays unset.
                if (canCancel)
                {
                    closeWhenIdle = true;
                    cancel?.Cancel();
                }
                return;
            }

            // Closing with no job running discards the engine's work, if there is an engine.
            engine?.Discard();
            if (Has("--apply-update"))
            {
                Relaunch();
                StagedUpdate.CleanUpAfterExit(dir);
            }
        }
    }
}
