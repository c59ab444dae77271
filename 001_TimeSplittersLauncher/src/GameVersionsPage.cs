/*
 * Builds the Versions page: the published game releases a page at a time in a list, the notes of
 * the selected one beside it, and Install, Refresh, Older and On GitHub buttons for the host to
 * handle. The host fetches pages (ReleaseClient.ReadGameVersions) and hands them to SetReleases,
 * which replaces the list on reset and appends otherwise; SetLoading and Failed mark a fetch
 * running or failed, SetBusy blocks Install while another operation or the game runs. The release
 * page of the selected tag goes to the openTag callback, so the page itself opens nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher {
	public sealed class GameVersionsPage {
		public readonly Grid View=new Grid();
		public readonly Button Refresh;
		public readonly Button Older;
		public readonly Button Install;
		public readonly Button OnGitHub;
		/// <summary>
		/// The release of the selected row, or null when nothing is selected.
		/// </summary>
		public Release Selected{get{var item=list.SelectedItem as ListBoxItem;return item==null?null:item.Tag as Release;}}
		readonly Action<string> openTag;
		readonly ListBox list=new ListBox{Name="GameVersionList",MinHeight=200};
		readonly List<Release> releases=new List<Release>();
		readonly TextBlock installedText,status,title,details;
		readonly Button releasePage;
		string installed="";
		bool busy,gameRunning,loading,more;
		public GameVersionsPage(Action<string> openTag){
			this.openTag=openTag;
			View.Margin=new Thickness(30,24,30,18);View.Background=PageTheme.Brush("#071321");Ui.Theme(View);
			var page=new DockPanel();View.Children.Add(page);
			var header=PageTheme.Header("GAME VERSIONS","Published releases","Install an earlier or testing release to compare builds or reproduce a problem. Saves, settings and imported game data are kept.");DockPanel.SetDock(header,Dock.Top);page.Children.Add(header);
			installedText=PageTheme.Text("",12,"#B4C7D8");installedText.Name="InstalledGameVersion";installedText.Margin=new Thickness(0,0,0,10);DockPanel.SetDock(installedText,Dock.Top);page.Children.Add(installedText);
			var actions=new WrapPanel{Margin=new Thickness(0,14,0,0)};DockPanel.SetDock(actions,Dock.Bottom);
			Install=Button("Install selected version","InstallGameVersion");PageTheme.Primary(Install);actions.Children.Add(Install);
			Refresh=Button("Refresh","RefreshGameVersions");actions.Children.Add(Refresh);
			Older=Button("Older releases","OlderGameVersions");actions.Children.Add(Older);
			OnGitHub=Button("All releases on GitHub","GameVersionsOnGitHub");actions.Children.Add(OnGitHub);
			status=PageTheme.Text("Published releases have not been loaded yet.",12,"#E4EDF5");status.Name="GameVersionsStatus";status.Margin=new Thickness(0,10,0,0);DockPanel.SetDock(status,Dock.Bottom);
			page.Children.Add(status);page.Children.Add(actions);
			var columns=new Grid();columns.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(2,GridUnitType.Star)});columns.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(3,GridUnitType.Star)});page.Children.Add(columns);
			list.Margin=new Thickness(0,0,14,0);columns.Children.Add(list);
			var panel=new StackPanel();title=PageTheme.Text("Select a release to read its notes.",17,"#E4EDF5");title.FontWeight=FontWeights.SemiBold;panel.Children.Add(title);
			details=PageTheme.Text("",12,"#CCDCE8");details.Margin=new Thickness(0,8,0,12);panel.Children.Add(details);
			releasePage=Button("Release page","OpenGameVersionRelease");releasePage.HorizontalAlignment=HorizontalAlignment.Left;panel.Children.Add(releasePage);
			var card=PageTheme.Card(new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Content=panel});Grid.SetColumn(card,1);columns.Children.Add(card);
			list.SelectionChanged+=(sender,e)=>Select();
			releasePage.Click+=(sender,e)=>{var release=Selected;if(release!=null&&openTag!=null)openTag(release.Tag);};
			Select();
		}
		static Button Button(string text,string name){return new Button{Content=text,Name=name,Margin=new Thickness(0,0,10,0)};}
		/// <summary>
		/// The channel is read from the tag, as the installer does; a tag it cannot read keeps the
		/// release's own channel name.
		/// </summary>
		static string Channel(Release release){try{return GameChannels.Name(GameChannels.FromTag(release.Tag));}catch(InvalidDataException){return release.ChannelName;}}
		public void Status(string text){status.Text=text;}
		public void SetInstalled(string tag){installed=tag??"";installedText.Text="Installed game: "+(installed.Length>0?installed:"not installed");Fill();}
		/// <summary>
		/// Install stays off while another operation runs or the game is open; the list can still be
		/// browsed.
		/// </summary>
		public void SetBusy(bool busy,bool gameRunning){this.busy=busy;this.gameRunning=gameRunning;Enable();if(gameRunning)Status("Close the game before switching versions.");}
		public void SetLoading(bool loading){this.loading=loading;Enable();if(loading)Status("Loading published releases from GitHub…");}
		/// <summary>
		/// Releases already listed stay; only the status line reports the failure.
		/// </summary>
		public void Failed(){SetLoading(false);Status(releases.Count>0?"Could not load more releases. Check your connection, then try again.":"Could not load the published releases. Check your connection, then refresh.");}
		/// <summary>
		/// A page may repeat a tag that an earlier page listed; the repeat is skipped. Older stays
		/// available while the last page was full.
		/// </summary>
		public void SetReleases(GameReleaseList page,bool reset){
			if(reset)releases.Clear();
			foreach(var release in page.Releases??new Release[0])if(!releases.Any(r=>r.Tag==release.Tag))releases.Add(release);
			more=page.HasMore;loading=false;Fill();
			Status(releases.Count==0?"No published game releases were found.":(releases.Count==1?"1 release":releases.Count+" releases")+" listed."+(more?" Choose Older releases to load more.":""));
		}
		/// <summary>
		/// Rebuilds the rows and keeps the selection on the same tag; the first row is selected
		/// when that tag is gone.
		/// </summary>
		void Fill(){
			var keep=Selected==null?null:Selected.Tag;
			list.Items.Clear();
			foreach(var release in releases){
				string published=release.Published!=null&&release.Published.Length>=10?" · "+release.Published.Substring(0,10):"";
				string size=release.Size>0?" · "+(release.Size/1048576.0).ToString("0.0",CultureInfo.CurrentCulture)+" MB":"";
				list.Items.Add(new ListBoxItem{Content=release.Tag+(release.Tag==installed?"  (installed)":"")+"\n"+Channel(release)+published+size,Tag=release,Padding=new Thickness(6,4,6,4)});
			}
			int index=releases.FindIndex(r=>r.Tag==keep);
			list.SelectedIndex=index>=0?index:releases.Count>0?0:-1;
			Select();
		}
		void Select(){
			var release=Selected;
			title.Text=release==null?"Select a release to read its notes.":string.IsNullOrEmpty(release.Name)?release.Tag:release.Name;
			if(release==null)details.Text="";
			else{var text=new ReleaseNotesText(release.Notes);details.Text=(release.Tag==installed?"This is your installed version.\n\n":"")+(text.Changes.Length>0?ReleaseNotesText.Plain(text.Changes):"No changes were described for this release.")+(text.Shortened?"\n\nNotes shortened for display. View the complete release on GitHub.":"");}
			Ui.Show(releasePage,release!=null);Enable();
		}
		void Enable(){Install.IsEnabled=Selected!=null&&!busy&&!gameRunning;Refresh.IsEnabled=!loading;Older.IsEnabled=more&&!loading;}
	}
}
