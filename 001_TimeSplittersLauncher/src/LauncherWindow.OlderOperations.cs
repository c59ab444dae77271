/*
 * Runs the launcher window's longer operations: news rendering, the repair and diagnostics pages,
 * update checks and downloads, hand-off to the update helper, game data import, and game launch
 * and monitoring. The shared flags busy, checking and gameMonitoring guard against re-entry.
 * Refresh recomputes enabled states and labels from those flags and from files under root, so code
 * changes the flags and then calls Refresh. MaintenanceOperation wraps page work with those flags,
 * progress and a retry panel. Play looks for a newer release, then LaunchGame starts the game and
 * hands the process to CompleteLaunchPreparation and MonitorGame. MonitorGame clears the flags
 * when the game exits and opens diagnostics after a non-zero exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
namespace TimeSplitters.Launcher;


public sealed partial class LauncherWindow {
/// <summary>
/// News items are loaded on the thread pool, and all controls are built inside one synchronous
/// Dispatcher.Invoke.
/// </summary>
async Task RefreshNews(){try{
// The NewsList panel is looked up before the await, and its Children collection is used later on
// the dispatcher.
UIElementCollection units=((Panel)Window.FindName("NewsList")).Children;
SetStatus("Loading updates...");
IReadOnlyList<NewsItem> items=await Task.Run(()=>NewsClient.Load(root));
// An InvalidOperationException while building the controls is handled inside this delegate. Any
// other exception comes back out of Invoke and reaches the outer catch.
Program.Dispatcher.Invoke(()=>{try{
units.Clear();
// Builds one card. On a native surface it returns a fixed-height border of tiles, and the text
// panel built above is not used. Otherwise it returns a simple bordered text panel.
Border card(NewsItem item,int index){
StackPanel text=new StackPanel{Margin=new(0)};
if(!string.IsNullOrEmpty(item.Image)){
// The image box is 277 by 154 and crops to fill. The same width, 277, is passed to
// ImageLoader.FromUri.
Image image=new Image{Width=277,Height=154,Stretch=Stretch.UniformToFill,Margin=new(0,0,0,8)};
RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.LowQuality);
image.Source=ImageLoader.FromUri(item.Image!,277);
text.Children.Add(image);
}
text.Children.Add(Units.Make("♫  "+item.Date,15,FontWeights.Medium,"BrandTruth Sky",VerticalAlignment.Center,new(0,0,0,8)));
text.Children.Add(Units.Make(item.Title,17.5,FontWeights.Bold,"BrandTruth Sky",VerticalAlignment.Center,new(0,0,0,8),TextWrapping.Wrap));
text.Children.Add(Units.Make(item.Body,14.5,FontWeights.Normal,"BrandMuted",VerticalAlignment.Center,new(0,0,0,8),TextWrapping.Wrap));
StackPanel? stack=null;
#pragma warning disable CA1416
if(NativeSurface.IsNative){stack=new StackPanel();
foreach(NewsTile tile in NewsModel.Tiles){int tileIndex=index/2;
Dictionary<string,object> rendered=NativeSurface.RenderTile(new Dictionary<string,object>{{"X",tile.X},{"Y",tile.Y},{"Width",tile.Width},{"Height",tile.Height},},tile.Style,"BrandSurface","BrandBorder",tile.Color("background","BrandTruth Navy"),tile.Color("border","BrandTruth Sky"),tile.Color("accent","BrandTruth Sky"));
Border surface=(Border)rendered["Root"],accent=(Border)rendered["Accent"];
accent.Width=Math.Max(1d,(double)rendered["AccentWidth"]);
// The right and bottom margins are what is left of the tile after its offset and the surface
// border. For example, X=10, Width=200 and a right border of 2 give a right margin of 188.
DockPanel panel=new DockPanel{Margin=new(tile.X,tile.Y,tile.Width-tile.X-(double)surface.BorderThickness.Right,tile.Height-tile.Y-(double)surface.BorderThickness.Bottom)};
DockPanel.SetDock(accent,Dock.Left);
// The content width is scaled by 280/285, so a content width of 285 becomes 280.
Grid content=new Grid{Margin=new(NewsModel.ScaleX(tile.ContentX-tile.X),NewsModel.ScaleY(tile.ContentY-tile.Y),0,0),Height=NewsModel.ScaleY(tile.ContentHeight),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Width=tile.ContentWidth*280/285};
// Only items at index FirstTileItem+TileCount or later get a data context and a click handler that
// opens that item's URL through OpenNewsLink.
if(index>=NewsModel.FirstTileItem+NewsModel.TileCount){content.DataContext=items[index];
content.MouseLeftButtonUp+=(sender,args)=>OpenNewsLink(items[index].Url);}
Image tileImage=new Image{Stretch=Stretch.UniformToFill};
tileImage.Source=ImageLoader.FromResource(GameImages.Source,tile.Source,Brushes.Black);
// The mask height is formatted with the invariant culture, so the path text uses a period as the
// decimal separator in every locale.
AddImage(content,tileImage,tile.Mask,"M "+tile.Mask.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
content.Children.Add(Units.Make(tile.Title,tile.TitleSize,FontWeights.Bold,"BrandColor1",VerticalAlignment.Top,new(0,NewsModel.ScaleY(tile.TitleY-tile.ContentY),0,0),TextWrapping.NoWrap));
content.Children.Add(Units.Make("None",tile.BodySize,FontWeights.Normal,"BrandMuted",VerticalAlignment.Top,new(NewsModel.ScaleX(tile.ContentWidth),NewsModel.ScaleY(tile.BodyY-tile.ContentY),0,0),TextWrapping.NoWrap));
panel.Children.Add(accent);
panel.Children.Add(content);
surface.Child=panel;
stack.Children.Add(surface);
}
// The corner radius works out to 27.6/4 = 6.9, and the outline width is scaled horizontally by
// NewsModel.
return new Border{BorderThickness=new(NewsModel.ScaleX(NewsModel.CardOutlineWidth)),BorderBrush=(Brush)Program.Resource("BrandBorder"),Background=(Brush)Program.Resource("BrandSurface"),CornerRadius=new(27.6/4),Height=272,VerticalAlignment=VerticalAlignment.Top,Child=stack};
}
#pragma warning restore CA1416
return new Border{CornerRadius=new(4),BorderThickness=new(3),BorderBrush=(Brush)Program.Resource("BrandBorder"),Background=(Brush)Program.Resource("BrandPanel"),Child=text};
}
StackPanel containers=(StackPanel)Window.FindName("NewsContainers");
containers.Children.Clear();
// Items are packed into horizontal rows of at most 3 units; a featured item takes 2 units and
// others take 1. For example, featured, normal, normal fill one row (2, then 3), and a further
// item starts a new row because 3+1 > 3.
List<StackPanel> rows=new List<StackPanel>{new StackPanel{Orientation=Orientation.Horizontal}};
int width=0;
for(int count=0;count<items.Count;count++){NewsItem item=items[count];
if(width+(item.Featured?2:1)>3){
// Each row closed here gets a 16-unit bottom margin before it is added. The final row is added
// after the loop, without that margin.
rows[rows.Count-1].Margin=new(0,0,0,16);
containers.Children.Add(rows[rows.Count-1]);
rows.Add(new StackPanel{Orientation=Orientation.Horizontal});
width=0;
}
#pragma warning disable CA1416
// On a native surface, a featured item also fills the named image, title and body elements of
// every tile after the first three, skipping tiles whose elements are not found.
if(item.Featured&&NativeSurface.IsNative){
#pragma warning restore CA1416
foreach(NewsTile tile in NewsModel.Tiles.Skip(3))if(Units.Get($"TileImage{tile.Number}") is Image image&&Units.Get($"TileTitle{tile.Number}") is TextBlock textBlock1&&Units.Get($"TileBody{tile.Number}") is TextBlock textBlock2){
ImageSource source=ImageLoader.FromUri(item.Image!,0);
if(tile.Number==0&&tile.Crop is{} crop&&source is BitmapSource source1){
// The crop is clamped to the image. Width and height are capped at the pixel size, and the origin
// is moved so the rectangle stays inside. For example, a 400-pixel-wide image with crop X=350 and
// width 100 is cut at X=300.
int cropWidth=Math.Min(source1.PixelWidth,crop.Width),cropHeight=Math.Min(source1.PixelHeight,crop.Height),cropX=Math.Min(Math.Max(crop.X,0),source1.PixelWidth-cropWidth),cropY=Math.Min(Math.Max(crop.Y,0),source1.PixelHeight-cropHeight);
source=new CroppedBitmap(source1,new(cropX,cropY,cropWidth,cropHeight));
}
image.Source=source;
// The three titles come from neighbouring items, wrapping with modulo. With 6 tiles, 4 items and
// count=1, indices (1+3)%4=0, (1+4)%4=1 and (1+5)%4=2 are used.
textBlock1.Text=NewsModel.Featured(tile.Number,item,items[(count+NewsModel.Tiles.Count-3)%items.Count].Title,items[(count+NewsModel.Tiles.Count-2)%items.Count].Title,items[(count+NewsModel.Tiles.Count-1)%items.Count].Title);
textBlock2.Text=tile.Number==4?"Read the full update notes in the launcher.":"";
}
}
width+=item.Featured?2:1;
rows[rows.Count-1].Children.Add(card(item,count));
}
// The last row is added only if it has at least one card, so an empty trailing row is dropped.
if(rows[rows.Count-1].Children.Count>0)containers.Children.Add(rows[rows.Count-1]);
// The NewsList card shows the first featured item, or the first item when none is featured, and is
// built with index 0.
NewsItem selected=items.FirstOrDefault(item=>item.Featured)??items[0];
units.Add(card(selected,0));
SetStatus("Updates loaded.");
}catch(Exception ex){
// Only the exception type name is logged. Both news panels are cleared, so no half-built cards
// stay on screen.
if(ex is InvalidOperationException){
Program.Log(root,"News display fault: "+ex.GetType().Name);
foreach(string containerName in new[]{"NewsContainers","NewsList"}){
Panel? container=(Panel?)Units.Get(containerName);
container?.Children.Clear();
}
SetStatus("Updates are temporarily unavailable.");
return;
}else
throw;
}});
}catch(Exception error){
Program.Log(root,"News load/display fault: "+error.GetType().Name);
Program.Dispatcher.Invoke(()=>{
foreach(string containerName in new[]{"NewsContainers","NewsList"}){
Panel? container=(Panel?)Units.Get(containerName);
container?.Children.Clear();
}
SetStatus(error is OutOfMemoryException?"Updates need more memory; the launcher stayed running.":error is StackOverflowException?"Updates were too deeply nested; the launcher stayed running.":error is InvalidOperationException?"Updates are temporarily unavailable.":"News is temporarily unavailable.");
});
}}

/// <summary>
/// The same page type serves two roles. With diagnostics it is stored as diagnosticsPage and gets
/// the crash, export and report handlers; otherwise it is stored as repairPage and gets the verify
/// and repair handlers. Handler failures go to Fail.
/// </summary>
MaintenancePage CreateMaintenancePage(bool diagnostics){MaintenancePage page=new MaintenancePage(diagnostics,true);
page.Retry.Click+=(s,e)=>page.RetryRecovery();
page.ViewLogs.Click+=(s,e)=>OpenFolder(".launcher/logs");
page.Cancel.Click+=(s,e)=>page.CancelOperation();
if(diagnostics){
diagnosticsPage=page;
page.OpenCrash.Click+=(s,e)=>Open(CrashReports.DumpsDirectory(root));
page.ExportCrash.Click+=(s,e)=>{
SaveFileDialog dialog=new SaveFileDialog{FileName="timesplitters-futureperfect-diagnostics.json",Filter="Diagnostic files (*.json)|*.json"};
// The export runs only when the dialog returns true, and it overwrites the chosen file with root's
// .launcher/diagnostics.json.
if(dialog.ShowDialog(Window)==true)try{File.Copy(Core.PathIn(root,".launcher/diagnostics.json"),dialog.FileName,true);SetStatus("Diagnostics exported.");}catch(Exception ex){Fail(ex);}
};
page.Refresh.Click+=async(s,e)=>{
try{await RefreshDiagnostics().ConfigureAwait(true);}catch(Exception ex){Fail(ex);}
};page.ReportBug.Click+=(s,e)=>OpenDiagnosticIssue(false);
page.RequestEnhancement.Click+=(s,e)=>OpenDiagnosticIssue(true);
// Copying needs diagnosticsReady; otherwise only a status hint is shown.
page.Copy.Click+=(s,e)=>{try{if(!diagnosticsReady){SetStatus("Refresh diagnostics before preparing a GitHub report.");return;}
Clipboard.SetText(DiagnosticIssueDraft.Create(false,page.Report.Text).ClipboardText);SetStatus("Diagnostic details copied.");}catch(Exception ex){Fail(ex);}};
}else{
repairPage=page;
page.OpenFiles.Click+=(s,e)=>OpenFolder(".");
page.VerifyGame.Click+=async(s,e)=>{try{await VerifyFiles(false).ConfigureAwait(true);}catch(Exception ex){Fail(ex);}};
page.VerifyLauncher.Click+=async(s,e)=>{try{await VerifyFiles(true).ConfigureAwait(true);}catch(Exception ex){Fail(ex);}};
page.RepairGame.Click+=async(s,e)=>{try{await RepairFiles(false).ConfigureAwait(true);}catch(Exception ex){Fail(ex);}};
page.RepairLauncher.Click+=async(s,e)=>{try{await RepairFiles(true).ConfigureAwait(true);}catch(Exception ex){Fail(ex);}};
page.SetVerification(gameVerification,launcherVerification);
}
return page;}

/// <summary>
/// This method and RefreshDiagnostics call each other. Here diagnosticsReady is set before
/// RefreshDiagnostics runs, so the pair stops after one install. If MaintenanceOperation returns
/// early because busy is set, the flag stays false and nothing repeats.
/// </summary>
async Task EnsureDiagnostics(){
if(diagnosticsReady){await RefreshDiagnostics();return;}
await MaintenanceOperation(diagnosticsPage!,async token=>{token.ThrowIfCancellationRequested();await DiagnosticsService.EnsureInstalled(root).ConfigureAwait(true);diagnosticsReady=true;await RefreshDiagnostics().ConfigureAwait(true);},false).ConfigureAwait(true);
}

/// <summary>
/// EnsureDiagnostics is started for both pages and is not awaited, so its exceptions stay in the
/// discarded task. Focus then moves to the page's first action.
/// </summary>
public void ShowMaintenance(bool diagnostics){_=EnsureDiagnostics();maintenanceArea!.Show(diagnostics);if(diagnostics)diagnosticsPage!.Retry.Focus();else repairPage!.VerifyGame.Focus();}
/// <summary>
/// If busy is already set, the method returns without running anything. Otherwise it sets busy and
/// checking and runs operation with the window's lifetime token. A failure shows a recovery panel
/// whose retry runs the same operation again, unless the lifetime has been cancelled. All flags are
/// reset in finally.
/// </summary>
async Task MaintenanceOperation(MaintenancePage page,Func<CancellationToken,Task> operation,bool download=false){
// Cancel is enabled only after operation returns its task, that is, after the operation reaches
// its first await.
if(busy)return;busy=true;checking=true;try{Refresh();retryOperation=null;page.ClearRecovery();page.SetBusy(true,Core.GameRunning());page.Progress.IsIndeterminate=true;SetStatus(String.Empty);try{Task task=operation(lifetime.Token);page.Cancel.IsEnabled=true;await task.ConfigureAwait(true);if(!lifetime.IsCancellationRequested)SetStatus("Done.");}catch(Exception error){
if(!lifetime.IsCancellationRequested)page.ShowRecovery(error,()=>MaintenanceOperation(page,operation,download),download);}finally{page.Progress.IsIndeterminate=false;page.Cancel.IsEnabled=false;}
}finally{busy=false;checking=false;Refresh();}
}
async Task VerifyFiles(bool launcher){await MaintenanceOperation(repairPage!,async token=>{
// Progress is reported from the worker thread through Dispatcher.Invoke. The result replaces only
// the launcher or the game verification, and the page then shows both.
RepairPlan plan=await Task.Run(()=>Core.InspectIntegrity(root,launcher,p=>Program.Dispatcher.Invoke(()=>repairPage!.Progress.Value=p)))!.ConfigureAwait(true);token.ThrowIfCancellationRequested();
if(launcher)launcherVerification=plan.Verification;else gameVerification=plan.Verification;repairPage!.SetVerification(gameVerification,launcherVerification);
SetStatus(launcher?"Launcher integrity verified.":"Game integrity verified.");
});}
async Task RefreshDiagnostics(){
if(!diagnosticsReady){await EnsureDiagnostics();return;}
// The crash report is read on the thread pool and may be null. It is passed to the page as is.
CrashReport? report=await Task.Run(()=>DiagnosticsService.Read(root)).ConfigureAwait(true);diagnosticsPage!.ShowDiagnostics(report,root);SetStatus("Diagnostics refreshed.");
}
/// <summary>
/// Checks run in order: busy or no page, then preview mode, then (for bug reports) whether
/// diagnostics are ready. An enhancement opens the form URL with no clipboard step. A bug report
/// tries the clipboard, then the browser, and words the status from both outcomes.
/// </summary>
void OpenDiagnosticIssue(bool enhancement){
if(busy||diagnosticsPage is null)return;
if(previewMode){diagnosticsPage.Status("Preview only. GitHub drafts open from the installed launcher; no report was sent.");return;}
if(!enhancement&&!diagnosticsReady){diagnosticsPage.Status("Refresh diagnostics before preparing a GitHub report.");return;}
try{
DiagnosticIssueDraft draft=DiagnosticIssueDraft.Create(enhancement,diagnosticsPage.Report.Text);
if(enhancement){Process.Start(new ProcessStartInfo(draft.Url){UseShellExecute=true});diagnosticsPage.Status("Improvement form opened. Describe your idea and review it before submitting.");return;}
bool copied=false;
// Clipboard failures are ignored on purpose. copied records the outcome so the messages below can
// tell the user where the report is.
try{Clipboard.SetText(draft.ClipboardText);copied=true;}catch{}
try{Process.Start(new ProcessStartInfo(draft.Url){UseShellExecute=true});}catch(Exception error){diagnosticsPage.Status(copied?"Could not open the browser. The full report is copied; open GitHub Support and paste it into the report form.":"Could not open the browser or clipboard. Copy the displayed report manually, then open GitHub Support.");Program.Log(root,"GitHub draft browser handoff failed ("+error.GetType().Name+").");return;}
// The status wording depends on whether the draft needs a paste and whether the clipboard copy
// worked.
diagnosticsPage.Status(draft.RequiresPaste?(copied?"GitHub draft opened. Paste the copied full report into Launcher diagnostics (optional), complete the form, and review before submitting.":"GitHub draft opened. Clipboard unavailable: copy the report text here and paste it into Launcher diagnostics (optional)."):"GitHub draft opened with diagnostics. Complete the form, review the details, and submit when ready."+(copied?" A full copy is on your clipboard.":" Clipboard copy was unavailable."));
}catch(Exception error){diagnosticsPage.Status("Could not prepare the GitHub draft. Refresh diagnostics and try again.");Program.Log(root,"GitHub draft preparation failed ("+error.GetType().Name+").");}
}

/// <summary>
/// Shell execute lets the same call open web links, folders and files in their default handlers.
/// Failures go to Fail instead of being thrown.
/// </summary>
void Open(string path){try{Process.Start(new ProcessStartInfo(path){UseShellExecute=true});}catch(Exception ex){Fail(ex);}}
/// <summary>
/// The folder under root is created first, so opening it does not fail when it is missing.
/// </summary>
void OpenFolder(string name){try{string path=Core.PathIn(root,name);Directory.CreateDirectory(path);Open(path);}catch(Exception ex){Fail(ex);}}
/// <summary>
/// The repair runs on the thread pool with the lifetime token, then a fresh verification follows.
/// Launcher checks target root/Bin, and game checks target root itself.
/// </summary>
async Task RepairFiles(bool launcher){await MaintenanceOperation(repairPage!,async token=>{
int files=await Task.Run(()=>Core.Repair(root,launcher,p=>Program.Dispatcher.Invoke(()=>repairPage!.Progress.Value=p),token))!.ConfigureAwait(true);
token.ThrowIfCancellationRequested();
VerificationResult result=await Task.Run(()=>Core.Verify(launcher?Core.PathIn(root,"Bin"):root,launcher)).ConfigureAwait(true);
if(launcher)launcherVerification=result;else gameVerification=result;
repairPage!.SetVerification(gameVerification,launcherVerification);
// The count uses N0 with the current culture, so 1234 shows as 1,234 in an en-US locale.
string message=files>0?"Restored "+files.ToString("N0",System.Globalization.CultureInfo.CurrentCulture)+" supported files. Player progress and settings were left unchanged.":"All supported files are trustworthy. Player progress and settings were left unchanged.";
SetStatus(message);
await Dialog.InformationAsync(Window,"Repair / Verify",message).ConfigureAwait(true);
});}

/// <summary>
/// Nothing is shown once the window's lifetime is cancelled. Logging failures are swallowed, and a
/// message box appears only when AntivirusErrors.Find matches the exception.
/// </summary>
void Fail(Exception ex){if(lifetime.IsCancellationRequested)return;SetStatus(ex.Message);try{Program.Log(root,ex.ToString());}catch{}if(AntivirusErrors.Find(ex)!=null)MessageBox.Show(Window,RecoveryInfo.From(ex,false).Message,"Antivirus blocked a file",MessageBoxButton.OK,MessageBoxImage.Error);}

/// <summary>
/// Puts the home panel back to normal: recovery actions hidden, update actions and channel section
/// shown, transfer details hidden, and no retry pending.
/// </summary>
void ClearRecovery(){retryOperation=null;((Panel)Window.FindName("RecoveryActions")).Visibility=Visibility.Collapsed;((Grid)Window.FindName("UpdateActions")).Visibility=Visibility.Visible;((StackPanel)Window.FindName("UpdateChannelSection")).Visibility=Visibility.Visible;((TextBlock)Window.FindName("TransferDetails")).Visibility=Visibility.Collapsed;}
void ShowRecovery(Exception error,Func<Task> retry,bool download){
RecoveryInfo info=RecoveryInfo.From(error,download);retryOperation=retry;Bar.IsIndeterminate=false;Bar.Value=0;Text("ReleaseTitle",info.Title);Text("ReleaseDescription",info.Message);((Button)Window.FindName("RetryButton")).Content=info.RetryLabel;((Panel)Window.FindName("RecoveryActions")).Visibility=Visibility.Visible;((Grid)Window.FindName("UpdateActions")).Visibility=Visibility.Collapsed;((StackPanel)Window.FindName("UpdateChannelSection")).Visibility=Visibility.Collapsed;((TextBlock)Window.FindName("TransferDetails")).Visibility=Visibility.Collapsed;
// A cancelled operation shows as Paused and any other error as needing attention. Retry then
// becomes the primary home action.
ShowUpdateState(error is OperationCanceledException?UpdatePresentationState.Paused:UpdatePresentationState.Error);SetHomePrimaryAction("RetryButton");
SetStatus(download?"The installed release is unchanged. Retry when ready.":"You can retry or inspect the installed files.");}
/// <summary>
/// The named button becomes primary and the other four secondary. A name not in the list leaves all
/// five secondary.
/// </summary>
internal void SetHomePrimaryAction(string name){
foreach(string candidate in new[]{"PlayButton","UpdateButton","ImportButton","OpenDataButton","RetryButton"})
if(candidate==name)PageTheme.Primary(Button(candidate));else PageTheme.Secondary(Button(candidate));
}
internal void ShowUpdateState(UpdatePresentationState state){
// Showing the state already on screen does nothing. Each case sets a label, a vector path for
// Geometry.Parse and a colour; None and any unlisted value use the default case.
if(updatePresentation.HasValue&&updatePresentation.Value==state)return;updatePresentation=state;
string label,path,colour="#A7D9FA";
switch(state){
case UpdatePresentationState.Checking:label="CHECKING";path="M15,15 L21,21 M18,10 A8,8 0 1 1 2,10 A8,8 0 1 1 18,10";break;
case UpdatePresentationState.Ready:label="UP TO DATE";path="M4,12 L9,17 L20,6";colour="#A4DDCC";break;
case UpdatePresentationState.Available:label="AVAILABLE";path="M12,3 L12,16 M6,10 L12,16 L18,10 M4,18 L4,21 L20,21 L20,18";break;
case UpdatePresentationState.Downloading:label="DOWNLOADING";path="M12,3 L12,16 M6,10 L12,16 L18,10 M4,21 L20,21";break;
case UpdatePresentationState.Verifying:label="VERIFYING";path="M12,2 L21,6 L20,15 L12,22 L4,15 L3,6 Z M7,11 L11,15 L17,8";break;
case UpdatePresentationState.Paused:label="PAUSED";path="M7,4 L7,20 M17,4 L17,20";colour="#E3C794";break;
case UpdatePresentationState.Error:label="NEEDS ATTENTION";path="M12,2 L23,21 L1,21 Z M12,8 L12,14 M12,17 L12,17.5";colour="#EDB4AC";break;
default:label="NO RELEASE";path="M12,2 A10,10 0 1 1 11.9,2 M12,10 L12,17 M12,6 L12,6.5";colour="#B4C7D8";break;
}
Text("UpdateStateLabel",label);((TextBlock)Window.FindName("UpdateStateLabel")).Foreground=PageTheme.Brush(colour);
var icon=(System.Windows.Shapes.Path)Window.FindName("UpdateStateIcon");icon.Data=Geometry.Parse(path);icon.Stroke=PageTheme.Brush(colour);
// The progress bar is visible only while checking, downloading or verifying. It is indeterminate
// for checking and verifying, and its value is reset for every state except downloading.
var bar=(ProgressBar)Window.FindName("UpdateProgress");bar.Visibility=state is UpdatePresentationState.Checking or UpdatePresentationState.Downloading or UpdatePresentationState.Verifying?Visibility.Visible:Visibility.Hidden;
bar.IsIndeterminate=state == UpdatePresentationState.Checking||state==UpdatePresentationState.Verifying;if(state!=UpdatePresentationState.Downloading)bar.Value=0;
}
/// <summary>
/// The expander's open state changes only when verification flips: unverified data opens it,
/// verified data collapses it. Otherwise a user's manual expand or collapse is kept.
/// </summary>
internal void SetGameDataPresentation(bool verified,bool exists){
Expander expander=(Expander)Window.FindName("GameDataExpander");
expander.Header=verified?"Manage game data":exists?"Inspect game data":"Set up game data";
if(displayedDataVerified!=verified)expander.IsExpanded=!verified;
displayedDataVerified=verified;
Text("GameDataHint",verified?"Your game data is ready. You only need to import it once.":exists?"Existing data needs attention. Open the folder to inspect it; your files have been kept.":"Import your supported US Xbox ISO or an extracted game folder.");
((Grid)Window.FindName("ImportActions")).Visibility=exists?Visibility.Collapsed:Visibility.Visible;
Button("OpenDataButton").Visibility=exists?Visibility.Visible:Visibility.Collapsed;
}
/// <summary>
/// If the installed version cannot be read, an empty string is used. The game counts as installed
/// only with both the Bin exe and Launch.ps1. Data is valid only with default.xbe, the pak and xmv
/// folders, and an exact hash match on the xbe. Import stays disabled whenever a Data folder
/// exists, even an invalid one. The primary action is Retry if one is pending, then Update, then
/// OpenData or Import, then Play.
/// </summary>
void Refresh(){try{installed=Core.InstalledVersion(root);}catch(Exception ex){installed="";SetStatus("Installed manifest could not be read: "+ex.Message);}gameInstalled=File.Exists(Core.PathIn(root,"Bin/futureperfect_recomp.exe"))&&File.Exists(Core.PathIn(root,"Launch.ps1"));var xbe=Core.PathIn(root,"Data/default.xbe");validData=File.Exists(xbe)&&Directory.Exists(Core.PathIn(root,"Data/pak"))&&Directory.Exists(Core.PathIn(root,"Data/xmv"))&&Core.Hash(xbe)=="3cfd001a84fc3e08175d6c4b2e42ebf49577a089b5d0bd87ac724f61a41816bc";Text("InstalledLabel",installed.Length>0?installed:gameInstalled?"UNVERSIONED":"NOT INSTALLED");Text("ReadyTitle",gameInstalled&&validData?"Ready to play":gameInstalled?"Import game data":"Install game");Text("ReadyDescription",gameInstalled&&validData?"Your game is installed and ready to launch.":gameInstalled?"Import your US Xbox game once to start playing.":"Install a release, then import your US Xbox ISO.");bool dataExists=Directory.Exists(Core.PathIn(root,"Data"));if(dataExists&&!validData){Text("ReadyTitle","Check your game data.");Text("ReadyDescription","Existing Data is incomplete or unsupported. Choose Repair / Verify → Open game folder to inspect it; your files were kept.");}Text("DataLabel",validData?"●  Verified US Xbox data":dataExists?"○  Data needs attention":"○  ISO required");SetGameDataPresentation(validData,dataExists);((Button)Window.FindName("ImportButton")).IsEnabled=((Button)Window.FindName("FolderButton")).IsEnabled=!busy&&!dataExists;((Button)Window.FindName("PlayButton")).IsEnabled=!busy&&gameInstalled&&validData&&!Core.GameRunning();((Button)Window.FindName("SettingsNav")).IsEnabled=!busy&&!(!previewMode&&Core.GameRunning());((Button)Window.FindName("HomeNav")).IsEnabled=((Button)Window.FindName("NewsNav")).IsEnabled=((Button)Window.FindName("RepairNav")).IsEnabled=((Button)Window.FindName("SavesNav")).IsEnabled=!busy;
// The maintenance area is marked busy only for work other than game monitoring.
if(maintenanceArea!=null)maintenanceArea.SetBusy(busy&&!gameMonitoring);
// The update button reads Resume download when staged bytes exist. If the game is installed and
// the available release's channel differs from the installed one, it reads Switch game channel
// instead.
if(repairPage!=null)repairPage.SetBusy(busy||checking,Core.GameRunning());if(diagnosticsPage!=null)diagnosticsPage.SetBusy(busy&&!gameMonitoring||checking,Core.GameRunning());((Button)Window.FindName("GameVersionsButton")).IsEnabled=!busy&&!checking;if(versionsPage!=null)versionsPage.SetBusy(busy||checking,Core.GameRunning());((Button)Window.FindName("RetryButton")).IsEnabled=!busy&&!checking;((Button)Window.FindName("RecoveryRepairButton")).IsEnabled=!busy&&!checking;((Button)Window.FindName("RecoveryLogsButton")).IsEnabled=!busy;((Button)Window.FindName("CheckButton")).IsEnabled=!busy&&!checking;channelPicker.SetEnabled(!busy&&!checking);((Button)Window.FindName("UpdateButton")).IsEnabled=!busy&&!checking&&CanUpdate();
((Button)Window.FindName("UpdateButton")).Content=DownloadTransfer.SavedBytes(Core.PathIn(root,".launcher/downloads/game"),available)>0?"Resume download":gameInstalled?available!=null&&available.Channel!=GameChannels.Installed(root)?"Switch game channel":"Update release":"Install release";
((Button)Window.FindName("RollbackButton")).IsEnabled=!busy&&!checking&&Core.CanRollback(root)&&!Core.GameRunning();SetHomePrimaryAction(retryOperation!=null?"RetryButton":!gameInstalled?"UpdateButton":!validData?dataExists?"OpenDataButton":"ImportButton":"PlayButton");Text("ChannelBadge",PreviewChannel?"●  PREVIEW CHANNEL":"●  STABLE CHANNEL");}
bool CanUpdate(){return GameChannels.CanInstall(available, installed);}
/// <summary>
/// Runs as a maintenance operation on the release progress page, with download set to false. It
/// reads the selected channel, or the installed one, and the alternate channel. Only a failure on
/// the alternate channel is turned into warning text; a failure on the main channel goes to the
/// recovery panel.
/// </summary>
async Task Check(){await MaintenanceOperation(channelPicker.ReleaseProgress, async token=>{
SetStatus("");Bar.IsIndeterminate=true;var updateBar=(ProgressBar)Window.FindName("UpdateProgress");ShowUpdateState(UpdatePresentationState.Checking);updateBar.IsIndeterminate=true;
Release? selected = channelPicker.SelectedRelease;
(Release? release, Release? otherRelease, string? channelWarning) = await Task.Run(() =>
{
	token.ThrowIfCancellationRequested();
	string channel = selected?.Channel ?? GameChannels.Installed(root);
	Release? channelRelease = SelfUpdate.Check(false, channel, Upstream.SelfJson, PreviewChannel, macOS: true );
	Release? alternateRelease = null;
	string? warning = null;
	try
	{
		alternateRelease = SelfUpdate.Check(false, GameChannels.Alternate(channel), Upstream.SelfJson, PreviewChannel, macOS: true );
	}
	catch ( Exception readError )
	{
		warning = "\n\nThe other release channel could not be read: " + readError.Message;
	}
	return ( channelRelease, alternateRelease, warning );
}).ConfigureAwait(true);
// A found release becomes available and is cached as schema version 2 in self-update.json. A
// failure to write that file is only logged.
if(release!=null){available=release;versionsPage?.Show(release);try{File.WriteAllText(Core.PathIn(root,".launcher/self-update.json"),JsonLite.Encode(new Dictionary<string,object?>{{"schema_version",2},{"version",release.Version},{"notes",release.Notes},{"url",release.AssetUrl},{"sha256",release.Sha256},{"game_channel",release.Channel}}));}catch(Exception error){Program.Log(root,"Cached release details could not be updated: "+error.Type());}}
// The other channel's count shows as hidden when it is zero or less; otherwise it is formatted
// with N0, for example ranked 1,234.
string detailedNotes=(release==null?"You're up to date. There is no newer version to install.":"Version "+release.Version+" is available. Downloaded files and any saved update record will be verified before installation.")+(otherRelease==null?"":"\n\nThe other release channel currently counts as "+(otherRelease.Count<=0?"hidden":"ranked "+otherRelease.Count.ToString("N0",System.Globalization.CultureInfo.CurrentCulture))+".")+(channelWarning??"");
await Dialog.InformationAsync(Window,"Check for Updates",detailedNotes).ConfigureAwait(true);
// CheckStatusModel decides the banner text and which of the three action areas are visible.
SetStatus("");BannerModel banner=CheckStatusModel.Create(release==null?null:(release.Version+" is ready."),release==null?null:SelfUpdate.CleanNotes(release.Notes),false);((TextBlock)Window.FindName("ReleaseTitle")).Text=banner.Title;((TextBlock)Window.FindName("ReleaseDescription")).Text=banner.Description;((Panel)Window.FindName("RecoveryActions")).Visibility=banner.RecoveryVisible?Visibility.Visible:Visibility.Collapsed;((Grid)Window.FindName("UpdateActions")).Visibility=banner.UpdateActionsVisible?Visibility.Visible:Visibility.Collapsed;((StackPanel)Window.FindName("UpdateChannelSection")).Visibility=banner.CheckActionsVisible?Visibility.Visible:Visibility.Collapsed;
ShowUpdateState(release==null?UpdatePresentationState.None:UpdatePresentationState.Available);SetHomePrimaryAction(release==null?"CheckButton":"UpdateButton");
}
,false).ConfigureAwait(true);}
/// <summary>
/// Cancelling either dialog returns with nothing changed. This import does not go through
/// MaintenanceOperation, so it does not set busy. The copy choice comes from the CopyBox check box.
/// </summary>
async Task Import(bool folder){var box=(CheckBox)Window.FindName("CopyBox");bool copy=box.IsChecked==true;string source;string[]? names=null;if(folder){using var directory=new System.Windows.Forms.FolderBrowserDialog{Description="Choose extracted game folder",SelectedPath=Environment.GetFolderPath(Environment.SpecialFolder.Desktop)};if(directory.ShowDialog()!=System.Windows.Forms.DialogResult.OK)return;source=directory.SelectedPath;}else{var dialog=new OpenFileDialog{Title="Choose Xbox ISO",Filter="Xbox ISO (*.iso)|*.iso|All files (*.*)|*.*",InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.Desktop)};if(dialog.ShowDialog(Window)!=true)return;source=dialog.FileName;}
// Progress from the worker thread is marshalled to the dispatcher to move the bar and show the
// percentage.
SetStatus("");Bar.IsIndeterminate=true;Bar.Value=0;await Task.Run(()=>Core.ImportSource(root,source,copy,p=>Program.Dispatcher.Invoke(()=>{Bar.Value=p;SetStatus("Importing "+Core.PercentText(p)+"...");}),names));Bar.IsIndeterminate=false;SetStatus("Import complete.");
}
/// <summary>
/// Runs with download set to true, so a failure's recovery text says the installed release is
/// unchanged.
/// </summary>
async Task Update(){await MaintenanceOperation(channelPicker.ReleaseProgress, async token=>{
bool needsLauncher=available==null||available.LauncherVersion!=null||available.LauncherAssetUrl!=null||available.LauncherSha256!=null;
SetStatus(needsLauncher?"":"");Bar.IsIndeterminate=false;Bar.Value=0;var updateBar=(ProgressBar)Window.FindName("UpdateProgress");ShowUpdateState(available==null?UpdatePresentationState.Checking:UpdatePresentationState.Downloading);updateBar.IsIndeterminate=false;updateBar.Value=0;
// If no release is cached from an earlier check, the latest release is prepared first.
if(available==null)available=await Task.Run(()=>SelfUpdate.PrepareLatest(Upstream.SelfJson,PreviewChannel,macOS:true),token)!.ConfigureAwait(true);
// A release on a different channel from the installed one is downloaded as a specific version.
token.ThrowIfCancellationRequested();await DownloadGame(available,available.Channel!=GameChannels.Installed(root)).ConfigureAwait(true);
},true).ConfigureAwait(true);}

/// <summary>
/// A 250 ms background timer polls the staged bytes to update the transfer display, and it is
/// stopped in finally. If the transfer fails after the lifetime was cancelled, Paused is shown
/// before the exception is rethrown.
/// </summary>
async Task DownloadGame(Release release,bool specific){
IProgress<double> progress=new Progress<double>(p=>Bar.Value=p);
string stage=TransferState.StagePath(root,"game",release);var update=() => Program.Dispatcher.Invoke(() =>
{
	( long savedBytes, bool paused ) = DownloadTransfer.Inspect( stage, release );
	SetTransferProgress( savedBytes, release.AssetBytes, paused, false );
	( ( TextBlock ) Window.FindName( "TransferDetails" ) ).Visibility = savedBytes > 0L && !paused ? Visibility.Visible : Visibility.Collapsed;
} );
// A specific version goes through GameUpdater with the progress reporter and lifetime token.
// Otherwise SelfUpdate.PrepareLatest is called with the release.
update();var timer=new DispatcherTimer(TimeSpan.FromMilliseconds(250),DispatcherPriority.Background,(_,_)=>update(),Program.Dispatcher);timer.Start();Task transfer=Task.Run(() => specific ? GameUpdater.PrepareSpecificVersion( root, release, progress, lifetime.Token, macOS: false ) : SelfUpdate.PrepareLatest( release, false ));
((TextBlock)Window.FindName("TransferDetails")).Visibility=Visibility.Visible;update();try{await transfer.ConfigureAwait(true);}catch(Exception){if(lifetime.IsCancellationRequested)ShowUpdateState(UpdatePresentationState.Paused);throw;}finally{timer.Stop();}available=release;versionsPage?.Show(release);
// When the release carries a launcher asset and is not a specific version, the launcher is updated
// through a staged PowerShell script. The script receives this process id and a transaction file
// name chosen by FullTransaction. HandOff then closes the window. The main bar uses 0.97, while
// the update bar uses 97 on its own scale.
if(!specific&&release.LauncherAssetUrl is not null){ShowUpdateState(UpdatePresentationState.Verifying);SelfUpdate.CheckInstallReleaseCompatibility(release);Release downloaded=SelfUpdate.PrepareLauncher(release);Bar.IsIndeterminate=false;Bar.Value=0.97;((ProgressBar)Window.FindName("UpdateProgress")).Value=97;string prepared=SelfUpdate.Prepare(downloaded);string script=Core.PathIn(root,".launcher/launcher-update.ps1");File.WriteAllText(script,SelfUpdate.WriteLauncherScript(root,release,prepared,Process.GetCurrentProcess().Id,false,Path.Combine(Path.GetDirectoryName(script)!,FullTransaction()?"game-update-transaction-v1.json":"game-update-transaction.json"),true));Bar.Value=1;SetStatus("Closing the launcher for a staged hash-verified update...");HandOff(false);}
else
	{
	// This branch ends the download by marking the state ready and showing the install message in
	// a dialog.
	ShowUpdateState(UpdatePresentationState.Ready);string? message=specific?"Installed example-author/TimeSplitters-FuturePerfect-Recomp "+release.Version+". Verified files were installed; player progress and settings were left unchanged.":release.LauncherAssetUrl==null?"Installed example-author/TimeSplitters-FuturePerfect-Recomp "+release.Version+". Player progress and settings were left unchanged.":null;
	string? detailedMessage=message;
	if(!specific&&release.LauncherAssetUrl is not null)
	{
		try
		{
			Release launcherRelease=SelfUpdate.PrepareLauncher(release);
			SelfUpdate.Install(launcherRelease);
			detailedMessage+=" The launcher self-update was verified and installed in the same cycle.";
		}
		catch(Exception error)
		{
			Program.Log(root,"Same-cycle launcher self-update failed after payload install ("+error.Type()+").");
			detailedMessage+=" The game payload is verified, but the launcher self-update could not be installed (" + error.Message + ").";
		}
	}
	await Dialog.InformationAsync(Window,"Manage Updates",detailedMessage).ConfigureAwait(true);
}}
/// <summary>
/// Refuses to run while the game is running. It copies the running assembly to update-helper.exe
/// and starts it with --rollback or --apply, the quoted root and this process id. Then it sets
/// handingOff and closes the window.
/// </summary>
void HandOff(bool rollback){
Core.Require(!Core.GameRunning(),"Close the game before changing the installed release.");
string helper=Core.PathIn(root,".launcher/update-helper.exe");Directory.CreateDirectory(Path.GetDirectoryName(helper)!);
AntivirusErrors.Copy(Assembly.GetExecutingAssembly().Location,helper,true);
ProcessStartInfo start=new ProcessStartInfo(helper,(rollback?"--rollback ":"--apply ")+Quote(root)+" "+Process.GetCurrentProcess().Id){UseShellExecute=true,WorkingDirectory=root};
AntivirusErrors.Start(start);handingOff=true;Window.Close();
}
public static string Quote(string value){return SelfUpdate.Quote(value);}
/// <summary>
/// A process matches only if it is still running, has a main window, and its main module path
/// equals root's Bin exe, compared case-insensitively. Processes whose details cannot be read are
/// skipped, and every Process object is disposed.
/// </summary>
internal static bool GameWindowReady(string root){string executable=Core.PathIn(root,"Bin/futureperfect_recomp.exe");bool found=false;foreach(Process process in Process.GetProcessesByName("futureperfect_recomp"))using(process)try{if(!process.HasExited&&process.MainWindowHandle!=IntPtr.Zero&&string.Equals(process.MainModule!.FileName,executable,StringComparison.OrdinalIgnoreCase))found=true;}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}return found;}
/// <summary>
/// Game controls stay disabled while monitoring. Once the game counts as ready, session cleanup
/// runs on every poll. After exit, caches, session files and save backups are handled, and a
/// non-zero code opens diagnostics. finally resets every flag and disposes the process.
/// </summary>
internal async Task MonitorGame(Process process,string? previousReport=null){gameMonitoring=true;SetGameControls(false);try{
DateTime start=DateTime.UtcNow;bool ready=false;
while(!process.HasExited&&!lifetime.IsCancellationRequested){
// The game counts as ready when its window is found or 8 seconds have passed, whichever comes
// first.
if(!ready&&(GameWindowReady(root)||DateTime.UtcNow-start>=TimeSpan.FromSeconds(8)))ready=true;
// The cleanup repeats each second while the game runs. A failure is only logged and is tried again
// on the next pass.
if(ready)try{GameSessions.Clear(root);CleanupPaths().RemovePreviousCrashReports(previousReport);CrashReports.ClearUnexpectedMarker(root);}catch(Exception error){Program.Log(root,"Game session cleanup deferred: "+error.GetType().Name);}
try{await Task.Delay(ready?TimeSpan.FromSeconds(1):TimeSpan.FromMilliseconds(250),lifetime.Token).ConfigureAwait(true);}catch(OperationCanceledException){break;}}
// A cancelled lifetime skips the exit handling below, but finally still disposes the process and
// resets the flags.
if(lifetime.IsCancellationRequested)return;
int status=process.ExitCode;PartialWorldCache.Store(Core.PathIn(root,"Data"));GameSessions.Clear(root);SaveBackups.BackupSafely(Core.PathIn(root,"Data"));
if(status!=0){Program.Log(root,"Game exited with status " + status + ".");try{DiagnosticsService.CaptureIfNeeded(root, Core.PathIn(root,"Bin"));}catch(Exception error){Program.Log(root,"Diagnostic capture deferred: "+error.GetType().Name);}SetStatus("The game stopped unexpectedly. Diagnostics are available.");}
else SetStatus("Back in the launcher.");
if(status!=0){CrashReports.WriteUnexpectedMarker(root,status);diagnosticsReady=false;ShowMaintenance(true);}
}catch(Exception error){Program.Log(root,"Game monitoring interrupted: "+error.GetType().Name);SetStatus("Back in the launcher.");try{CrashReports.WriteUnexpectedMarker(root,-1);diagnosticsReady=false;ShowMaintenance(true);}catch(Exception reportError){Program.Log(root, "Incomplete game session report deferred: " + reportError.GetType().Name);}}finally{process.Dispose();gameMonitoring=false;busy=false;checking=false;Refresh();SetGameControls(true);}}
/// <summary>
/// Crash test mode needs a recognized release whose bundled diagnostics support it. It installs
/// them and writes diagnostic-launch.ps1 around the normal script. Any failure resets the flags and
/// goes to Fail.
/// </summary>
internal async Task LaunchGame(string? crashTestMode = null)
{
	busy=true;checking=true;Bar.IsIndeterminate=true;Refresh();SetGameControls( false );try{
	( string executable, string script ) = Core.PreparedGamePaths( root );
	string? launchScript=script;
	if(crashTestMode is not null)
	{
		Release? recognizedRelease = Core.Recognize(Core.Hash(Core.PathIn(root,".launcher/last-update.json")));
		if(!BundledDiagnostics.SupportsLauncher(recognizedRelease))
			throw new UserException("Crash self-test requires a launcher bundling compatible diagnostic helpers; crash handling was left disabled.");
		launchScript=Path.Combine(root,".launcher","diagnostic-launch.ps1");Directory.CreateDirectory(Path.GetDirectoryName(launchScript)!);
		await BundledDiagnostics.InstallForReleaseAsync(root,new LauncherDispatcherAdapter(Program.Dispatcher),recognizedRelease);File.WriteAllText(launchScript,Game.DiagnosticLaunchScript(script));
	}
	// In normal mode the diagnostics install is awaited here, before preferences and Living Room
	// checks, and wrapped in a completed task. Crash test mode skips the install and counts as
	// Ready.
	Task<DiagnosticPreparationResult> diagnosticLaunch=crashTestMode is null?Task.FromResult(await DiagnosticsService.EnsureInstalled(root).ConfigureAwait(true)):Task.FromResult(DiagnosticPreparationResult.Ready);
	ProcessStartInfo start=GameStartInfo.Create(new PowerShellRuntime().PreferredExecutable(),launchScript,Path.GetDirectoryName(executable)!);MonoGame.Prepare(Path.GetDirectoryName(executable)!);PreferencesSetup preferencesSetup=await PreferencesSetup.EnsureForLaunchAsync(new Preferences(root).File).ConfigureAwait(true);
		( bool livingRoomProfileAvailable, string livingRoomStatus ) = LivingRoomSetup.EnsureProfileInstalled( root );
		bool livingRoomRuntimeAvailable = LivingRoomSetup.IsRuntimeReady( root );
		// The setup dialog appears only when the saved settings use the Living Room profile and
		// that profile is not available.
		if ( IsLivingRoomProfile( Core.Settings( root )) && !livingRoomProfileAvailable )
		{
			switch ( await Dialog.LivingRoomSetupAsync().ConfigureAwait( true ) )
			{
				case LivingRoomSetupChoice.OpenMode:
					// Opening settings clears busy and returns without launching the game.
					busy=false;checking=false;Refresh();OpenSettingsPage();await OpenSettings().ConfigureAwait(true);SettingsDialog.SelectKeyboardProfile();return;
				case LivingRoomSetupChoice.RetryArchive:
					SetStatus("Retrying the Living Room Mode pack...");(livingRoomProfileAvailable, livingRoomStatus)=await Task.Run(()=>LivingRoomSetup.DownloadAndInstallProfile(root)).ConfigureAwait(true);livingRoomRuntimeAvailable=LivingRoomSetup.IsRuntimeReady(root);
					// After a retry the launch goes on even if the pack or the XInput runtime is
					// still unavailable; only the status text reflects it.
					SetStatus(livingRoomProfileAvailable?livingRoomRuntimeAvailable?livingRoomStatus:"Living Room Mode is ready... The XInput runtime still needs attention.":"Living Room Mode pack was not installed: "+livingRoomStatus);if(!livingRoomProfileAvailable)break;if(!livingRoomRuntimeAvailable){await LivingRoomRuntimeDisclosureAsync().ConfigureAwait(true);livingRoomRuntimeAvailable=LivingRoomSetup.IsRuntimeReady(root);if(!livingRoomRuntimeAvailable)SetStatus("Living Room Mode is ready... XInput still needs attention.");}break;
				case LivingRoomSetupChoice.InstallRuntime:
					await LivingRoomRuntimeDisclosureAsync().ConfigureAwait(true);livingRoomRuntimeAvailable=LivingRoomSetup.IsRuntimeReady(root);SetStatus(livingRoomRuntimeAvailable?"Living Room Mode is ready... Launching.":"Living Room Mode is ready... XInput still needs attention.");break;
				case LivingRoomSetupChoice.KeyboardOnce:
					SetStatus("Launching once with the keyboard profile...");break;
				default:
					// Cancelling resets the flags and controls and returns before the game starts.
					busy=checking=false;Bar.IsIndeterminate=false;Refresh();SetGameControls(true);SetStatus("Play cancelled. Your saved profile was left unchanged.");return;
			}
		}
		DiagnosticPreparationResult diagnosticResult=await diagnosticLaunch.ConfigureAwait(true);if(diagnosticResult!=DiagnosticPreparationResult.Ready){
			// The version warning is shown when SnapshotCoordinator finds a compatible handler;
			// otherwise a generic notice says no diagnostic report will be produced.
			if(SnapshotCoordinator.RecognizeHandler(root,new WindowsProcessEnumerator(),new WindowsProcessHandler()).Compatible)await DiagnosticVersionWarningAsync().ConfigureAwait(true);
			else await Dialog.InformationAsync(Window,"Diagnostics are unavailable","Diagnostics are unavailable. The game can still run and stop normally, but that session will not produce a diagnostic report.").ConfigureAwait(true);
		}
	// The preferences setup started earlier is waited on, with a 30-second limit, just before the
	// process starts.
	await preferencesSetup.WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(true);
	var process=Process.Start(start)!;
			// The follow-up is not awaited, so busy stays set until MonitorGame's finally resets
			// it.
			_ = CompleteLaunchPreparation(process);
	}catch(Exception error){busy=checking=false;Refresh();SetGameControls(true);Fail(error);}
}
/// <summary>
/// A cleanup failure is only logged. checking is cleared before monitoring starts, so buttons gated
/// only on checking can re-enable while busy stays set.
/// </summary>
async Task CompleteLaunchPreparation(Process process){
	try
	{
		await CleanupPaths().DeferredStartupCleanupAsync().ConfigureAwait(true);
	}
	catch(Exception error)
	{
		Program.Log(root,"Deferred startup cleanup failed: "+error.GetType().Name);
	}
	finally
	{
		checking=false;
		Refresh();
	}
	await MonitorGame(process).ConfigureAwait(true);
	Refresh();
}
/// <summary>
/// Nothing happens when GameSessions.Recover returns null. Otherwise diagnostics are opened, and
/// the status depends on whether the exit left no crash dump. Failures are only logged.
/// </summary>
internal void RecoverGameSession(){try{var report=GameSessions.Recover(root);if(report==null)return;diagnosticsReady=false;ShowMaintenance(true);SetStatus(CrashReports.IsUnexpectedExit(root,report)?"The previous game session ended unexpectedly. No crash dump was captured; see Diagnostics.":"The previous game session ended unexpectedly. Crash report saved - see Diagnostics.");}catch(Exception error){Program.Log(root,"Session recovery deferred: "+error.GetType().Name);}}
/// <summary>
/// A failed release check is only logged, and the launch continues.
/// </summary>
async Task Play()
{
	busy=true;checking=true;Bar.IsIndeterminate=true;
	SetStatus("Checking for launch improvements...");
	Refresh();

	bool startedGame=false;

	try
	{
		try
		{
			// The result replaces available even when it is null.
			available=await Task.Run(()=>SelfUpdate.Check(true,GameChannels.Installed(root),Upstream.SelfJson,PreviewChannel,macOS:true))!.ConfigureAwait(true);
		}
		catch(Exception error)
		{
			Program.Log(root,LaunchCheckFallback.Classify(error));
		}

		// A release whose version string differs from the installed one opens the updates page
		// instead of launching.
		if(available!=null&&available.Version!=installed)
		{
			SetStatus("Opening updates...");
			await OpenUpdatesPage().ConfigureAwait(true);
			return;
		}

		await LaunchGame().ConfigureAwait(true);
		startedGame=true;
	}
	catch(Exception error)
	{
		busy=false;
		checking=false;
		Refresh();
		SetGameControls(true);
		Fail(error);
	}
	finally
	{
		// Bar and checking are reset only when the launch path was not reached, because LaunchGame
		// and monitoring reset them otherwise.
		if(!startedGame)
		{
			Bar.IsIndeterminate=false;
			checking=false;
			Refresh();
		}
	}
}

void CleanupAfterStartup(){Core.CleanupGameAfterStartup(root);}
/// <summary>
/// Session recovery runs only when no operation, check or game monitoring is active.
/// </summary>
void RecoverIdleSession(object? sender,EventArgs args){if(!busy&&!checking&&!gameMonitoring)RecoverGameSession();}
void OpenNewsLink(string url){
if(previewMode)return;
// Only absolute http or https links are opened; any other text or scheme is ignored.
if(Uri.TryCreate(url,UriKind.Absolute,out Uri? link)&&(link.Scheme==Uri.UriSchemeHttps||link.Scheme==Uri.UriSchemeHttp))Open(link.AbsoluteUri);
}

}
