/*
 * Builds the What's new page: release notes of the latest and the installed game and launcher on
 * the left, the open bug reports beside them. The host fetches both (ReleaseClient.ReadNews and
 * ReadKnownIssues) and pushes the results in through SetNews and SetIssues; SetLoading, Failed,
 * SetIssuesLoading and IssuesFailed mark a fetch running or failed, and Reset clears notes that
 * belong to other versions. A picker chooses whose notes are shown. ReleaseNotesText splits them:
 * the changes render as markdown, the notes' own known-issues section sits above the tracker's
 * reports. Links go to the openLink callback, so the page itself opens nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher {
	public sealed class WhatsNewPage {
		public readonly Grid View=new Grid();
		public readonly Button Refresh;
		public readonly Button RefreshIssues;
		public readonly Button OnGitHub;
		/// <summary>
		/// The release page of the notes shown, or null when no notes are shown.
		/// </summary>
		public string SelectedUrl{get{var choice=choices.SelectedItem as NotesChoice;return choice==null||string.IsNullOrEmpty(choice.Release.Url)?null:choice.Release.Url;}}
		/// <summary>
		/// Never null: without notes shown, OnGitHub leads to the list of all releases.
		/// </summary>
		public string ReleaseUrl{get{return SelectedUrl??ReleaseClient.ReleasesPage;}}
		readonly Action<string> openLink;
		readonly ComboBox choices=new ComboBox{Name="ReleaseNotesChoices",MinWidth=260,Margin=new Thickness(0,0,10,0)};
		readonly TextBlock versions,availability,state,issuesState;
		readonly ReleaseNotesMarkdown notes,noted;
		readonly StackPanel notedPanel=new StackPanel{Margin=new Thickness(0,0,0,12)};
		readonly StackPanel issues=new StackPanel{Margin=new Thickness(0,10,0,10)};
		string installedGame="",installedLauncher="";
		/// <summary>
		/// One entry of the picker; Latest entries are compared with the installed version, the
		/// others describe what is installed.
		/// </summary>
		sealed class NotesChoice{public string Label,Installed;public Release Release;public bool Launcher,Latest;public override string ToString(){return Label;}}
		public WhatsNewPage(Action<string> openLink){
			this.openLink=openLink;
			View.Margin=new Thickness(30,24,30,18);View.Background=PageTheme.Brush("#071321");Ui.Theme(View);
			var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};View.Children.Add(scroll);
			var body=new StackPanel();scroll.Content=body;
			body.Children.Add(PageTheme.Header("WHAT'S NEW","Release notes","What changed in the game and the launcher, and the problems that are already reported."));
			var columns=new Grid();columns.ColumnDefinitions.Add(new ColumnDefinition());columns.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(340)});body.Children.Add(columns);
			var left=new StackPanel{Margin=new Thickness(0,0,14,0)};var right=new StackPanel();Grid.SetColumn(right,1);columns.Children.Add(left);columns.Children.Add(right);
			var release=PageTheme.Section(left,"Release notes","");
			versions=PageTheme.Text("",12,"#B4C7D8");versions.Name="NewsVersions";release.Children.Add(versions);
			var row=new WrapPanel{Margin=new Thickness(0,12,0,10)};release.Children.Add(row);
			row.Children.Add(choices);
			Refresh=Button("Refresh","RefreshReleaseNotes");row.Children.Add(Refresh);
			OnGitHub=Button("View on GitHub","ReleaseNotesOnGitHub");row.Children.Add(OnGitHub);
			availability=PageTheme.Text("",13,"#E4EDF5");availability.Name="NewsAvailability";release.Children.Add(availability);
			state=PageTheme.Text("",12,"#B4C7D8");state.Name="NewsState";state.Margin=new Thickness(0,6,0,0);release.Children.Add(state);
			// Both notes views pass the wheel to the page, so scrolling over them moves the page
			// instead of stopping at their edges.
			notes=new ReleaseNotesMarkdown(openLink){Name="ReleaseNotes",Margin=new Thickness(0,12,0,0)};release.Children.Add(notes);Ui.ForwardWheel(notes,scroll);
			var known=PageTheme.Section(right,"Known issues","Open bug reports. Check them before reporting a problem.");
			var notedTitle=PageTheme.Text("Noted in these release notes",13,"#E4EDF5");notedTitle.FontWeight=FontWeights.SemiBold;notedPanel.Children.Add(notedTitle);
			noted=new ReleaseNotesMarkdown(openLink){Margin=new Thickness(0,6,0,0)};notedPanel.Children.Add(noted);Ui.ForwardWheel(noted,scroll);
			known.Children.Add(notedPanel);Ui.Show(notedPanel,false);
			issuesState=PageTheme.Text("Known issues have not been checked yet.",12,"#B4C7D8");issuesState.Name="KnownIssuesState";known.Children.Add(issuesState);
			known.Children.Add(issues);
			var tracker=PageTheme.Text("",12);tracker.Margin=new Thickness(0,0,0,10);Ui.Link(tracker,"All open bug reports",KnownIssues.TrackerUrl,openLink);known.Children.Add(tracker);
			RefreshIssues=Button("Refresh list","RefreshKnownIssues");RefreshIssues.HorizontalAlignment=HorizontalAlignment.Left;known.Children.Add(RefreshIssues);
			choices.SelectionChanged+=(sender,e)=>Select();
			Reset();
		}
		static Button Button(string text,string name){return new Button{Content=text,Name=name,Margin=new Thickness(0,0,10,0)};}
		static string Checked(DateTime utc){return "Checked "+utc.ToLocalTime().ToString("t",CultureInfo.CurrentCulture)+".";}
		/// <summary>
		/// Drops the notes of the previous versions and ends any loading state, since the fetch
		/// that set it has been abandoned.
		/// </summary>
		public void Reset(){choices.ItemsSource=null;Refresh.IsEnabled=true;state.Text="Release notes have not been loaded yet.";Select();}
		public void SetLoading(bool loading){Refresh.IsEnabled=!loading;if(loading)state.Text="Loading release notes from GitHub…";}
		/// <summary>
		/// Notes loaded earlier stay on screen; only the state line reports the failure.
		/// </summary>
		public void Failed(){SetLoading(false);state.Text=choices.Items.Count>0?"Release notes could not be refreshed. The notes below were loaded earlier.":"Release notes could not be loaded. Check your connection, then refresh.";}
		public void SetVersions(string game,string launcher,string channel){Versions(game,launcher,GameChannels.Valid(channel)?GameChannels.Name(GameChannels.Preference(channel)):"Stable");}
		/// <summary>
		/// The flag form takes what ReadNews(bool,...) takes: whether a preview channel is selected.
		/// </summary>
		public void SetVersions(string game,string launcher,bool preview){Versions(game,launcher,preview?"Preview":"Stable");}
		void Versions(string game,string launcher,string channel){
			installedGame=game??"";installedLauncher=launcher??"";
			versions.Text="Installed game: "+(installedGame.Length>0?installedGame:"not installed")+" · Launcher "+installedLauncher+" · "+channel+" channel";
			// The availability of the notes shown depends on the installed versions.
			Select();
		}
		/// <summary>
		/// The notes of an installed release are listed only when it differs from the latest one,
		/// so an up-to-date game or launcher has one entry. The latest game is shown first.
		/// </summary>
		public void SetNews(ReleaseNews news){
			SetLoading(false);
			var list=new List<NotesChoice>();
			Add(list,news.Game,installedGame,false,true);
			if(news.InstalledGame!=null&&(news.Game==null||news.InstalledGame.Tag!=news.Game.Tag))Add(list,news.InstalledGame,installedGame,false,false);
			Add(list,news.Launcher,installedLauncher,true,true);
			if(news.InstalledLauncher!=null&&(news.Launcher==null||news.InstalledLauncher.Tag!=news.Launcher.Tag))Add(list,news.InstalledLauncher,installedLauncher,true,false);
			choices.ItemsSource=list;choices.SelectedIndex=list.Count>0?0:-1;
			state.Text=(news.Game==null?ReleaseNews.Availability(installedGame,null,false)+" ":"")+Checked(news.CheckedUtc);
		}
		static void Add(List<NotesChoice> list,Release release,string installed,bool launcher,bool latest){
			if(release==null)return;
			string label=(launcher?"Launcher ":"Game ")+release.Tag+(!latest?" (installed)":release.Tag==installed?" (installed, latest)":" (latest)");
			list.Add(new NotesChoice{Label=label,Installed=installed,Release=release,Launcher=launcher,Latest=latest});
		}
		void Select(){
			var choice=choices.SelectedItem as NotesChoice;
			if(choice==null){availability.Text="";notes.SetMarkdown("");noted.SetMarkdown("");Ui.Show(notedPanel,false);return;}
			var text=new ReleaseNotesText(choice.Release.Notes);
			availability.Text=choice.Latest?ReleaseNews.Availability(choice.Installed,choice.Release,choice.Launcher):"These notes describe your installed "+(choice.Launcher?"launcher.":"game.");
			string title=string.IsNullOrEmpty(choice.Release.Name)?"":"# "+choice.Release.Name+"\n\n";
			string published=choice.Release.Published!=null&&choice.Release.Published.Length>=10?"Published "+choice.Release.Published.Substring(0,10)+"\n\n":"";
			notes.SetMarkdown(title+published+(text.Changes.Length>0?text.Changes:"No changes were described for this release.")+(text.Shortened?"\n\nNotes shortened for display. View the complete release on GitHub.":""));
			noted.SetMarkdown(text.KnownIssues);Ui.Show(notedPanel,text.KnownIssues.Length>0);
		}
		public void SetIssuesLoading(){RefreshIssues.IsEnabled=false;issuesState.Text="Checking GitHub for known issues…";}
		/// <summary>
		/// Reports loaded earlier stay listed after a failed refresh.
		/// </summary>
		public void IssuesFailed(){RefreshIssues.IsEnabled=true;issuesState.Text=issues.Children.Count>0?"The list could not be refreshed. These reports were loaded earlier.":"Known issues could not be loaded. Try again later.";}
		public void SetIssues(KnownIssues known){
			RefreshIssues.IsEnabled=true;issues.Children.Clear();
			foreach(var issue in known.Items){var line=PageTheme.Text("",12);line.Margin=new Thickness(0,0,0,6);Ui.Link(line,"#"+issue.Number.ToString(CultureInfo.InvariantCulture)+" "+issue.Title,issue.Url,openLink);issues.Children.Add(line);}
			issuesState.Text=(known.Items.Length==0?"No open bug reports. ":known.Items.Length==1?"1 open bug report. ":known.Items.Length+" open bug reports. ")+Checked(known.CheckedUtc);
		}
	}
}
