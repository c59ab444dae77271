/*
 * Starts the launcher, or runs one of its side modes chosen by the command-line arguments. Preview
 * flags are handed to the main application before any lock is taken. Normal start, post-update
 * start and splash rendering all hold a per-installation named mutex. The self-update helper mode
 * also takes that mutex, waiting up to 30 seconds for it, then installs the pending launcher and
 * relaunches it. WindowTheme keeps a window's title-bar theme in step with the system setting
 * while that window is open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
namespace TimeSplitters.Launcher {
/// <summary>
/// Instances stay alive only through the event handlers they attach to the window, and those
/// handlers are detached again on Closed.
/// </summary>
sealed class WindowTheme{
 readonly Window window;readonly Func<bool> readDark;HwndSource source;
 [System.Runtime.InteropServices.DllImport("dwmapi.dll")]static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
 /// <summary>
 /// Reports light (false) under high contrast, when the key is missing, and on any of the three
 /// caught registry errors; it reports dark only when the value is the integer 0.
 /// </summary>
 internal static bool SystemDark(){if(SystemParameters.HighContrast) return false;try{using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))return key!=null&&Equals(key.GetValue("AppsUseLightTheme"),0);}catch(System.Security.SecurityException){return false;}catch(UnauthorizedAccessException){return false;}catch(IOException){return false;}}
 internal static void Attach(Window window){Attach(window,SystemDark);}
 internal static void Attach(Window window,Func<bool> readDark){new WindowTheme(window,readDark);}
 /// <summary>
 /// If the window handle already exists, SourceInitialized has already fired, so the setup runs
 /// straight away.
 /// </summary>
 WindowTheme(Window window,Func<bool> readDark){this.window=window;this.readDark=readDark;window.SourceInitialized+=Initialized;window.Closed+=Closed;if(new WindowInteropHelper(window).Handle!=IntPtr.Zero)Initialized(null,EventArgs.Empty);}
 /// <summary>
 /// The null check keeps a second call from adding the message hook twice.
 /// </summary>
 void Initialized(object sender,EventArgs args){if(source!=null)return;source=HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);source.AddHook(Message);Refresh();}
 /// <summary>
 /// Null means nothing has been applied yet, so the first Refresh always calls into DWM.
 /// </summary>
 bool? applied;
 /// <summary>
 /// The applied value is stored only when the call succeeds, so a failed call is tried again on the
 /// next refresh.
 /// </summary>
 void Refresh(){var dark=readDark();if(applied==dark)return;var value=dark?1:0;try{if(DwmSetWindowAttribute(source.Handle,20,ref value,4)>=0)applied=dark;}catch(DllNotFoundException){return;}catch(EntryPointNotFoundException){return;}}
 /// <summary>
 /// Every message passes through unhandled; the two watched messages only trigger a re-read of the
 /// theme setting.
 /// </summary>
 IntPtr Message(IntPtr hwnd,int message,IntPtr wp,IntPtr lp,ref bool handled){if(message==26||message==794)Refresh();return IntPtr.Zero;}
 void Closed(object sender,EventArgs args){if(source!=null&&!source.IsDisposed)source.RemoveHook(Message);window.SourceInitialized-=Initialized;window.Closed-=Closed;}
}
public static class Bootstrap {
 [STAThread] public static int Main(string[] args) {
  var root=Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
  try {
   // In helper mode the root comes from the arguments rather than the exe folder, and a
   // non-numeric process id falls into the catch below.
   if(args.Length==3 && args[0]=="--apply-launcher") {
    root=Path.GetFullPath(args[1]);
    return RunHelper(root,int.Parse(args[2]),true);
   }
   var afterUpdate=args.Length==1&&args[0]=="--after-self-update";
   var renderSplash=args.Length==2&&args[0]=="--render-splash";
   LauncherLog.Write(root,"Bootstrap v1.8.4: "+args.Length+" argument(s) "+DescribeArguments(args));
   int exitCode;
   // Preview requests are forwarded before the mutex, so they still run while a launcher copy is
   // open.
   if(TryForwardPreview(root,args,out exitCode)) return exitCode;
   if(args.Length!=0&&!afterUpdate&&!renderSplash) throw new ArgumentException("Unknown bootstrap arguments: "+DescribeArguments(args)+". Open TimeSplitters Launcher.exe without extra arguments for normal startup.");
   using(var mutex=new Mutex(false,Core.MutexName(root))) {
    // A zero timeout makes this a non-blocking check. An abandoned mutex still counts as owned.
    bool owned;try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
    if(!owned) {MessageBox.Show("The launcher is already open for this installation.","TimeSplitters");return 2;}
    try {
     // Splash rendering skips recovery, so it leaves installation files untouched.
     if(!renderSplash){Core.RecoverLauncher(root);Core.Recover(root);}
     var app=new Application();var splash=new StartupWindow(root,afterUpdate,renderSplash,null,null,null);
     if(renderSplash) {
      // The window background is copied onto the grid because only the grid is rendered, at
      // 620×330 pixels and 96 DPI.
      var grid=(Grid)splash.Window.Content;grid.Background=splash.Window.Background;
      grid.Measure(new Size(620,330));grid.Arrange(new Rect(0,0,620,330));grid.UpdateLayout();var bitmap=new RenderTargetBitmap(620,330,96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(grid);
      var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(args[1]))encoder.Save(stream);
      return 0;
     }
     // Run blocks until the startup window's application exits, and only then does the finally
     // release the mutex.
     app.Run(splash.Window);
    } finally {mutex.ReleaseMutex();}
   }
   return 0;
  } catch(Exception ex) {
   LauncherLog.Write(root,ex.ToString());
   MessageBox.Show(ex.Message+"\n\nDetails: .launcher\\launcher.log","TimeSplitters — Startup",MessageBoxButton.OK,MessageBoxImage.Hand);
   return 1;
  }
 }
 internal static string DescribeArguments(string[] args) {
  // For example, ten arguments give the first eight, each cut to 256 characters plus "...",
  // followed by the omission note.
  return Json.Encode(args.Take(8).Select(arg=>arg.Length>256?arg.Substring(0,256)+"...":arg).ToArray())+(args.Length>8?" (additional arguments omitted)":"");
 }
 internal static bool TryForwardPreview(string root,string[] args,out int exitCode) {
  exitCode=0;
  if(args.Length!=2||(args[0]!="--render-console-preview"&&args[0]!="--render-preview"&&args[0]!="--render-settings-preview"&&args[0]!="--render-settings-graphics"&&args[0]!="--render-settings-audio"&&args[0]!="--render-settings-discord"&&args[0]!="--render-repair-preview"&&args[0]!="--render-diagnostics-preview"&&args[0]!="--render-news-preview"&&args[0]!="--render-versions-preview")) return false;
  var app=Core.PathIn(root,Core.AppPath);Core.Require(File.Exists(app),"Launcher application files are missing: "+app+". Extract the complete launcher ZIP into this folder and try again.");
  var psi=new ProcessStartInfo(app,args[0]+" "+SelfUpdate.Quote(Path.GetFullPath(args[1]))){WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true};
  // After the 30-second limit the child is killed and given up to 5 more seconds before the
  // timeout is thrown. Otherwise the child's exit code is returned.
  using(var process=AntivirusErrors.Start(psi)){if(!process.WaitForExit(30000)){process.Kill();process.WaitForExit(5000);throw new TimeoutException("Launcher preview did not finish within 30 seconds. Close the launcher and try again.");}exitCode=process.ExitCode;}
  return true;
 }
 internal static int RunHelper(string root,int parent,bool relaunch) {
  SelfUpdate.WaitForParent(parent);
  var installed=false;
  using(var mutex=new Mutex(false,Core.MutexName(root))) {
   bool owned;
   // Unlike normal startup, the helper waits up to 30 seconds for a closing launcher to release
   // the lock.
   try{owned=mutex.WaitOne(30000);}catch(AbandonedMutexException){owned=true;}
   Core.Require(owned,"Another launcher is using this installation. No launcher update was applied.");
   try {
    Core.RecoverLauncher(root);SelfUpdate.InstallPending(root);LauncherLog.Write(root,"Launcher updated to "+SelfUpdate.InstalledVersion(root));
    Core.Write(Core.PathIn(root,".launcher/self-last-result.txt"),"Launcher updated to v"+SelfUpdate.InstalledVersion(root)+". Your game version is unchanged.");installed=true;
   } catch(Exception ex) {
    LauncherLog.Write(root,ex.ToString());
    // The result file is written whether or not the install succeeded, and the launcher is
    // relaunched in both cases; only the exit code shows the outcome.
    var message=AntivirusErrors.Find(ex)==null?ex.Message:RecoveryInfo.From(ex,false).Message;
    Core.Write(Core.PathIn(root,".launcher/self-last-result.txt"),"Launcher update did not complete. "+message+" See launcher.log for recovery details.");
   } finally {mutex.ReleaseMutex();}
  }
  if(relaunch) AntivirusErrors.Start(new ProcessStartInfo(Core.PathIn(root,Core.LauncherName),"--after-self-update"){WorkingDirectory=root,UseShellExecute=true});
  return installed?0:1;
 }
}
}
