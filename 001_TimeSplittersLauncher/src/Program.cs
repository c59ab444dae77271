/*
 * Chooses a mode from the command line. With no arguments it starts the launcher executable in the
 * installation root. With --apply or --rollback it runs a helper window that applies a game
 * change. With a --render flag and an output path it lays out one launcher screen and writes it as
 * a PNG. With --from-bootstrap it waits for the bootstrapper, takes a per-installation mutex,
 * recovers interrupted work and runs the launcher window. Failures in all of these paths are
 * logged under the root, shown in a message box, and give exit code 1.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace TimeSplitters.Launcher
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Running as TimeSplitters.App.exe, the executable sits one folder below the root, so
            // root moves to the parent; TrimEnd removes the trailing separator so that GetParent
            // returns the real parent rather than the same folder.
            string root=Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            if(Path.GetFileName(Assembly.GetExecutingAssembly().Location)==
                Core.AppName)
                root=Directory.GetParent(root.TrimEnd(Path.DirectorySeparatorChar)).FullName;
            try
            {
                // args[1] is the installation root and args[2] the parent process id; a
                // non-numeric id throws and reaches the catch below, returning 1.
                if(args.Length==3 && (args[0]=="--apply" || args[0]=="--rollback"))
                    return Helper(args[0],Path.GetFullPath(args[1]),int.Parse(args[2]));
                bool repairPreview=args.Length==2 && args[0]=="--render-repair-preview";
                bool diagnosticsPreview=args.Length==2 &&
                    args[0]=="--render-diagnostics-preview";
                bool newsPreview=args.Length==2 && args[0]=="--render-news-preview";
                bool consolePreview=args.Length==2 && args[0]=="--render-console-preview";
                bool versionsPreview=args.Length==2 && args[0]=="--render-versions-preview";
                bool graphicsSettings=args.Length==2 &&
                    args[0]=="--render-settings-graphics";
                bool discordSettings=args.Length==2 &&
                    args[0]=="--render-settings-discord";
                bool audioSettings=args.Length==2 &&
                    args[0]=="--render-settings-audio";
                bool settingsPreview=audioSettings || discordSettings ||
                    graphicsSettings || (args.Length==2 &&
                    args[0]=="--render-settings-preview");
                bool preview=consolePreview || versionsPreview || newsPreview ||
                    repairPreview || diagnosticsPreview || settingsPreview ||
                    args.Length==2 && args[0]=="--render-preview";
                // The bootstrapper passes its process id, optionally followed
                // by --offline.
                bool fromBootstrap=(args.Length==2 || args.Length==3 &&
                    args[2]=="--offline") && args[0]=="--from-bootstrap";
                // Offline mode holds only when a third argument is present, and fromBootstrap has
                // already required that argument to be --offline.
                OfflineSession.Enabled=fromBootstrap && args.Length==3;
                if(args.Length==0)
                {
                    // Without arguments, hand over to the launcher executable
                    // in the installation root.
                    AntivirusErrors.Start(new ProcessStartInfo(
                        Core.PathIn(root,Core.LauncherName)){
                        WorkingDirectory=root,UseShellExecute=true});
                    return 0;
                }
                // Any other argument shape, such as a single argument or an unknown flag, goes
                // through the catch block and exits with 1.
                if(!preview && !fromBootstrap)
                    throw new ArgumentException("Unknown launcher arguments.");
                if(fromBootstrap) SelfUpdate.WaitForParent(int.Parse(args[1]));
                using(var mutex=new System.Threading.Mutex(false,Core.MutexName(root)))
                {
                    bool owned;
                    // A mutex abandoned by a launcher that exited without releasing it is still
                    // acquired, so a crashed launcher does not block the next start.
                    try{owned=mutex.WaitOne(0);}
                    catch(System.Threading.AbandonedMutexException){owned=true;}
                    // Preview renders take the mutex too, so they also return 2 while a launcher
                    // is open for the same root.
                    if(!owned)
                    {
                        MessageBox.Show("The launcher is already open for this installation.",
                            "TimeSplitters");
                        return 2;
                    }
                    try
                    {
                        // Recovery runs before the UI starts, so no background
                        // work can race with it.
                        bool recovered=!preview && Core.Recover(root);
                        if(!preview) TexturePack.Recover(root);
                        var app=new Application();
                        var window=new LauncherWindow(root,preview);
                        if(!preview) new LauncherAppearance(window);
                        if(preview)
                        {
                            if(settingsPreview)
                                window.ShowSettings(audioSettings?3:discordSettings?2:
                                    graphicsSettings?1:0);
                            if(repairPreview || diagnosticsPreview)
                                window.ShowMaintenance(diagnosticsPreview);
                            if(newsPreview)
                                window.ShowNews();
                            if(versionsPreview)
                                window.ShowVersions();
                            if(consolePreview)
                                window.ShowConsole();
                            // The window is never shown, so the panel is measured and arranged by
                            // hand at a fixed 1152 by 772 size, and the window background is
                            // copied onto it so the bitmap includes it.
                            var view=window.Window;
                            var panel=(System.Windows.Controls.Panel)view.Content;
                            panel.Background=view.Background;
                            const int width=1152,height=772;
                            panel.Measure(new Size(width,height));
                            panel.Arrange(new Rect(0,0,width,height));
                            panel.UpdateLayout();
                            var bitmap=new RenderTargetBitmap(width,height,96,96,
                                System.Windows.Media.PixelFormats.Pbgra32);
                            bitmap.Render(panel);
                            var encoder=new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmap));
                            // args[1] is the output path, and an existing file there is
                            // overwritten.
                            using(var output=File.Create(args[1]))encoder.Save(output);
                            // The application is never run for a preview; the finally below still
                            // releases the mutex.
                            return 0;
                        }
                        if(recovered) window.SetStatus("Recovered an interrupted update. Your previous files have been restored.");
                        // Blocks until the launcher window closes, and the finally then releases
                        // the mutex on the thread that acquired it.
                        app.Run(window.Window);
                    }
                    finally{mutex.ReleaseMutex();}
                }
                return 0;
            }
            catch(Exception error)
            {
                // A logging failure is ignored so the message box still appears.
                try{Log(root,error.ToString());}catch{}
                MessageBox.Show(error.Message+"\n\nDetails are in .launcher\\launcher.log.",
                    "TimeSplitters — Launcher",MessageBoxButton.OK,MessageBoxImage.Hand);
                return 1;
            }
        }

        public static void Log(string root,string text)
        {
            LauncherLog.Write(root,text);
        }

        // A native update window stays visible until the exact game transaction
        // has finished and the normal launcher is ready to reopen.
        private static int Helper(string action,string root,int parent)
        {
            // Returns the value RunHelper returned, or 1 if it threw.
            var app=new Application();
            var page=new UpdateWindowPage(
                action=="--rollback"?"Restoring previous game":"Installing game update",
                "Waiting for the launcher to close",
                "Keep this window open. The launcher will reopen when installation finishes.");
            var status=page.Status;
            var window=new Window{Title="TimeSplitters · Updating",FontFamily=Ui.Serif,
                Width=620,Height=360,Content=page.View,Background=page.View.Background,
                Foreground=System.Windows.Media.Brushes.White,
                ResizeMode=ResizeMode.NoResize,
                WindowStartupLocation=WindowStartupLocation.CenterScreen};
            // The update window always uses a dark title bar.
            WindowTheme.Attach(window,()=>true);
            bool finished=false,started=false;
            int result=1;
            // Closing is cancelled until the work ends; the finally sets finished before it calls
            // Close, so that close goes through.
            window.Closing+=(s,e)=>{if(!finished)e.Cancel=true;};
            window.ContentRendered+=async(s,e)=>
            {
                // ContentRendered can fire more than once, and started limits the update to the
                // first render.
                if(started)return;
                started=true;
                try
                {
                    // Progress<string> is created on the UI thread, so messages reported from the
                    // worker are posted back to it before the status text changes.
                    using(var progress=new UpdateProgress(root,
                        new System.Progress<string>(message=>status.Text=message)))
                        result=await Task.Run(()=>RunHelper(action,root,parent,true,progress));
                }
                catch(Exception error)
                {
                    LauncherLog.Write(root,error.ToString());
                    MessageBox.Show(window,error.Message,
                        "TimeSplitters — Update failed");
                }
                finally
                {
                    finished=true;
                    window.Close();
                }
            };
            app.Run(window);
            return result;
        }

        internal static int RunHelper(string action,string root,int parent,
            bool relaunch,IProgress<string> progress=null)
        {
            // Both callbacks act only when relaunch is true: one restarts the launcher, and the
            // other shows the error, taking the text from RecoveryInfo when AntivirusErrors.Find
            // recognises the error.
            return UpdateRestart.ApplyGame(root,parent,action=="--rollback",
                () => {if(relaunch) AntivirusErrors.Start(LauncherPlatform.RestartInfo(root));},
                errorValue => {if(relaunch) MessageBox.Show(
                    (AntivirusErrors.Find(errorValue)==null?errorValue.Message:
                    RecoveryInfo.From(errorValue,false).Message)+
                    "\n\nKeep the .launcher folder for recovery. Details: .launcher\\launcher.log",
                    "TimeSplitters — Update failed",MessageBoxButton.OK,MessageBoxImage.Hand);},
                progress);
        }
    }
}
