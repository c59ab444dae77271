/*
 * Scales a fixed 940×640 layout down to fit small windows, restores the saved window placement on
 * a visible monitor, fades page content in, and adds empty-state notes to the Saves, Console and
 * Diagnostics pages. FitWindow and Remember only attach handlers to window events; nothing happens
 * until the window raises SourceInitialized, SizeChanged, DpiChanged, StateChanged or Closing.
 * EmptyStates can be called again for the same page: a weak table records which controls have
 * already been wrapped, so a second call does not wrap them twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;

namespace TimeSplitters.Launcher {
public static class LauncherAppearanceDetails {
    /// <summary>
    /// Keys are held weakly, so recording an element here does not keep a discarded page alive.
    /// </summary>
    static readonly ConditionalWeakTable<DependencyObject,object> attached=new ConditionalWeakTable<DependencyObject,object>();
    /// <summary>
    /// Returns true only the first time a key is seen, so each control is restructured once.
    /// </summary>
    static bool Mark(ConditionalWeakTable<DependencyObject,object> cache,DependencyObject key) {
        object ignored;if(cache.TryGetValue(key,out ignored)) return false;cache.Add(key,new object());return true;
    }
    static Brush Ink(string c){return(Brush)new BrushConverter().ConvertFromString(c);}

    /// <summary>
    /// The scale is min(1, width/940, height/640). A 752×512 client gives 0.8 and a 940×640 layout.
    /// A 1200×800 client gives 1, so the layout equals the client. A zero size gives a scale of 0,
    /// which falls back to 940×640.
    /// </summary>
    public static Size LayoutSize(Size client) {
        double scale=Math.Min(1,Math.Min(client.Width/940,client.Height/640));
        return scale>0?new Size(client.Width/scale,client.Height/scale):new Size(940,640);
    }
    public static void FitWindow(Window window,Grid body) {
        // DownOnly lets the Viewbox shrink the body when the client is smaller than the layout,
        // but never enlarge it.
        Viewbox viewbox=new Viewbox{Stretch=Stretch.Uniform,StretchDirection=StretchDirection.DownOnly};
        // The content is cleared first because body may still be the window's content, and an
        // element cannot have two parents.
        window.Content=null;viewbox.Child=body;window.Content=viewbox;
        Action resize=()=>{Size layout=LayoutSize(new Size(Math.Max(1,window.ActualWidth),Math.Max(1,window.ActualHeight)));body.Width=layout.Width;body.Height=layout.Height;};
        Action fit=()=>{
            // The HwndSource exists only after SourceInitialized, so earlier calls do nothing.
            var source=PresentationSource.FromVisual(window) as System.Windows.Interop.HwndSource;if(source==null)return;
            // Working-area pixels are converted to device-independent units so they can be
            // compared with Width and Height.
            var screen=System.Windows.Forms.Screen.FromHandle(source.Handle);var workArea=source.CompositionTarget.TransformFromDevice.Transform(new Vector(screen.WorkingArea.Width,screen.WorkingArea.Height));
            // The minimum size is 640×400, or the working area if that is smaller, so the window
            // can always fit on the screen.
            window.MinWidth=Math.Min(640,workArea.X);window.MinHeight=Math.Min(400,workArea.Y);window.Width=Math.Min(window.Width,workArea.X);window.Height=Math.Min(window.Height,workArea.Y);resize();
        };
        window.SourceInitialized+=(s,e)=>fit();window.SizeChanged+=(s,e)=>resize();window.DpiChanged+=(s,e)=>fit();resize();
    }
    /// <summary>
    /// The size is clamped to at least 940×640 and at most the work area, and then the position is
    /// moved inside the area. For example, with a saved rectangle of Left 1800, Width 800 and a
    /// work area of 0–1920, the width becomes 940 and Left becomes min(1800, 980) = 980.
    /// </summary>
    public static Rect Fit(Rect saved,Rect work) {
        double width=Math.Min(work.Width,Math.Max(940,saved.Width)),height=Math.Min(work.Height,Math.Max(640,saved.Height));
        return new Rect(Math.Max(work.Left,Math.Min(saved.Left,work.Right-width)),Math.Max(work.Top,Math.Min(saved.Top,work.Bottom-height)),width,height);
    }
    public sealed class Placement {public double Left,Top,Width,Height;public bool Maximized;}
    /// <summary>
    /// Rejects non-finite or very large coordinates and empty sizes, so a damaged file cannot place
    /// the window far off screen.
    /// </summary>
    static bool Valid(Placement p) { if(p==null)return false;double[] v={p.Left,p.Top,p.Width,p.Height};return v.All(x=>!double.IsNaN(x)&&!double.IsInfinity(x)&&Math.Abs(x)<100000)&&p.Width>0&&p.Height>0; }
    public static void Remember(Window window,string path) {
        // Shared between the three handlers below. It keeps the last non-minimized state, so the
        // saved flag survives a minimize.
        bool maximized=false;
        window.SourceInitialized+=(s,e)=>{try{
            // Oversized files are skipped before they are read.
            if(!File.Exists(path)||new FileInfo(path).Length>8192)return;var p=Json.Serializer().Deserialize<Placement>(File.ReadAllText(path));if(!Valid(p))return;
            var source=PresentationSource.FromVisual(window);var transform=source.CompositionTarget.TransformFromDevice;var screens=System.Windows.Forms.Screen.AllScreens.Select(screen=>{var bounds=screen.WorkingArea;var topLeft=transform.Transform(new Point(bounds.Left,bounds.Top));var size=transform.Transform(new Vector(bounds.Width,bounds.Height));return new Rect(topLeft,new Size(size.X,size.Y));}).ToArray();Rect rect=new Rect(p.Left,p.Top,p.Width,p.Height);
            // Restore the monitor containing most of the saved window instead of silently moving it to the primary display.
            var area=screens.OrderByDescending(w=>{var o=Rect.Intersect(rect,w);return o.IsEmpty?0:o.Width*o.Height;}).First();
            // If no screen overlaps the saved rectangle, every overlap is zero, so the primary
            // work area is used instead of an arbitrary screen.
            if(!screens.Any(w=>w.IntersectsWith(rect)))area=SystemParameters.WorkArea;rect=Fit(rect,area);
            // Manual startup lets Left and Top take effect. Maximizing after the normal bounds are
            // set makes a restore return to them.
            window.WindowStartupLocation=WindowStartupLocation.Manual;window.Width=rect.Width;window.Height=rect.Height;window.Left=rect.Left;window.Top=rect.Top;maximized=p.Maximized;if(maximized)window.WindowState=WindowState.Maximized;
        }catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}catch(InvalidOperationException){}};
        window.StateChanged+=(s,e)=>{if(window.WindowState!=WindowState.Minimized)maximized=window.WindowState==WindowState.Maximized;};
        // A maximized or minimized window reports RestoreBounds, so the normal-size rectangle is
        // saved. The JSON goes to a .tmp file first and only then replaces the target, so a failed
        // write leaves the previous file intact.
        window.Closing+=(s,e)=>{try{Rect bounds=window.WindowState==WindowState.Normal?new Rect(window.Left,window.Top,window.ActualWidth,window.ActualHeight):window.RestoreBounds;var p=new Placement{Left=bounds.Left,Top=bounds.Top,Width=bounds.Width,Height=bounds.Height,Maximized=maximized};if(!Valid(p))return;Directory.CreateDirectory(Path.GetDirectoryName(path));string temporary=path+".tmp";File.WriteAllText(temporary,Json.Serializer().Serialize(p));if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);}catch(IOException){}catch(UnauthorizedAccessException){}};
    }
    public static void Fade(UIElement content,bool allowed) {
        // Clears any running fade first, so opacity returns to its base value even when the fade
        // is skipped.
        content.BeginAnimation(UIElement.OpacityProperty,null);
        if(!allowed||!SystemParameters.ClientAreaAnimation||SystemParameters.HighContrast)return;
        // With FillBehavior.Stop the animated value is removed when the fade ends, so opacity does
        // not stay held by the animation.
        var animation=new DoubleAnimation(0.35,1,TimeSpan.FromMilliseconds(160)){FillBehavior=FillBehavior.Stop,EasingFunction=new SineEase{EasingMode=EasingMode.EaseOut}};Timeline.SetDesiredFrameRate(animation,30);
        content.BeginAnimation(UIElement.OpacityProperty,animation,HandoffBehavior.SnapshotAndReplace);
    }
    /// <summary>
    /// Depth-first, pre-order walk of the logical tree. Each child list is copied to an array
    /// before the walk recurses into it.
    /// </summary>
    static IEnumerable<DependencyObject> Tree(DependencyObject root) { yield return root; foreach(var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().ToArray()) foreach(var item in Tree(child)) yield return item; }
    public static void EmptyStates(DependencyObject root,string page,string installRoot) {
        if(page=="Saves") {
            // The new text still starts with the matched prefix, so repeated calls find and
            // rewrite the same block.
            var empty=Tree(root).OfType<TextBlock>().FirstOrDefault(t=>t.Text.StartsWith("No backups yet."));if(empty!=null)empty.Text="No backups yet. Create your first backup here before updating or trying another game version.";
            var choices=Tree(root).OfType<ComboBox>().First(c=>c.Name=="SaveBackupChoices");
            if(Mark(attached,choices)) {
                // The combo box is moved into a Grid at its original index, so the hint can
                // overlay it without changing the panel's order.
                var panel=(Panel)choices.Parent;int index=panel.Children.IndexOf(choices);panel.Children.Remove(choices);var grid=new Grid();
                // Not hit-testable, so clicks reach the combo box underneath. The right margin
                // leaves room at the box's edge.
                var hint=new TextBlock{Text="No backups available — create one above to enable restore.",Foreground=Ink("#9FB5C9"),FontSize=11,Margin=new Thickness(11,0,32,0),VerticalAlignment=VerticalAlignment.Center,IsHitTestVisible=false,TextWrapping=TextWrapping.Wrap};
                // Runs on every change to Items, so the hint shows and the box is disabled exactly
                // while the list is empty.
                grid.Children.Add(choices);grid.Children.Add(hint);panel.Children.Insert(index,grid);Action update=()=>{bool none=choices.Items.Count==0;hint.Visibility=none?Visibility.Visible:Visibility.Collapsed;choices.IsEnabled=!none;};((System.Collections.Specialized.INotifyCollectionChanged)choices.Items).CollectionChanged+=(s,e)=>update();update();
            }
        }
        // Same overlay pattern: the output is moved into a Grid inside its Border host, and the
        // note shows only while the text is empty or whitespace. TextChanged keeps it current.
        if(page=="Console") {var output=Tree(root).OfType<ConsoleOutput>().First(t=>t.Name=="GameConsoleOutput");if(Mark(attached,output)){var host=(Border)output.Parent;host.Child=null;var grid=new Grid();grid.Children.Add(output);var note=new StackPanel{Margin=new Thickness(24),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,IsHitTestVisible=false};note.Children.Add(new TextBlock{Text="No game output yet",FontSize=17,Foreground=Ink("#DFEAF4"),Margin=new Thickness(0,0,0,8)});note.Children.Add(new TextBlock{Text="Game logs and errors appear here after you launch the game.\nPause keeps the display still; Clear view clears only this display.\nThe original logs remain saved in the installation’s Logs folder.",FontSize=12,Foreground=Ink("#9FB5C9"),TextWrapping=TextWrapping.Wrap});note.Visibility=string.IsNullOrWhiteSpace(output.Text)?Visibility.Visible:Visibility.Collapsed;grid.Children.Add(note);host.Child=grid;output.TextChanged+=(s,e)=>note.Visibility=string.IsNullOrWhiteSpace(output.Text)?Visibility.Visible:Visibility.Collapsed;}}
        if(page=="Diagnostics") {
            // The Diagnostics XAML stays as it is; an empty-state note is added to its support options.
            var expander=Tree(root).OfType<Expander>().First(e=>e.Name=="DiagnosticsSupportOptions");var support=(StackPanel)expander.Content;
            // Found by name instead of through the weak table, so a repeat call reuses the note
            // rather than inserting another one.
            var emptyNote=support.Children.OfType<TextBlock>().FirstOrDefault(t=>t.Name=="NoGameReports");
            if(emptyNote==null){emptyNote=new TextBlock{Name="NoGameReports",Text="No game reports yet. Crash and diagnostic reports appear here when a game session creates one. Nothing is uploaded automatically.",FontSize=11,Foreground=Ink("#9FB5C9"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,4)};support.Children.Insert(0,emptyNote);}
            // Re-evaluated on every call, so the note and both report buttons follow the current
            // result of CrashReports.Latest.
            bool none=CrashReports.Latest(installRoot)==null;emptyNote.Visibility=none?Visibility.Visible:Visibility.Collapsed;foreach(var button in Tree(support).OfType<Button>().Where(b=>b.Name=="OpenCrashReport"||b.Name=="ExportCrashReport"))button.IsEnabled=!none;
        }
    }
}
}
