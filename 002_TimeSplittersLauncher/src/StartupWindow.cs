/*
 * Runs the launcher's startup step in a window built from inline XAML. On load, Start checks for a
 * newer launcher release, has SelfUpdate prepare it, and hands the install to a copied helper
 * process; otherwise it calls Finish, which opens the installed app. The shared flags running,
 * finished, closeRequested, launchFailed and offlineRequested, together with the single stop
 * token, decide what each button and the Closing event do. A failed check calls ShowOfflineChoice,
 * and a failed app launch turns the window into a recovery screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace TimeSplitters.Launcher {
/// <summary>
/// Holds the window plus the state shared by its button handlers and the async Start run.
/// </summary>
internal sealed class StartupWindow {
 /// <summary>
 /// stop is created once and never replaced; cancelling it ends the current check or download,
 /// whether Continue or a window close triggered it.
 /// </summary>
 public readonly Window Window; readonly string root; readonly bool skip; readonly Action startApplication; readonly Action<string> openDirectory; readonly CancellationTokenSource stop = new CancellationTokenSource();
 /// <summary>
 /// attempt counts Start runs so that progress callbacks from an older run can tell they are stale.
 /// </summary>
 bool finished, closeRequested, running, launchFailed, offlineRequested; readonly Func<CancellationToken,Task> checkOverride; int attempt;
 /// <summary>
 /// Looks the element up by its x:Name on every access rather than caching it.
 /// </summary>
 TextBlock Status { get { return (TextBlock)Window.FindName("Status"); } }
 ProgressBar Progress { get { return (ProgressBar)Window.FindName("Progress"); } }
 /// <summary>
 /// check, when supplied, replaces the whole update check and download; launch and openFolder
 /// replace the app start and the shell folder opening.
 /// </summary>
 public StartupWindow(string path, bool skipCheck, bool preview, Action launch = null, Action<string> openFolder = null, Func<CancellationToken,Task> check = null) {
  // The default launch lambda reads offlineRequested when it runs, so the Play offline handler's
  // flag, set just before Finish, reaches SelfUpdate.StartApplication.
  root = path; skip = skipCheck; checkOverride = check; startApplication = launch ?? (() => SelfUpdate.StartApplication(root, Process.GetCurrentProcess().Id, offlineRequested)); openDirectory = openFolder ?? (directory => Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true }));
  // Later code finds Status, Progress, Heading, Version, Retry, Folder, Logs, Continue,
  // OfflineActions, TryAgainOffline and PlayOffline by name and casts them, so renaming one here
  // breaks that lookup at runtime.
  Window = (Window)XamlReader.Parse("<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\r\n                xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Title='TimeSplitters — Starting'\r\n                Width='620' Height='360' ResizeMode='NoResize' WindowStartupLocation='CenterScreen'\r\n                Background='#071321' Foreground='#E4EDF5' FontFamily='Georgia' ShowInTaskbar='True'>\r\n                <Window.Resources>\r\n                  <Style TargetType='Button'>\r\n                    <Setter Property='Background' Value='#1B2C3E'/><Setter Property='Foreground' Value='#E4EDF5'/>\r\n                    <Setter Property='BorderBrush' Value='#4779A0'/><Setter Property='Padding' Value='10,7'/>\r\n                    <Setter Property='VerticalAlignment' Value='Center'/><Setter Property='Cursor' Value='Hand'/>\r\n                    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>\r\n                      <Border x:Name='Face' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='0' Padding='{TemplateBinding Padding}'>\r\n                        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>\r\n                      </Border>\r\n                      <ControlTemplate.Triggers>\r\n                        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Face' Property='Opacity' Value='0.8'/></Trigger>\r\n                        <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Face' Property='BorderBrush' Value='#FFFFFF'/></Trigger>\r\n                        <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Face' Property='Opacity' Value='0.4'/></Trigger>\r\n                      </ControlTemplate.Triggers>\r\n                    </ControlTemplate></Setter.Value></Setter>\r\n                  </Style>\r\n                </Window.Resources>\r\n                <Grid Background='#071321'><Grid Margin='28,24'>\r\n                  <Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>\r\n                  <Border BorderBrush='#294E70' BorderThickness='0,0,0,1' Padding='0,0,0,14'><TextBlock Text='TIMESPLITTERS  /  FUTURE PERFECT' FontSize='11' Foreground='#85D4FF'/></Border>\r\n                  <TextBlock x:Name='Heading' Grid.Row='1' Text='Checking launcher updates…' FontSize='25' FontWeight='Normal' Margin='0,20,0,0'/>\r\n                  <ScrollViewer x:Name='StatusScroll' Grid.Row='2' MaxHeight='240' VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled' Margin='0,7,0,15'><TextBlock x:Name='Status' Text='Checking GitHub Releases.' FontSize='13' Foreground='#B4C7D8' TextWrapping='Wrap'/></ScrollViewer>\r\n                  <ProgressBar x:Name='Progress' Grid.Row='3' Height='3' IsIndeterminate='True' Background='#30485F' Foreground='#65C7FF' BorderThickness='0'/>\r\n                  <StackPanel Grid.Row='4' Margin='0,18,0,0'>\r\n                    <TextBlock x:Name='Version' Foreground='#8CA6BE' FontSize='10' Margin='0,0,0,10'/>\r\n                    <UniformGrid Columns='3'>\r\n                      <Button x:Name='Retry' Content='Retry update' Visibility='Collapsed' MinHeight='38' Margin='0,0,4,0'/>\r\n                      <Button x:Name='Folder' Content='Open launcher folder' Visibility='Collapsed' MinHeight='38' Margin='4,0'/>\r\n                      <Button x:Name='Logs' Content='View logs' Visibility='Collapsed' MinHeight='38' Margin='4,0,0,0'/>\r\n                    </UniformGrid>\r\n                    <Button x:Name='Continue' Content='Open installed launcher' Background='#85D4FF' Foreground='#091C2C' BorderBrush='#D6EDFF' MinHeight='38' HorizontalAlignment='Stretch' Margin='0,10,0,0'/>\r\n                    <UniformGrid x:Name='OfflineActions' Rows='1' Columns='2' Visibility='Collapsed' Margin='0,10,0,0'>\r\n                      <Button x:Name='TryAgainOffline' Content='Try again' MinHeight='38' Margin='0,0,5,0'/>\r\n                      <Button x:Name='PlayOffline' Content='Play offline' Background='#85D4FF' Foreground='#091C2C' MinHeight='38' Margin='5,0,0,0'/>\r\n                    </UniformGrid>\r\n                  </StackPanel>\r\n                </Grid></Grid>\r\n              </Window>"); WindowTheme.Attach(Window, () => true);
  ((TextBlock)Window.FindName("Version")).Text = "LAUNCHER v1.8.4" + (LocalReleaseSource.Active ? " · TEST-ONLY LOCAL RELEASE SOURCE" : "");
  // BitmapCacheOption.OnLoad decodes the image at once, which is why the stream can be disposed
  // straight after.
  var icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.ico");
  try { Window.Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad); } finally { if (icon != null) icon.Dispose(); }
  ((Button)Window.FindName("TryAgainOffline")).Click += async (s, e) => { await Start(); };
  ((Button)Window.FindName("PlayOffline")).Click += (s, e) => { offlineRequested = true; OfflineSession.Enabled = true; Finish(false); };
  // Disabled when the app executable is missing. During a run, the click only cancels stop:
  // Start's catch sees the cancellation, skips the offline choice, and its final Finish(false)
  // opens the app. Outside a run, it opens the app directly.
  var open = (Button)Window.FindName("Continue"); open.IsEnabled = File.Exists(Core.PathIn(root,Core.AppPath)); open.Click += (s, e) => { Status.Text = "Opening your installed launcher…"; if (running) stop.Cancel(); else Finish(false); };
  ((Button)Window.FindName("Retry")).Click += async (s, e) => { if (launchFailed) Finish(false); else await Start(); };
  ((Button)Window.FindName("Folder")).Click += (s, e) => OpenDirectory(root);
  ((Button)Window.FindName("Logs")).Click += (s, e) => OpenDirectory(Core.PathIn(root, ".launcher"));
  // A close during a run is deferred. The close is cancelled and flagged, stop is cancelled, and
  // when Start ends, Finish sees closeRequested and closes without launching anything.
  Window.Closing += (s, e) => { if (!finished && running) { e.Cancel = true; closeRequested = true; stop.Cancel(); } };
  // Preview windows never start the check on their own.
  if (!preview) Window.Loaded += async (s, e) => await Start();
 }
 /// <summary>
 /// Failures are logged, and the note is appended only if Status doesn't already end with it, so
 /// repeated failures don't stack copies.
 /// </summary>
 void OpenDirectory(string directory) {
  try { openDirectory(directory); } catch (Exception e) { LauncherLog.Write(root, "Startup folder could not open: " + e); const string note = "\nWindows couldn't open the folder. You can open it manually in File Explorer."; if (!Status.Text.EndsWith(note, StringComparison.Ordinal)) Status.Text += note; }
 }
 /// <summary>
 /// Returns at once while a run is active, so double clicks can't start two checks. It clears the
 /// offline flags so a retry after the offline choice goes online again.
 /// </summary>
 async Task Start() {
  if (running) return; running = true; offlineRequested = false; OfflineSession.Enabled = false; ((FrameworkElement)Window.FindName("OfflineActions")).Visibility = Visibility.Collapsed; ((Button)Window.FindName("Continue")).Visibility = Visibility.Visible; var generation = ++attempt; Progress.IsIndeterminate = true; Progress.Value = 0; ((Button)Window.FindName("Retry")).Visibility = Visibility.Collapsed; ((Button)Window.FindName("Logs")).Visibility = Visibility.Collapsed;
  ((TextBlock)Window.FindName("Version")).Visibility = Visibility.Visible; ((TextBlock)Window.FindName("Heading")).Text = "Checking launcher updates…"; var ready = false;
  // The client is disposed when the check ends, including when it throws.
  using (var client = new ReleaseClient()) {
   try {
    // The override is awaited alone and publishes nothing, so ready stays false and Finish opens
    // the installed app.
    if (checkOverride != null) await checkOverride(stop.Token);
    else if (!skip && !Core.GameRunning()) {
     // Reached only when not skipped and no game is running; otherwise nothing is checked and
     // Finish(false) opens the app. The check gets an 8-second limit, and a null release means
     // there is nothing to install.
     Release release = await SelfUpdate.CheckWithTimeout(client, SelfUpdate.PreviewChannel(root), TimeSpan.FromSeconds(8), stop.Token);
     if (release != null) {
      ((TextBlock)Window.FindName("Heading")).Text = "Updating launcher…"; Status.Text = "Preparing launcher v" + release.Tag + "…";
      // The linked token fires on stop or after two minutes. The two-minute limit leaves stop
      // untouched, so any exception it causes reaches the catch as a failure and shows the offline
      // choice.
      using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
       cancel.CancelAfter(TimeSpan.FromMinutes(2));
       // Ignores callbacks from a superseded run: after one retry, attempt is 2, so a late
       // callback carrying generation 1 returns early. The bar is indeterminate during the
       // Verifying and Preparing phases and shows Percent otherwise.
       var progress = new TransferProgress(value => { if (!running || generation != attempt || stop.IsCancellationRequested) return; Progress.IsIndeterminate = value.Phase == "Verifying" || value.Phase == "Preparing"; Progress.Value = value.Percent; Status.Text = "Launcher v" + release.Tag + " · " + value.Summary; });
       // A false result leaves ready false, so the installed app opens as if no release
       // existed.
       if (await SelfUpdate.Prepare(root,release,client,progress,cancel.Token,false)) {
       // If Continue or a close cancelled stop during preparation, this throws before the helper
       // is created, so nothing is handed off. The helper is a copy of this executable.
       stop.Token.ThrowIfCancellationRequested(); var helper = Core.PathIn(root,".launcher/self-helper.exe"); AntivirusErrors.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location,helper,true);
        // The helper receives the quoted root and this process's id. ready = true makes Finish
        // skip startApplication and only close the window.
        var start=new ProcessStartInfo(helper,"--apply-launcher "+SelfUpdate.Quote(root)+" "+Process.GetCurrentProcess().Id); start.WorkingDirectory=root; start.UseShellExecute=true; AntivirusErrors.Start(start); ready=true;
        }
       }
      }
     // Logged only when the check completed without an exception.
     LauncherLog.Write(root, release == null ? "Startup: no launcher update published for this channel." : "Startup: checked launcher " + release.Tag);
    }
   }
   catch (Exception e) { LauncherLog.Write(root, "Startup update unavailable: " + e); if (!stop.IsCancellationRequested) { running=false; ShowOfflineChoice(e); return; } }
  }
  // Reached after success, a skipped check or a cancelled one; an uncancelled failure has already
  // returned through ShowOfflineChoice. running is cleared first so that a later close isn't
  // deferred.
  running=false; Finish(ready);
 }
 /// <summary>
 /// Height goes back to 360, undoing the 490 used by the recovery layout. Play offline is enabled
 /// only when the app executable exists.
 /// </summary>
 internal void ShowOfflineChoice(Exception error) {
  Window.Height = 360; ((TextBlock)Window.FindName("Heading")).Text = "Launcher update unavailable"; Status.Text = "Try checking again, or play using your installed launcher. An internet connection is only needed to download updates."; Progress.IsIndeterminate = false; Progress.Value = 0;
  // Continue is hidden as well, so the two offline buttons are the only way forward.
  foreach (var name in new[] { "Retry", "Folder", "Logs", "Continue" }) ((Button)Window.FindName(name)).Visibility = Visibility.Collapsed;
  ((FrameworkElement)Window.FindName("OfflineActions")).Visibility = Visibility.Visible; ((Button)Window.FindName("PlayOffline")).IsEnabled = File.Exists(Core.PathIn(root,Core.AppPath));
 }
 /// <summary>
 /// When the helper took over, or a close was requested, it skips launching and only marks the
 /// close as deliberate before closing. A launch failure logs any Windows error code and fills the
 /// window from RecoveryInfo at height 490. It sets launchFailed so Retry repeats only the launch,
 /// and returns with the window open.
 /// </summary>
 void Finish(bool handedOff) { if (!handedOff && !closeRequested) try { startApplication(); } catch (Exception e) { var native = e as Win32Exception; LauncherLog.Write(root, "Startup application launch failed" + (native == null ? "" : " (Windows error " + native.NativeErrorCode + ")") + ": " + e); RecoveryInfo recovery = RecoveryInfo.LauncherStart(e, Core.PathIn(root,Core.AppPath)); ((FrameworkElement)Window.FindName("OfflineActions")).Visibility = Visibility.Collapsed; launchFailed = true; Window.Height=490; ((TextBlock)Window.FindName("Heading")).Text=recovery.Title; Status.Text=recovery.Message; Progress.IsIndeterminate=false; Progress.Value=0; ((TextBlock)Window.FindName("Version")).Visibility=Visibility.Collapsed; ((Button)Window.FindName("Continue")).Visibility=Visibility.Collapsed; var retry=(Button)Window.FindName("Retry"); retry.Content=recovery.RetryLabel; retry.Visibility=Visibility.Visible; ((Button)Window.FindName("Folder")).Visibility=Visibility.Visible; ((Button)Window.FindName("Logs")).Visibility=Visibility.Visible; return; } finished=true; Window.Close(); }
}
}
