/*
 * Starts the launcher and keeps a window's title bar in step with the Windows light or dark app
 * setting. Main picks a mode from its arguments: a helper mode that installs a pending launcher
 * update, preview modes handed to Bin/TimeSplitters.App.exe, a mode that renders the splash screen
 * to a PNG, and normal startup. Normal startup and the helper both take a mutex named from the
 * installation root, so only one of them works on an installation at a time. Startup failures are
 * written to the launcher log, shown in a message box and turned into exit code 1.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Converters;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Linq;
namespace TimeSplitters.Launcher {
    /// <summary>
    /// Sets DWM attribute 20 (immersive dark mode) on the window's handle and sets it again when
    /// Windows reports a setting or theme change.
    /// </summary>
    sealed class WindowTheme{
        /// <summary>
        /// applied stays null until a DWM call succeeds, so the first Refresh always tries, and a
        /// failed call is retried on the next message.
        /// </summary>
        readonly Window window;readonly Func<bool> readDark;HwndSource source;bool? applied;
        [DllImport("dwmapi.dll",EntryPoint="DwmSetWindowAttribute")]static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
        /// <summary>
        /// Dark only when AppsUseLightTheme reads as 0. High contrast, a missing key or value, or a
        /// registry access error all give light.
        /// </summary>
        internal static bool SystemDark(){if(SystemParameters.HighContrast)return false;try{using(RegistryKey key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))return key!=null&&Object.Equals(key.GetValue("AppsUseLightTheme"),0);}
        catch(SecurityException){return false;}catch(UnauthorizedAccessException){return false;}catch(IOException){return false;}}
        /// <summary>
        /// The new instance is kept alive only by the handlers it subscribes on the window.
        /// </summary>
        internal static void Attach(Window window){Attach(window,SystemDark);}internal static void Attach(Window window,Func<bool> readDark){new WindowTheme(window,readDark);}
        /// <summary>
        /// If the handle already exists, SourceInitialized has already fired, so Initialized is
        /// called here. Its source check stops a second hook from being added.
        /// </summary>
        WindowTheme(Window window,Func<bool> readDark){this.window=window;this.readDark=readDark;window.SourceInitialized+=Initialized;window.Closed+=Closed;if(new WindowInteropHelper(window).Handle!=IntPtr.Zero)Initialized(null,EventArgs.Empty);}
        void Initialized(object sender,EventArgs args){if(source!=null)return;source=HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);source.AddHook(Message);Refresh();}
        /// <summary>
        /// Only an HRESULT of zero or more records the state. A missing dwmapi.dll or entry point
        /// is ignored and leaves the title bar unchanged.
        /// </summary>
        void Refresh(){bool dark=readDark();if(applied==dark)return;int value=dark?1:0;try{if(DwmSetWindowAttribute(source.Handle,20,ref value,4)>=0)applied=dark;}catch(DllNotFoundException){}catch(EntryPointNotFoundException){}}
        /// <summary>
        /// Reacts to WM_SETTINGCHANGE and WM_THEMECHANGED. It leaves handled false and returns
        /// zero, so the window still processes every message.
        /// </summary>
        IntPtr Message(IntPtr hwnd,int message,IntPtr wp,IntPtr lp,ref bool handled){if(message==0x001A||message==0x031A)Refresh();return IntPtr.Zero;}
        /// <summary>
        /// Unhooks and unsubscribes so the window no longer keeps this instance alive.
        /// </summary>
        void Closed(object sender,EventArgs args){if(source!=null&&!source.IsDisposed)source.RemoveHook(Message);window.SourceInitialized-=Initialized;window.Closed-=Closed;}
    }
    public static class Bootstrap {
        [STAThread]
        public static int Main(string[] args) {
            string root = System.IO.Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            try {
                // Helper form: --apply-launcher <root> <parent process id>. A pid that is not a
                // number makes int.Parse throw, and the catch below reports that.
                if (args.Length == 3 && args[0] == "--apply-launcher") {
                    root = System.IO.Path.GetFullPath(args[1]);
                    // root is replaced before the call, so a failure is logged under the target
                    // installation.
                    return RunHelper(root, int.Parse(args[2]), true);
                }
                bool afterSelfUpdate = args.Length == 1 && args[0] == "--after-self-update";
                bool renderSplash = args.Length == 2 && args[0] == "--render-splash";
                // Logged before validation, so rejected arguments still appear in the log.
                LauncherLog.Write(root, "Bootstrap v1.6.2: " + args.Length + " argument(s) " + DescribeArguments(args));
                int exitCode;
                // Previews are forwarded before the mutex is taken, so they can run while a
                // launcher is open.
                if (TryForwardPreview(root, args, out exitCode)) return exitCode;
                if (args.Length != 0 && !afterSelfUpdate && !renderSplash)
                    throw new ArgumentException("Unknown bootstrap arguments: " + DescribeArguments(args) + ". Open TimeSplitters Launcher.exe without extra arguments for normal startup.");
                using (Mutex single = new Mutex(false, Core.MutexName(root))) {
                    bool owns;
                    // WaitOne(0) does not block. An abandoned mutex means the last owner ended
                    // without releasing it, and ownership passes here anyway.
                    try { owns = single.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
                    if (!owns) { MessageBox.Show("The launcher is already open for this installation.", "TimeSplitters"); return 2; }
                    try {
                        // Splash rendering skips recovery, so producing the image does not change
                        // the installation.
                        if (!renderSplash) {
                            Core.RecoverLauncher(root);
                            Core.Recover(root);
                        }
                        Application app = new Application();
                        StartupWindow startup = new StartupWindow(root, afterSelfUpdate, renderSplash, null, null);
                        // The window is never shown. Its grid is laid out at 544x270 and rendered
                        // at 96 DPI, so one pixel equals one device-independent unit. The window
                        // background is copied onto the grid because rendering the grid alone
                        // would leave it out.
                        if (renderSplash) {
                            var content = (Grid)startup.Window.Content;
                            content.Background = startup.Window.Background;
                            content.Measure(new Size(544d, 270d));
                            content.Arrange(new Rect(0d, 0d, 544d, 270d));
                            content.UpdateLayout();
                            var bitmap = new RenderTargetBitmap(544, 270, 96d, 96d, PixelFormats.Pbgra32);
                            bitmap.Render(content);
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmap));
                            // args[1] is the output path. File.Create replaces any existing file.
                            using (var output = File.Create(args[1])) encoder.Save(output);
                            return 0;
                        }
                        app.Run(startup.Window);
                    } finally {
                        // Runs once app.Run returns, on the thread that took the mutex, which
                        // ReleaseMutex requires.
                        single.ReleaseMutex();
                    }
                }
                return 0;
            } catch (Exception ex) {
                LauncherLog.Write(root, ex.ToString());
                MessageBox.Show(ex.Message + "\n\nDetails: .launcher\\launcher.log", "TimeSplitters — Startup", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
        /// <summary>
        /// Keeps at most 8 arguments and cuts each to 256 characters plus "...". Ten arguments give
        /// eight encoded entries followed by the omission note.
        /// </summary>
        internal static string DescribeArguments(string[] args)
        {
            return Json.Encode(args.Take(8).Select(delegate(string arg) {
                return arg.Length > 256 ? arg.Substring(0, 256) + "..." : arg;
            }).ToArray()) + (args.Length > 8 ? " (additional arguments omitted)" : "");
        }
        internal static bool TryForwardPreview(string root, string[] args, out int exitCode)
        {
            exitCode = 0;
            // Only these flags followed by exactly one path are forwarded.
            bool selected = args.Length == 2 && (args[0] == "--render-preview" || args[0] == "--render-settings-preview" || args[0] == "--render-settings-graphics" || args[0] == "--render-settings-audio" || args[0] == "--render-repair-preview" || args[0] == "--render-diagnostics-preview" || args[0] == "--render-news-preview" || args[0] == "--render-versions-preview");
            if (!selected) return false;
            string app = Core.PathIn(root, "Bin/TimeSplitters.App.exe");
            Core.Require(File.Exists(app), "Launcher application files are missing: " + app + ". Extract the complete launcher ZIP into this folder and try again.");
            // The path is made absolute against the current directory, because the child runs with
            // root as its working directory.
            ProcessStartInfo rendering = new ProcessStartInfo(app, args[0] + " " + SelfUpdate.Quote(System.IO.Path.GetFullPath(args[1]))) { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true };
            using (Process process = AntivirusErrors.Start(rendering)) {
                // After 30 seconds the child is killed and given up to 5 seconds to exit, then a
                // timeout is thrown.
                if (!process.WaitForExit(30000)) { process.Kill(); process.WaitForExit(5000); throw new TimeoutException("Launcher preview did not finish within 30 seconds. Close the launcher and try again."); }
                exitCode = process.ExitCode;
            }
            return true;
        }
        /// <summary>
        /// Waits for the parent to exit, then installs the pending update under the mutex and
        /// writes the outcome to .launcher/self-last-result.txt. On success or failure it can then
        /// start the launcher again.
        /// </summary>
        internal static int RunHelper(string root, int parent, bool relaunch) {
            SelfUpdate.WaitForParent(parent);
            bool applied = false;
            using (Mutex mutex = new Mutex(false, Core.MutexName(root))) {
                bool owns;
                // Waits up to 30 seconds here, unlike Main's non-blocking check, so a closing
                // launcher has time to release the mutex.
                try { owns = mutex.WaitOne(30000); }
                catch (AbandonedMutexException) { owns = true; }
                Core.Require(owns, "Another launcher is using this installation. No launcher update was applied.");
                try {
                    Core.RecoverLauncher(root);
                    SelfUpdate.InstallPending(root);
                    LauncherLog.Write(root, "Launcher updated to " + SelfUpdate.InstalledVersion(root));
                    Core.Write(Core.PathIn(root, ".launcher/self-last-result.txt"), "Launcher updated to v" + SelfUpdate.InstalledVersion(root) + ". Your game version is unchanged.");
                    applied = true;
                } catch (Exception ex) {
                    LauncherLog.Write(root, ex.ToString());
                    // Errors that AntivirusErrors.Find recognises get the message from
                    // RecoveryInfo. All other errors keep their own message.
                    string message = AntivirusErrors.Find(ex) == null ? ex.Message : RecoveryInfo.From(ex, false).Message;
                    Core.Write(Core.PathIn(root, ".launcher/self-last-result.txt"), "Launcher update did not complete. " + message + " See launcher.log for recovery details.");
                } finally { mutex.ReleaseMutex(); }
            }
            // The launcher is restarted with --after-self-update even when installing failed.
            if (relaunch) AntivirusErrors.Start(new ProcessStartInfo(Core.PathIn(root, "TimeSplitters Launcher.exe"), "--after-self-update") { WorkingDirectory = root, UseShellExecute = true });
            // The exit code is 0 only when the update was installed.
            return applied ? 0 : 1;
        }
    }
}
