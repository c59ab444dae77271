/*
 * Builds three WPF panels for choosing and switching game builds: a channel picker that pairs a
 * Stable/Preview combo box with a testing-track combo box, a button that plays the installed build
 * while an update is offered, and a version menu that moves from a main view to a preview list to
 * a side-by-side confirmation. Each panel owns its controls and reports choices through events
 * rather than acting itself. Callers push release catalogs in through SetReleases and Update, and
 * channel rules come from GameChannels and GameVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
namespace TimeSplitters.Launcher {
 public sealed class GameChannelPickerPage {
  public readonly StackPanel View=new StackPanel();
  public readonly ComboBox Channel=new ComboBox{MinWidth=120,FontSize=13};
  public readonly ComboBox Track=new ComboBox{MinWidth=160,MaxWidth=260,FontSize=13};
  private readonly Grid trackRow;
  /// <summary>
  /// The updating flag suppresses Changed and track bookkeeping while SetReleases rebuilds the
  /// pickers. lastPreview keeps the chosen testing track even while Stable is selected, so
  /// switching back to Preview restores it.
  /// </summary>
  private bool updating; private string lastPreview="beta"; public event Action Changed;
  /// <summary>
  /// Index 1 is Preview, so the result is the remembered track id rather than a generic preview
  /// value.
  /// </summary>
  public string Selected{get{return Channel.SelectedIndex==1?LastPreview:"stable";}}
  public string LastPreview{get{return lastPreview;}}
  public bool ShowingTracks{get{return Channel.SelectedIndex==1;}}
  /// <summary>
  /// The Track handler ignores events raised during SetReleases. Otherwise, replacing ItemsSource
  /// could clear the selection or overwrite lastPreview before the intended item is set.
  /// </summary>
  public GameChannelPickerPage(){Ui.Theme(View);Channel.Name="ChannelPicker";Track.Name="PreviewTrackPicker";AutomationProperties.SetName(Channel,"Game update channel");AutomationProperties.SetName(Track,"Preview testing track");Ui.Tip(Channel,"Stable is the default. Choose Preview to opt into testing.");Ui.Tip(Track,"Updates stay within the selected testing track.");Channel.Items.Add("Stable");Channel.Items.Add("Preview");View.Children.Add(Row("UPDATE CHANNEL",Channel));trackRow=Row("TESTING TRACK",Track);View.Children.Add(trackRow);SetReleases(new Release[0],"stable","beta");Channel.SelectionChanged+=delegate{Notify();};Track.SelectionChanged+=delegate{if(updating)return;var c=Track.SelectedItem as GameChannelChoice;if(c!=null)lastPreview=c.Id;Notify();};}
  static Grid Row(string label,ComboBox picker){var g=new Grid{Margin=new Thickness(0,0,0,8)};g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});var l=PageTheme.Text(label,10,"#9EB4C8");l.VerticalAlignment=VerticalAlignment.Center;l.Margin=new Thickness(0,0,12,0);g.Children.Add(l);Grid.SetColumn(picker,1);g.Children.Add(picker);return g;}
  /// <summary>
  /// The track row is shown or hidden on every channel change. Changed fires only for user edits,
  /// never during SetReleases.
  /// </summary>
  void Notify(){Ui.Show(trackRow,ShowingTracks);if(!updating&&Changed!=null)Changed();}
  /// <summary>
  /// When Stable is selected, the remembered preview is still stored if it passes Valid and is not
  /// stable. For example, SetReleases(r,"stable","story-coop") leaves Channel on Stable but makes
  /// story-coop the track shown on switching to Preview.
  /// </summary>
  public void SetReleases(Release[] releases,string selected,string rememberedPreview=null){updating=true;try{selected=GameChannels.Preference(selected);rememberedPreview=GameChannels.Preference(rememberedPreview);if(selected!="stable")lastPreview=selected;else if(GameChannels.Valid(rememberedPreview)&&rememberedPreview!="stable")lastPreview=rememberedPreview;
// Stable is excluded because the Channel box covers it. Track labels drop a trailing " Preview" (8
// characters), so "X Preview" is listed as "X", and beta is always labelled "Beta".
var choices=GameChannels.Choices(releases,lastPreview).Where(c=>c.Id!="stable").Select(c=>new GameChannelChoice{Id=c.Id,Name=c.Id=="beta"?"Beta":c.Name.EndsWith(" Preview",StringComparison.Ordinal)?c.Name.Substring(0,c.Name.Length-8):c.Name}).ToArray();
// The selection is assigned after ItemsSource. The finally block restores updating even if a step
// throws, so later user events are not silently dropped.
Track.ItemsSource=choices;Track.SelectedItem=choices.First(c=>c.Id==lastPreview);Channel.SelectedIndex=selected=="stable"?0:1;Ui.Show(trackRow,ShowingTracks);}finally{updating=false;}}
  public void SetEnabled(bool enabled){Channel.IsEnabled=enabled;Track.IsEnabled=enabled;}
 }
 public sealed class GameUpdateActionPage {
  public const string UpdateNow="Update now";
  public readonly Button PlayCurrent;
  private Action playCurrent;
  private bool playable;
  public static string PlayCaption(bool offline){return offline?"Play offline":"Play";}
  /// <summary>
  /// Handlers are kept in a private delegate so the Click handler can invoke them directly after
  /// its own playable check.
  /// </summary>
  public event Action PlayCurrentRequested{add{playCurrent+=value;}remove{playCurrent-=value;}}
  public GameUpdateActionPage(){PlayCurrent=new Button{Name="PlayCurrentVersion",Content="Play current version",Background=Ui.Brush("#00000000"),Foreground=Ui.Brush("#85D4FF"),BorderThickness=new Thickness(0),Padding=new Thickness(0),MinHeight=28,FontSize=12,HorizontalContentAlignment=HorizontalAlignment.Center};
   // playable is checked again here, so a click does nothing unless the last Update both offered
   // an update and allowed play.
   PlayCurrent.Click+=delegate{ if(playable&&playCurrent!=null)playCurrent();};
   // The constructor calls Update with false values so the button starts hidden and disabled until
   // a caller reports an offered update.
   Update(false,false,"");}
  public void Update(bool offered,bool canPlay,string installed){playable=offered&&canPlay;PlayCurrent.IsEnabled=playable;Ui.Show(PlayCurrent,playable);Ui.Tip(PlayCurrent,"Play "+installed+" without installing the available update.");}
  /// <summary>
  /// Returns true only when the release, the installed tag's channel and the preferred selected
  /// channel all match, and the release version is strictly greater than the installed one.
  /// </summary>
  public static bool NewerOnCurrentBranch(Release release,string installed,string selected){
   if(release==null||string.IsNullOrEmpty(installed)||!GameChannels.Valid(selected))return false;
   // A tag that cannot be parsed, whether from FromTag or GameVersion.Parse, makes the result
   // false rather than raising an error.
   try{var installedChannel=GameChannels.FromTag(installed);return release.Channel==installedChannel&&GameChannels.Preference(selected)==installedChannel&&GameVersion.Parse(release.Tag).CompareTo(GameVersion.Parse(installed))>0;}catch(System.IO.InvalidDataException){return false;}
  }
 }
 public sealed class GameVersionMenuPage {
  public readonly StackPanel View=new StackPanel();
  public bool IsOpen{get;private set;}
  public event Action Opened,Closed,Browse;public event Action<Release> Selected;
  /// <summary>
  /// The installed field starts with the sentinel tag "Not installed", and later checks compare
  /// against that exact string to detect a missing install. pending holds the release awaiting
  /// confirmation.
  /// </summary>
  private Release pending; private Release[] releases=new Release[0]; private Release installed=new Release{Tag="Not installed",Channel="stable",ChannelName="Stable"}; private bool blocked,offline;
  public static string Name(Release release){return GameChannels.Name(release.Channel).Replace(" Preview","");}
  /// <summary>
  /// Returns the first preview channel id that has at least one release in the catalog, or null
  /// when none does.
  /// </summary>
  public string FirstPreviewChannel{get{return GameChannels.Choices(releases,"stable").Where(c=>c.Id!="stable"&&releases.Any(r=>r.Channel==c.Id)).Select(c=>c.Id).FirstOrDefault();}}
  /// <summary>
  /// An open menu is closed when access becomes restricted, the installed build changes, or the
  /// offline state flips, because its buttons were built from the old state.
  /// </summary>
  public void Update(Release[] catalog,Release current,bool restricted,bool disconnected){if(IsOpen&&(restricted||current.Tag!=installed.Tag||current.Channel!=installed.Channel||disconnected!=offline))Close();releases=catalog??new Release[0];installed=current;blocked=restricted;offline=disconnected;}
  /// <summary>
  /// Clears pending and fires Closed even if the menu was not open.
  /// </summary>
  public void Close(){IsOpen=false;pending=null;if(Closed!=null)Closed();}
  TextBlock Text(string value,int size=12,string color="#D5E2ED"){return PageTheme.Text(value,size,color);}
  /// <summary>
  /// Each row is appended to View as soon as it is created, so callers that want a different layout
  /// must remove it again.
  /// </summary>
  Button Row(string label,Action action,bool active=false){var b=new Button{Content=label,MinHeight=38,Padding=new Thickness(12,10,12,10),Margin=new Thickness(0,3,0,3),HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Left};PageTheme.Secondary(b);b.Background=Ui.Brush(active?"#1D3A55":"#101E2D");b.BorderBrush=Ui.Brush(active?"#65C7FF":"#294E70");b.BorderThickness=new Thickness(active?2:0,0,0,1);b.Click+=delegate{action();};AutomationProperties.SetName(b,label);View.Children.Add(b);return b;}
  Button Option(string title,string description,string version,Action action,bool active){var b=Row(title,action,active);var s=new StackPanel();s.Children.Add(Text(title+(active?"  ·  INSTALLED":""),12,"#85D4FF"));s.Children.Add(Text(description,11,"#9FB5C9"));if(!string.IsNullOrEmpty(version))s.Children.Add(Text(version,11,"#85D4FF"));b.Content=s;AutomationProperties.SetName(b,title+". "+description+". "+version+(active?". Installed":""));return b;}
  /// <summary>
  /// The close button sits inside the DockPanel, so Present never picks it for focus. When back is
  /// true, the back row becomes the first top-level button.
  /// </summary>
  void Header(string title,bool back=false){View.Children.Clear();var header=new DockPanel{Margin=new Thickness(0,0,0,12)};var close=new Button{Content="×",MinWidth=28,MinHeight=28,Padding=new Thickness(4)};PageTheme.Secondary(close);AutomationProperties.SetName(close,"Close version picker");close.Click+=delegate{Close();};DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);header.Children.Add(Text(title,18,"#D5E2ED"));View.Children.Add(header);if(back)Row("← Game version",ShowMain,false);}
  /// <summary>
  /// Only buttons that are direct children of View are considered. In ShowMain, focus goes to
  /// Stable if enabled, then Preview tracks, then "All game versions…".
  /// </summary>
  void Present(){IsOpen=true;if(Opened!=null)Opened();var first=View.Children.OfType<Button>().FirstOrDefault(b=>b.IsEnabled);if(first!=null)first.Focus();}
  /// <summary>
  /// The browse row closes the menu before raising Browse.
  /// </summary>
  void Footer(){View.Children.Add(new Border{Height=1,Background=Ui.Brush("#294E70"),Margin=new Thickness(0,10,0,8)});Row("All game versions…",delegate{Close();if(Browse!=null)Browse();},false);View.Children.Add(Text(offline?"Offline · installed Play remains available":"Releases from GitHub · saves and settings are kept",10,"#829BB2"));}
  public void ShowMain(){
   // Does nothing while blocked, leaving any current view unchanged.
   if(blocked)return;pending=null;Header("Game version",false);bool hasInstalled=installed.Tag!="Not installed";View.Children.Add(Text(hasInstalled?"Installed · "+Name(installed)+" · "+installed.Tag:"Choose a channel to install.",11,"#D5E2ED"));
   // The Stable option is disabled when offline or when the catalog has no stable release.
   var stable=GameChannels.Select(releases,"stable");Option("Stable","Recommended",stable==null?"No published release":stable.Tag,delegate{Select("stable");},hasInstalled&&installed.Channel=="stable").IsEnabled=!offline&&stable!=null;
   // Only preview channels that have at least one release are counted, the same rule
   // FirstPreviewChannel uses.
   var tracks=GameChannels.Choices(releases,"stable").Where(c=>c.Id!="stable"&&releases.Any(r=>r.Channel==c.Id)).Count();Option("Preview tracks",tracks+" testing tracks · Choose a preview build",null,delegate{ShowPreview();},false).IsEnabled=!offline&&tracks>0;Footer();Present();
  }
  public void ShowPreview(){
   // Preview channels without a selectable release are skipped. The id is copied into a local
   // variable so each option's delegate selects its own channel.
   if(blocked)return;pending=null;Header("Preview tracks",true);foreach(var c in GameChannels.Choices(releases,"stable").Where(c=>c.Id!="stable")){var r=GameChannels.Select(releases,c.Id);if(r==null)continue;string channel=c.Id;string description=channel=="beta"?"Test game updates and online multiplayer changes.":channel=="story-coop"?"Test online Story co-op with matching game builds.":"Experimental builds for this testing track.";Option(c.Name,description,r.Tag,delegate{Select(channel);},installed.Tag!="Not installed"&&installed.Channel==channel).IsEnabled=!offline;}
   View.Children.Add(Text("Testing builds may have issues. Back up your saves before switching.",11,"#D5E2ED"));Footer();Present();
  }
  public void Select(string channel){
   // Selection is refused while blocked, offline, or when the channel has no release. The two
   // columns compare the installed build (i=0) with the chosen release (i=1).
   if(blocked||offline)return;var r=GameChannels.Select(releases,channel);if(r==null)return;pending=r;Header("Switch game version",true);var g=new Grid{Margin=new Thickness(0,8,0,16)};g.ColumnDefinitions.Add(new ColumnDefinition());g.ColumnDefinitions.Add(new ColumnDefinition());for(int i=0;i<2;i++){var version=i==0?installed:r;var panel=new StackPanel{Margin=new Thickness(0,0,12,0)};panel.Children.Add(Text(i==0?"CURRENT":"SELECTED",10,"#91AFC6"));panel.Children.Add(Text(Name(version),13,"#D5E2ED"));panel.Children.Add(Text(version.Tag,12,"#D5E2ED"));Grid.SetColumn(panel,i);g.Children.Add(panel);}View.Children.Add(g);
   // Reselecting the installed tag and channel offers only Back, so Confirm is never shown for a
   // no-op switch.
   if(installed.Tag==r.Tag&&installed.Channel==r.Channel){View.Children.Add(Text("This is your installed version.",12,"#D5E2ED"));Row("Back",ShowMain,false);}else{
    // Row appends Cancel and Switch to View, so they are removed and re-added inside a one-row
    // UniformGrid to sit side by side.
    View.Children.Add(Text("Your installed game stays available until the download is verified. Saves and settings are kept; compatibility may vary.",12,"#D5E2ED"));var cancel=Row("Cancel",Close,false);var confirm=Row("Switch to "+Name(r),Confirm,false);PageTheme.Primary(confirm);View.Children.Remove(cancel);View.Children.Remove(confirm);var buttons=new System.Windows.Controls.Primitives.UniformGrid{Rows=1,Columns=2,Margin=new Thickness(0,16,0,0)};cancel.Margin=new Thickness(0,0,4,0);confirm.Margin=new Thickness(4,0,0,0);buttons.Children.Add(cancel);buttons.Children.Add(confirm);View.Children.Add(buttons);}Present();
  }
  /// <summary>
  /// The guards are repeated because state may have changed since Select ran. pending is copied
  /// before Close, since Close clears it.
  /// </summary>
  public void Confirm(){if(pending==null||blocked||offline||(pending.Tag==installed.Tag&&pending.Channel==installed.Channel))return;var selected=pending;Close();if(Selected!=null)Selected(selected);}
 }
}
