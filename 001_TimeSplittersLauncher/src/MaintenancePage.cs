/*
 * Builds one of the two code-built maintenance pages: the repair page (verify and repair the game
 * or the launcher, open the game folder) or the diagnostics page (a read-only report with refresh,
 * copy, GitHub and crash-report actions, and the choice of extended crash capture for the next
 * game start). The page does no work itself: the window wires every button,
 * runs the operations and pushes status, progress, verification results and recovery advice back
 * in. A recovery panel above the content shows a failed operation with its Retry button, and the
 * footer holds the status line, a progress bar and Cancel, which show while an operation runs.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher {
	public sealed class MaintenancePage {
		public readonly Grid View=new Grid();
		public readonly Button Retry,ViewLogs,Cancel;
		// Diagnostics page only; null on the repair page.
		public readonly Button OpenCrash,ExportCrash,ReportBug,RequestEnhancement,Copy,Refresh;
		// Repair page only; null on the diagnostics page.
		public readonly Button OpenFiles,VerifyGame,VerifyLauncher,RepairGame,RepairLauncher;
		public readonly TextBox Report=new TextBox{Name="DiagnosticsReport",IsReadOnly=true,FontFamily=Ui.Monospace,FontSize=12,TextWrapping=TextWrapping.NoWrap,AcceptsReturn=true,Background=PageTheme.Brush("#10243B"),Foreground=PageTheme.Brush("#E4EDF5"),BorderThickness=new Thickness(0),Padding=new Thickness(12)};
		/// <summary>
		/// Set by the window's MaintenanceOperation to re-run the operation that failed; the page
		/// only keeps it, since the window decides what its Retry button runs, and ClearRecovery
		/// drops it.
		/// </summary>
		public Func<Task> RetryOperation;
		readonly bool diagnostics;
		readonly TextBlock status,recoveryTitle,recoveryMessage,gameDetail,launcherDetail;
		readonly Border recovery,gameBadge,launcherBadge;
		readonly ProgressBar progress=new ProgressBar{Name="MaintenanceProgress",Height=4,Minimum=0,Maximum=100,Margin=new Thickness(0,0,0,10)};
		/// <summary>
		/// embedded is true when the page sits in the maintenance area, whose header names the
		/// page; a page on its own shows its own header.
		/// </summary>
		public MaintenancePage(bool diagnostics,bool embedded){
			this.diagnostics=diagnostics;
			View.Margin=new Thickness(30,24,30,18);View.Background=PageTheme.Brush("#071321");Ui.Theme(View);
			var page=new DockPanel();View.Children.Add(page);
			var footer=new DockPanel{Margin=new Thickness(0,14,0,0)};DockPanel.SetDock(footer,Dock.Bottom);page.Children.Add(footer);
			DockPanel.SetDock(progress,Dock.Top);footer.Children.Add(progress);Ui.Show(progress,false);
			Cancel=Button("Cancel","CancelMaintenance");DockPanel.SetDock(Cancel,Dock.Right);footer.Children.Add(Cancel);Ui.Show(Cancel,false);
			ViewLogs=Button("View logs","MaintenanceLogs");DockPanel.SetDock(ViewLogs,Dock.Right);footer.Children.Add(ViewLogs);
			status=PageTheme.Text(diagnostics?"Report excludes raw logs, personal paths, saves and ISO information. Nothing is uploaded automatically.":"Choose a check or repair.",12,"#E4EDF5");status.Name="MaintenanceStatus";status.VerticalAlignment=VerticalAlignment.Center;footer.Children.Add(status);
			if(!embedded){var header=diagnostics?PageTheme.Header("SUPPORT","Diagnostics","A local report of this installation for troubleshooting and bug reports."):PageTheme.Header("MAINTENANCE","Repair & verify","Check installed files against the published release and restore them.");DockPanel.SetDock(header,Dock.Top);page.Children.Add(header);}
			// Hidden until ShowRecovery fills it.
			var advice=new StackPanel();recovery=new Border{Name="MaintenanceRecovery",Background=PageTheme.Brush("#423322"),BorderBrush=PageTheme.Brush("#806441"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Padding=new Thickness(16),Margin=new Thickness(0,0,0,14),Child=advice};
			recoveryTitle=PageTheme.Text("",17,"#FFDAA6");advice.Children.Add(recoveryTitle);
			recoveryMessage=PageTheme.Text("",13,"#E4EDF5");recoveryMessage.Margin=new Thickness(0,4,0,10);advice.Children.Add(recoveryMessage);
			Retry=Button("Retry","RetryMaintenance");Retry.HorizontalAlignment=HorizontalAlignment.Left;PageTheme.Primary(Retry);advice.Children.Add(Retry);
			DockPanel.SetDock(recovery,Dock.Top);page.Children.Add(recovery);Ui.Show(recovery,false);
			if(diagnostics){
				// The toolbar docks its rows on top and gives the rest to the report; the first
				// row holds the main actions and the second the crash-report actions.
				var toolbar=new DockPanel();page.Children.Add(toolbar);
				var actions=Row(toolbar);var secondary=Row(toolbar);
				Copy=Add(actions,"Copy report","CopyDiagnostics");PageTheme.Primary(Copy);
				Refresh=Add(actions,"Refresh report","RefreshDiagnostics");
				ReportBug=Add(actions,"Report a bug…","ReportDiagnosticBug");
				RequestEnhancement=Add(actions,"Suggest an improvement…","RequestDiagnosticEnhancement");
				OpenCrash=Add(secondary,"Open crash reports","OpenCrashReport");
				ExportCrash=Add(secondary,"Export crash reports…","ExportCrashReport");
				// The toolbar's only check box, which the layout refinements (MinimalTools) move into
				// the support options.
				var extended=new CheckBox{Content="Extended crash capture for the next game start",Name="ExtendedCrashCapture",IsChecked=CrashReports.ExtendedForNextLaunch,Foreground=PageTheme.Brush("#B4C7D8"),Margin=new Thickness(0,0,0,12)};
				extended.Click+=(sender,e)=>CrashReports.ExtendedForNextLaunch=extended.IsChecked==true;
				DockPanel.SetDock(extended,Dock.Top);toolbar.Children.Add(extended);
				Ui.ScrollBars(Report);Report.HorizontalScrollBarVisibility=ScrollBarVisibility.Auto;
				toolbar.Children.Add(new Border{Background=PageTheme.Brush("#10243B"),BorderBrush=PageTheme.Brush("#2D455C"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Padding=new Thickness(4),Child=Report});
			}else{
				var body=new StackPanel();page.Children.Add(new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Content=body});
				var cards=new Grid();cards.ColumnDefinitions.Add(new ColumnDefinition());cards.ColumnDefinitions.Add(new ColumnDefinition());body.Children.Add(cards);
				var game=Card(cards,0,"Game files","Compares the installed game with its published manifest. Saves, settings and your game data are skipped.",out gameBadge,out gameDetail);
				VerifyGame=Add(game,"Verify game","VerifyGameFiles");RepairGame=Add(game,"Repair game","RepairGameFiles");
				var launcher=Card(cards,1,"Launcher files","Compares the installed launcher with its published manifest.",out launcherBadge,out launcherDetail);
				VerifyLauncher=Add(launcher,"Verify launcher","VerifyLauncherFiles");RepairLauncher=Add(launcher,"Repair launcher","RepairLauncherFiles");
				var links=new WrapPanel{Margin=new Thickness(0,4,0,0)};body.Children.Add(links);
				OpenFiles=Add(links,"Open game folder","OpenGameFiles");
				SetVerification(null,null);
			}
		}
		static Button Button(string text,string name){return new Button{Content=text,Name=name,Margin=new Thickness(0,0,10,0)};}
		static Button Add(Panel row,string text,string name){var button=Button(text,name);row.Children.Add(button);return button;}
		static WrapPanel Row(DockPanel toolbar){var row=new WrapPanel{Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(row,Dock.Top);toolbar.Children.Add(row);return row;}
		/// <summary>
		/// One verification card in the given column: a header row with the title and a result
		/// badge, the detail line that SetVerification fills, and the returned button row.
		/// </summary>
		static WrapPanel Card(Grid cards,int column,string title,string description,out Border badge,out TextBlock detail){
			var panel=new StackPanel();var card=PageTheme.Card(panel);card.Margin=column==0?new Thickness(0,0,8,14):new Thickness(8,0,0,14);Grid.SetColumn(card,column);cards.Children.Add(card);
			var header=new DockPanel();badge=PageTheme.Badge("Not checked",StatusTone.Neutral);DockPanel.SetDock(badge,Dock.Right);header.Children.Add(badge);
			var name=PageTheme.Text(title,17,"#E4EDF5");name.FontWeight=FontWeights.SemiBold;header.Children.Add(name);panel.Children.Add(header);
			var about=PageTheme.Text(description,13,"#B4C7D8");about.Margin=new Thickness(0,4,0,0);panel.Children.Add(about);
			detail=PageTheme.Text("",12,"#E4EDF5");detail.MinHeight=36;detail.Margin=new Thickness(0,10,0,12);panel.Children.Add(detail);
			var row=new WrapPanel();panel.Children.Add(row);return row;
		}
		public void Status(string text){status.Text=text;}
		/// <summary>Takes a percentage from 0 to 100 and shows the bar.</summary>
		public void Progress(double value){progress.Value=Math.Max(0,Math.Min(100,value));Ui.Show(progress,true);}
		/// <summary>
		/// A null result reads "Not checked this session."; otherwise the card shows the summary,
		/// the version and up to three of the problems found.
		/// </summary>
		public void SetVerification(VerificationResult game,VerificationResult launcher){
			if(diagnostics)return;
			Show(game,gameBadge,gameDetail);Show(launcher,launcherBadge,launcherDetail);
		}
		static void Show(VerificationResult result,Border badge,TextBlock detail){
			if(result==null){PageTheme.SetBadge(badge,"Not checked",StatusTone.Neutral);detail.Text="Not checked this session.";return;}
			int problems=result.Issues.Count;
			PageTheme.SetBadge(badge,problems==0?"No problems":problems+(problems==1?" problem":" problems"),problems==0?StatusTone.Success:StatusTone.Warning);
			detail.Text=result.Summary+(result.Version.Length>0?"\nVersion: "+result.Version:"");
			for(int i=0;i<Math.Min(3,problems);i++)detail.Text+="\n- "+result.Issues[i];
			if(problems>3)detail.Text+="\n… and "+(problems-3)+" more";
		}
		/// <summary>
		/// busy disables every action and shows Cancel; while the game runs the repairs stay
		/// disabled, since files in use cannot be replaced. The crash-report buttons are left to
		/// whoever tracks whether reports exist.
		/// </summary>
		public void SetBusy(bool busy,bool gameRunning){
			Retry.IsEnabled=!busy;Ui.Show(Cancel,busy);Cancel.IsEnabled=busy;
			if(!busy)Ui.Show(progress,false);
			if(diagnostics){Copy.IsEnabled=ReportBug.IsEnabled=RequestEnhancement.IsEnabled=Refresh.IsEnabled=!busy;return;}
			VerifyGame.IsEnabled=VerifyLauncher.IsEnabled=!busy;
			RepairGame.IsEnabled=RepairLauncher.IsEnabled=!busy&&!gameRunning;
		}
		public void ShowRecovery(RecoveryInfo info){
			recoveryTitle.Text=info.Title;recoveryMessage.Text=info.Message;Retry.Content=info.RetryLabel;
			Ui.Show(recovery,true);
		}
		public void ClearRecovery(){RetryOperation=null;Ui.Show(recovery,false);}
	}
}
