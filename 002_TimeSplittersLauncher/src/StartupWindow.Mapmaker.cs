/*
 * Shows a startup window that, unless skipped or the game is already running, asks a release
 * client for a newer launcher release with an 8-second check limit. It then prepares that release
 * under a two-minute limit, copies the running executable to a helper and starts it, and closes.
 * If there is no release, the check fails or the user cancels, Finish starts the installed
 * application through a replaceable delegate and closes the window. The flags running, attempt,
 * closeRequested, launchFailed and finished are shared by Start, Finish, the button handlers and
 * the Closing handler. They decide whether closing is deferred, what Retry does and whether a
 * progress report is ignored. A failed download or a failed launch leaves the window open with
 * recovery text and Retry, Folder and Logs buttons.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TimeSplitters.Launcher {
    internal sealed class StartupWindow {
        public readonly Window Window;
        private readonly string root;
        private readonly bool skip;
        private readonly Action startApplication;
        private readonly Action<string> openDirectory;
        /// <summary>
        /// One token source shared by the update check, the prepare step and the Continue and
        /// Closing handlers; cancelling it is how a run in progress is ended early.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// finished lets Finish's own Close get past the Closing handler; closeRequested stops
        /// Finish from starting the application after the user tried to close mid-run; running
        /// blocks a second Start; launchFailed turns Retry into a plain relaunch.
        /// </summary>
        private bool finished, closeRequested, running, launchFailed;
        /// <summary>
        /// Raised once per Start; each run's progress callback compares its captured value against
        /// it, so reports from an earlier run are dropped.
        /// </summary>
        private int attempt;
        /// <summary>
        /// Both properties look the element up by name on every access instead of caching it.
        /// </summary>
        private TextBlock Status { get { return (TextBlock)Window.FindName("Status"); } }
        private ProgressBar Progress { get { return (ProgressBar)Window.FindName("Progress"); } }
        /// <summary>
        /// launch and openFolder default to the real process start and shell open when null;
        /// preview builds the window but never starts a run.
        /// </summary>
        public StartupWindow(string path, bool skipCheck, bool preview, Action launch = null,
                Action<string> openFolder = null) {
            root = path; skip = skipCheck;
            // The default launch passes this process id along with the root folder.
            startApplication = launch ?? delegate {
                SelfUpdate.StartApplication(root, Process.GetCurrentProcess().Id);
            };
            openDirectory = openFolder ?? delegate(string directory) {
                Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
            };
            // The layout is parsed from a XAML string at runtime, so every named element is
            // reached through FindName rather than generated fields.
            Window = (Window)XamlReader.Parse(@"<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Title='TimeSplitters — Starting'
                Width='620' Height='360' ResizeMode='NoResize' WindowStartupLocation='CenterScreen'
                Background='#071321' Foreground='#E4EDF5' FontFamily='Georgia' ShowInTaskbar='True'>
                <Window.Resources>
                  <Style TargetType='Button'>
                    <Setter Property='Background' Value='#1B2C3E'/><Setter Property='Foreground' Value='#E4EDF5'/>
                    <Setter Property='BorderBrush' Value='#4779A0'/><Setter Property='Padding' Value='10,7'/>
                    <Setter Property='VerticalAlignment' Value='Center'/><Setter Property='Cursor' Value='Hand'/>
                    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
                      <Border x:Name='Face' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='0' Padding='{TemplateBinding Padding}'>
                        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                      </Border>
                      <ControlTemplate.Triggers>
                        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Face' Property='Opacity' Value='0.8'/></Trigger>
                        <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Face' Property='BorderBrush' Value='#FFFFFF'/></Trigger>
                        <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Face' Property='Opacity' Value='0.4'/></Trigger>
                      </ControlTemplate.Triggers>
                    </ControlTemplate></Setter.Value></Setter>
                  </Style>
                </Window.Resources>
                <Grid Background='#071321'><Grid Margin='28,24'>
                  <Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>
                  <Border BorderBrush='#294E70' BorderThickness='0,0,0,1' Padding='0,0,0,14'><TextBlock Text='TIMESPLITTERS  /  FUTURE PERFECT' FontSize='11' Foreground='#85D4FF'/></Border>
                  <TextBlock x:Name='Heading' Grid.Row='1' Text='Checking launcher updates…' FontSize='25' FontWeight='Normal' Margin='0,20,0,0'/>
                  <ScrollViewer x:Name='StatusScroll' Grid.Row='2' MaxHeight='240' VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled' Margin='0,7,0,15'><TextBlock x:Name='Status' Text='Checking GitHub Releases.' FontSize='13' Foreground='#B4C7D8' TextWrapping='Wrap'/></ScrollViewer>
                  <ProgressBar x:Name='Progress' Grid.Row='3' Height='3' IsIndeterminate='True' Background='#30485F' Foreground='#65C7FF' BorderThickness='0'/>
                  <StackPanel Grid.Row='4' Margin='0,18,0,0'>
                    <TextBlock x:Name='Version' Foreground='#8CA6BE' FontSize='10' Margin='0,0,0,10'/>
                    <UniformGrid Columns='3'>
                      <Button x:Name='Retry' Content='Retry update' Visibility='Collapsed' MinHeight='38' Margin='0,0,4,0'/>
                      <Button x:Name='Folder' Content='Open launcher folder' Visibility='Collapsed' MinHeight='38' Margin='4,0'/>
                      <Button x:Name='Logs' Content='View logs' Visibility='Collapsed' MinHeight='38' Margin='4,0,0,0'/>
                    </UniformGrid>
                    <Button x:Name='Continue' Content='Open installed launcher' Background='#85D4FF' Foreground='#091C2C' BorderBrush='#D6EDFF' MinHeight='38' HorizontalAlignment='Stretch' Margin='0,10,0,0'/>
                  </StackPanel>
                </Grid></Grid>
              </Window>");
            WindowTheme.Attach(Window, () => true);
            ((TextBlock)Window.FindName("Version")).Text = "LAUNCHER v1.8.2-mapmaker.1"
                + (LocalReleaseSource.Active ? " · TEST-ONLY LOCAL RELEASE SOURCE" : "");
            // OnLoad caching reads the whole image during Create, which is why the resource stream
            // can be disposed right after.
            using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.ico"))
                Window.Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var installed = (Button)Window.FindName("Continue");
            // Continue can only be pressed when the installed application executable exists under
            // the root.
            installed.IsEnabled = File.Exists(Core.PathIn(root, "Bin/TimeSplitters.App.exe"));
            installed.Click += delegate {
                Status.Text = "Opening your installed launcher…";
                // During a run this only cancels, so the run ends through its own path and then
                // calls Finish(false). Outside a run, for example on the download-failure screen,
                // it calls Finish directly.
                if (running) stop.Cancel(); else Finish(false);
            };
            ((Button)Window.FindName("Retry")).Click += async delegate {
                // After a failed launch, Retry tries the launch again instead of repeating the
                // update check.
                if (launchFailed) { Finish(false); return; }
                await Start();
            };
            ((Button)Window.FindName("Folder")).Click += delegate { OpenDirectory(root); };
            ((Button)Window.FindName("Logs")).Click += delegate {
                OpenDirectory(Core.PathIn(root, ".launcher"));
            };
            // Closing during a run is held back: the run is cancelled and, once it reaches Finish,
            // closeRequested skips the launch and Finish closes with finished set. When no run is
            // active the close goes through untouched.
            Window.Closing += (s, e) => {
                if (finished || !running) return;
                e.Cancel = true;
                closeRequested = true;
                stop.Cancel();
            };
            // Returning here leaves Loaded unhooked, so a preview window never checks or launches
            // anything.
            if (preview) return;
            Window.Loaded += async delegate { await Start(); };
        }
        /// <summary>
        /// A failure to open the folder is logged and a hint is appended to the status. The
        /// EndsWith check keeps repeated clicks from stacking the same hint.
        /// </summary>
        private void OpenDirectory(string directory) {
            try { openDirectory(directory); }
            catch (Exception e) {
                LauncherLog.Write(root, "Startup folder could not open: " + e);
                const string fallback = "\nWindows couldn't open the folder. You can open it manually in File Explorer.";
                if (!Status.Text.EndsWith(fallback, StringComparison.Ordinal))
                    Status.Text += fallback;
            }
        }
        private async Task Start() {
            if (running) return;
            running = true;
            var generation = ++attempt;
            bool downloading = false, launching = false;
            // Resets the UI left by a previous failed run so a retry starts from the checking
            // state.
            Progress.IsIndeterminate = true; Progress.Value = 0;
            ((Button)Window.FindName("Retry")).Visibility = Visibility.Collapsed;
            ((Button)Window.FindName("Logs")).Visibility = Visibility.Collapsed;
            ((TextBlock)Window.FindName("Version")).Visibility = Visibility.Visible;
            ((TextBlock)Window.FindName("Heading")).Text = "Checking launcher updates…";
            launching = false;
            using (var client = new ReleaseClient()) {
                try {
                    // With skip set or the game running, the whole block is bypassed and the
                    // method falls straight through to Finish(false).
                    if (!skip && !Core.GameRunning()) {
                        // A null result means no update for this channel, and the installed
                        // application is started.
                        Release release = await SelfUpdate.CheckWithTimeout(client,
                                SelfUpdate.PreviewChannel(root), TimeSpan.FromSeconds(8), stop.Token);
                        if (release != null) {
                            ((TextBlock)Window.FindName("Heading")).Text = "Updating launcher…";
                            Status.Text = "Preparing launcher v" + release.Tag + "…";
                            // Linked to stop, so this token fires either when the user cancels or
                            // when two minutes pass.
                            using (var installTimeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
                                installTimeout.CancelAfter(TimeSpan.FromMinutes(2));
                                var progress = new TransferProgress(value => {
                                    // Ignores reports once the run has ended, a newer run has
                                    // begun or the user has cancelled.
                                    if (!running || generation != attempt || stop.IsCancellationRequested) return;
                                    // The Verifying and Preparing phases have no measurable
                                    // percent, so the bar spins instead of filling.
                                    Progress.IsIndeterminate = value.Phase == "Verifying" || value.Phase == "Preparing";
                                    Progress.Value = value.Percent;
                                    Status.Text = "Launcher v" + release.Tag + " · " + value.Summary;
                                });
                                // From this point a failure shows the recovery screen instead of
                                // quietly starting the installed application.
                                downloading = true;
                                if (await SelfUpdate.Prepare(root, release, client, progress, installTimeout.Token)) {
                                    // A cancel that arrives just as preparation succeeds still
                                    // wins: the throw lands in the catch, which falls through to
                                    // Finish(false).
                                    stop.Token.ThrowIfCancellationRequested();
                                    string helper = Core.PathIn(root, ".launcher/self-helper.exe");
                                    // The running executable is copied over any earlier helper.
                                    // The helper is then started with the quoted root and this
                                    // process id.
                                    AntivirusErrors.Copy(Assembly.GetExecutingAssembly().Location, helper, true);
                                    var start = new ProcessStartInfo(helper,
                                        "--apply-launcher " + SelfUpdate.Quote(root) + " " + Process.GetCurrentProcess().Id) {
                                        WorkingDirectory = root, UseShellExecute = true
                                    };
                                    AntivirusErrors.Start(start);
                                    // Tells Finish the helper has taken over, so it closes without
                                    // starting the installed application.
                                    launching = true;
                                }
                            }
                        }
                        // Logged only when the check completed without throwing.
                        LauncherLog.Write(root, release == null
                                ? "Startup: no launcher update published for this channel."
                                : "Startup: checked launcher " + release.Tag);
                    }
                } catch (Exception e) {
                    LauncherLog.Write(root, "Startup update skipped: " + e);
                    // Only failures after the download began and not caused by the user get the
                    // recovery screen. Check failures and user cancels fall through to start the
                    // installed application.
                    if (downloading && !stop.IsCancellationRequested) {
                        // A cancellation while stop is untouched can only come from the two-minute
                        // timer, so it is reported as a timeout; for example, a stall at 2:00
                        // reads as a timed-out download.
                        RecoveryInfo recovery = RecoveryInfo.From(e is OperationCanceledException
                                ? new TimeoutException("Launcher download timed out.") : e, true);
                        // The window grows from 360 to 490 so the longer recovery message has
                        // room.
                        Window.Height = 490;
                        ((TextBlock)Window.FindName("Heading")).Text = recovery.Title;
                        Status.Text = recovery.Message;
                        Progress.IsIndeterminate = false; Progress.Value = 0;
                        ((TextBlock)Window.FindName("Version")).Visibility = Visibility.Collapsed;
                        ((Button)Window.FindName("Retry")).Visibility = Visibility.Visible;
                        ((Button)Window.FindName("Logs")).Visibility = Visibility.Visible;
                        // running is cleared before returning so Retry and Close work again.
                        // Finish is not called, so the window stays open.
                        running = false;
                        return;
                    }
                }
            }
            running = false;
            Finish(launching);
        }
        /// <summary>
        /// With handedOff true or a close already requested, the window simply closes. Otherwise
        /// the application is started first, and a launch error keeps the window open.
        /// </summary>
        private void Finish(bool handedOff) {
            if (!handedOff && !closeRequested) {
                try { startApplication(); }
                catch (Exception e) {
                    // A Win32Exception's native error code is added to the log line; other
                    // exceptions log without it.
                    Win32Exception win32 = e as Win32Exception;
                    LauncherLog.Write(root, "Startup application launch failed" + (win32 == null
                            ? "" : " (Windows error " + win32.NativeErrorCode + ")") + ": " + e);
                    RecoveryInfo recovery = RecoveryInfo.LauncherStart(e, Core.PathIn(root, "Bin/TimeSplitters.App.exe"));
                    // From now on Retry calls Finish instead of Start.
                    launchFailed = true;
                    Window.Height = 490;
                    ((TextBlock)Window.FindName("Heading")).Text = recovery.Title;
                    Status.Text = recovery.Message;
                    Progress.IsIndeterminate = false; Progress.Value = 0;
                    ((TextBlock)Window.FindName("Version")).Visibility = Visibility.Collapsed;
                    ((Button)Window.FindName("Continue")).Visibility = Visibility.Collapsed;
                    var retry = ((Button)Window.FindName("Retry"));
                    retry.Content = recovery.RetryLabel;
                    retry.Visibility = Visibility.Visible;
                    ((Button)Window.FindName("Folder")).Visibility = Visibility.Visible;
                    ((Button)Window.FindName("Logs")).Visibility = Visibility.Visible;
                    // Returns without setting finished. Because running is false, the Closing
                    // handler still lets the user close the window.
                    return;
                }
            }
            // Set before Close so the Closing handler does not treat this as a mid-run close.
            finished = true;
            Window.Close();
        }
    }
}
