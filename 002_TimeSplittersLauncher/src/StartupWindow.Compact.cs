/*
 * Shows a small startup window that checks for a launcher update before opening the installed
 * application. Unless skipped or the game is running, Start checks within 8 seconds and downloads
 * and prepares any release within 2 minutes. It then copies the running executable to a helper and
 * starts it with the root and the current process id, so the window just closes. Otherwise Finish
 * launches the installed application, and a failed launch turns the window into a recovery view.
 * The button handlers, the Closing event and Start share the running, attempt, closeRequested and
 * launchFailed flags and the one cancellation source.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
namespace TimeSplitters.Launcher {
    internal sealed class StartupWindow {
        public readonly Window Window;
        private readonly string root;
        private readonly bool skip;
        private readonly Action startApplication;
        private readonly Action<string> openDirectory;
        /// <summary>
        /// finished lets a Close that comes from Finish through the Closing handler. closeRequested
        /// records a close during a run so Finish skips the launch. running blocks re-entrant Start
        /// calls. launchFailed switches Retry from updating to relaunching.
        /// </summary>
        private bool finished, closeRequested, running, launchFailed;
        /// <summary>
        /// Generation counter bumped by each Start; progress callbacks captured by an earlier run
        /// compare against it and drop themselves.
        /// </summary>
        private int attempt;
        /// <summary>
        /// Status and Progress look the control up by name on every access rather than caching it.
        /// </summary>
        private TextBlock Status { get { return (TextBlock)Window.FindName("Status"); } }
        private ProgressBar Progress { get { return (ProgressBar)Window.FindName("Progress"); } }
        /// <summary>
        /// Cancelled by Continue or by closing the window during a run; it is never replaced, so
        /// once cancelled its token stays cancelled for later runs.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// launch and openFolder can be substituted; preview builds the window without starting the
        /// update run on Loaded.
        /// </summary>
        public StartupWindow(string path, bool skipCheck, bool preview, Action launch = null, Action<string> openFolder = null) {
            root = path; skip = skipCheck;
            // The default launch passes this process's id along with the root.
            startApplication = launch ?? (() => SelfUpdate.StartApplication(root, Process.GetCurrentProcess().Id));
            // UseShellExecute is needed so a directory path is handed to the shell instead of run
            // as a program.
            openDirectory = openFolder ?? delegate(string directory) { Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true }); };
            Window = (Window)XamlReader.Parse(@"<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Title='TimeSplitters — Starting'
                Width='560' Height='310' ResizeMode='NoResize' WindowStartupLocation='CenterScreen'
                Background='#101E2D' Foreground='#E4EDF5' FontFamily='Segoe UI' ShowInTaskbar='True'>
                <Window.Resources>
                  <Style TargetType='Button'>
                    <Setter Property='Background' Value='#1B2C3E'/><Setter Property='Foreground' Value='#E4EDF5'/>
                    <Setter Property='BorderBrush' Value='#506C86'/><Setter Property='Padding' Value='10,7'/>
                    <Setter Property='VerticalAlignment' Value='Center'/><Setter Property='Cursor' Value='Hand'/>
                    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
                      <Border x:Name='Face' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='3' Padding='{TemplateBinding Padding}'>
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
                <Grid Margin='26,22'>
                  <Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='*'/></Grid.RowDefinitions>
                  <TextBlock Text='TIMESPLITTERS  /  FUTURE PERFECT' FontFamily='Bahnschrift' FontWeight='Bold' FontSize='14' Foreground='#86CDFF'/>
                  <TextBlock x:Name='Heading' Grid.Row='1' Text='Checking launcher updates…' FontSize='21' FontWeight='SemiBold' Margin='0,18,0,0'/>
                  <ScrollViewer x:Name='StatusScroll' Grid.Row='2' MaxHeight='240' VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled' Margin='0,7,0,15'><TextBlock x:Name='Status' Text='Checking GitHub Releases.' FontSize='12' Foreground='#A4B8CA' TextWrapping='Wrap'/></ScrollViewer>
                  <ProgressBar x:Name='Progress' Grid.Row='3' Height='3' IsIndeterminate='True' Background='#30485F' Foreground='#86CDFF' BorderThickness='0'/>
                  <DockPanel Grid.Row='4' Margin='0,15,0,0' VerticalAlignment='Bottom' LastChildFill='False'>
                    <StackPanel DockPanel.Dock='Left' Orientation='Horizontal'><Button x:Name='Retry' Content='Retry update' Background='#1B2C3E' Foreground='#E4EDF5' BorderBrush='#506C86' Visibility='Collapsed' Padding='8,6' Margin='0,0,8,0'/><Button x:Name='Folder' Content='Open launcher folder' Visibility='Collapsed' Padding='8,6' Margin='0,0,8,0'/><Button x:Name='Logs' Content='View logs' Background='#1B2C3E' Foreground='#E4EDF5' BorderBrush='#506C86' Visibility='Collapsed' Padding='8,6'/></StackPanel>
                    <TextBlock x:Name='Version' DockPanel.Dock='Left' Foreground='#8CA6BE' FontSize='10' VerticalAlignment='Center'/>
                    <Button x:Name='Continue' DockPanel.Dock='Right' Content='Open installed launcher' Background='#1B2C3E' Foreground='#E4EDF5' BorderBrush='#506C86' Padding='10,6' FontSize='11' Cursor='Hand'/>
                  </DockPanel>
                </Grid>
              </Window>");
            WindowTheme.Attach(Window);
            ((TextBlock)Window.FindName("Version")).Text = "LAUNCHER v1.6.2";
            // OnLoad caching decodes the icon immediately, so the resource stream can be disposed
            // right after.
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.ico")) Window.Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            Button continueButton = (Button)Window.FindName("Continue");
            // Continue is usable only when the installed application executable exists.
            continueButton.IsEnabled = File.Exists(Core.PathIn(root, "Bin/TimeSplitters.App.exe"));
            // During a run this only cancels; Start then falls through to Finish(false), which
            // opens the installed application (unless a helper was already started).
            continueButton.Click += delegate { Status.Text = "Opening your installed launcher…"; if (running) stop.Cancel(); else Finish(false); };
            Button retry = (Button)Window.FindName("Retry");
            retry.Click += async delegate {
                // After a failed launch, Retry re-attempts the launch instead of repeating the
                // update check.
                if (launchFailed) { Finish(false); return; }
                await Start();
            };
            Button folder = (Button)Window.FindName("Folder");
            folder.Click += delegate { OpenDirectory(root); };
            Button logs = (Button)Window.FindName("Logs");
            logs.Click += delegate { OpenDirectory(Core.PathIn(root, ".launcher")); };
            // Closing mid-run is deferred: the close is cancelled, the run is stopped, and Finish
            // later sees closeRequested, skips the launch and closes for real.
            Window.Closing += delegate(object sender, CancelEventArgs e) { if (!finished && running) { e.Cancel = true; closeRequested = true; stop.Cancel(); } };
            if (!preview) {
                Window.Loaded += async delegate { await Start(); };
            }
        }
        private void OpenDirectory(string directory) {
            try {
                openDirectory(directory);
            } catch (Exception ex) {
                LauncherLog.Write(root, "Startup folder could not open: " + ex);
                // The hint is appended once; repeated failed clicks find it already at the end and
                // add nothing.
                if (!Status.Text.EndsWith("\nWindows couldn't open the folder. You can open it manually in File Explorer.",
                    StringComparison.Ordinal))
                    Status.Text += "\nWindows couldn't open the folder. You can open it manually in File Explorer.";
            }
        }
        private async Task Start() {
            // A second call while a run is active returns immediately; otherwise the run gets a
            // fresh generation number.
            if (running) return; running = true; int generation = ++attempt;
            launchFailed = false; Progress.IsIndeterminate = true; Progress.Value = 0;
            ((Button)Window.FindName("Retry")).Visibility = Visibility.Collapsed;
            ((Button)Window.FindName("Logs")).Visibility = Visibility.Collapsed;
            ((TextBlock)Window.FindName("Version")).Visibility = Visibility.Visible;
            ((TextBlock)Window.FindName("Heading")).Text = "Checking launcher updates…";
            // downloadStarted separates failures during the check, which are logged and then
            // proceed to a normal launch, from failures once a download began, which show recovery
            // UI. helperStarted decides whether Finish launches or just closes.
            bool downloadStarted = false, helperStarted = false;
            using (ReleaseClient client = new ReleaseClient()) {
                try {
                    // The update is skipped entirely when requested or while the game is running,
                    // going straight to Finish(false).
                    if (!skip && !Core.GameRunning()) {
                        Release release = await SelfUpdate.CheckWithTimeout(client, SelfUpdate.PreviewChannel(root),
                            TimeSpan.FromSeconds(8), stop.Token);
                        if (release != null) {
                            ((TextBlock)Window.FindName("Heading")).Text = "Updating launcher…";
                            Status.Text = "Preparing launcher v" + release.Tag + "…";
                            // The linked source cancels on either the shared stop token or the
                            // 2-minute limit, so a timeout shows up as cancellation while stop
                            // itself is not cancelled.
                            using (CancellationTokenSource transferStop = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
                                transferStop.CancelAfter(TimeSpan.FromMinutes(2));
                                TransferProgress progress = new TransferProgress(delegate(TransferSnapshot value) {
                                    // Updates from a stale generation, a finished run or a
                                    // cancelled run are ignored.
                                    if (!running || generation != attempt || stop.IsCancellationRequested) return;
                                    // Verifying and Preparing have no meaningful percentage, so
                                    // the bar switches to indeterminate for them.
                                    Progress.IsIndeterminate = value.Phase == "Verifying" || value.Phase == "Preparing";
                                    Progress.Value = value.Percent; Status.Text = "Launcher v" + release.Tag + " · " + value.Summary;
                                });
                                downloadStarted = true;
                                // A false result starts no helper, and the run ends in a normal
                                // launch of the installed application.
                                bool prepared = await SelfUpdate.Prepare(root, release, client, progress, transferStop.Token, false);
                                if (prepared) {
                                    // A Continue or close that arrived after preparation stops the
                                    // helper from being started.
                                    stop.Token.ThrowIfCancellationRequested();
                                    string helper = Core.PathIn(root, ".launcher/self-helper.exe");
                                    // The helper is a copy of this executable, started with
                                    // --apply-launcher, the quoted root and this process id.
                                    AntivirusErrors.Copy(Assembly.GetExecutingAssembly().Location, helper, true);
                                    ProcessStartInfo start = new ProcessStartInfo(helper, "--apply-launcher " + SelfUpdate.Quote(root) + " " + Process.GetCurrentProcess().Id);
                                    start.WorkingDirectory = root; start.UseShellExecute = true;
                                    AntivirusErrors.Start(start);
                                    helperStarted = true;
                                }
                            }
                        }
                        LauncherLog.Write(root, release == null ? "Startup: no launcher update published for this channel." : "Startup: checked launcher " + release.Tag);
                    }
                } catch (Exception ex) {
                    LauncherLog.Write(root, "Startup update skipped: " + ex);
                    // For example, a 2-minute timeout during download leaves stop uncancelled and
                    // is reported as a TimeoutException. A user cancel, or any error before the
                    // download, skips this block and ends in Finish.
                    if (downloadStarted && !stop.IsCancellationRequested) {
                        RecoveryInfo recovery = RecoveryInfo.From(ex is OperationCanceledException
                            ? new TimeoutException("Launcher download timed out.")
                            : ex, true);
                        // The window grows to 490 so the recovery text and buttons fit.
                        Window.Height = 490;
                        ((TextBlock)Window.FindName("Heading")).Text = recovery.Title;
                        Status.Text = recovery.Message;
                        Progress.IsIndeterminate = false; Progress.Value = 0;
                        ((TextBlock)Window.FindName("Version")).Visibility = Visibility.Collapsed;
                        ((Button)Window.FindName("Retry")).Visibility = Visibility.Visible;
                        ((Button)Window.FindName("Logs")).Visibility = Visibility.Visible;
                        // Returns without Finish so the window stays open; Retry runs Start again
                        // with a new generation.
                        running = false; return;
                    }
                }
            }
            running = false;
            // With helperStarted true the window only closes, since the helper takes over from
            // here.
            Finish(helperStarted);
        }
        /// <summary>
        /// handedOff means a helper was started; otherwise the installed application is launched
        /// unless a close was requested mid-run.
        /// </summary>
        private void Finish(bool handedOff) {
            if (!handedOff && !closeRequested) {
                try {
                    startApplication();
                } catch (Exception ex) {
                    Win32Exception win32 = ex as Win32Exception;
                    // For a Win32Exception the native error code is added to the log line.
                    LauncherLog.Write(root, "Startup application launch failed" + (win32 == null ? "" : " (Windows error " + win32.NativeErrorCode + ")") + ": " + ex);
                    RecoveryInfo recovery = RecoveryInfo.LauncherStart(ex, Core.PathIn(root, "Bin/TimeSplitters.App.exe"));
                    // From now on Retry calls Finish(false) to try the launch again instead of
                    // rerunning the update.
                    launchFailed = true;
                    Window.Height = 490;
                    ((TextBlock)Window.FindName("Heading")).Text = recovery.Title;
                    Status.Text = recovery.Message;
                    Progress.IsIndeterminate = false; Progress.Value = 0;
                    ((TextBlock)Window.FindName("Version")).Visibility = Visibility.Collapsed;
                    ((Button)Window.FindName("Continue")).Visibility = Visibility.Collapsed;
                    Button retry = (Button)Window.FindName("Retry");
                    retry.Content = recovery.RetryLabel;
                    retry.Visibility = Visibility.Visible;
                    ((Button)Window.FindName("Folder")).Visibility = Visibility.Visible;
                    ((Button)Window.FindName("Logs")).Visibility = Visibility.Visible;
                    // Returns before Close so the recovery view stays on screen.
                    return;
                }
            }
            // finished is set before Close so the Closing handler never cancels this close.
            finished = true; Window.Close();
        }
    }
}
