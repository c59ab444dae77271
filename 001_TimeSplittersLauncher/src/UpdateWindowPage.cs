/*
 * Builds the content of the small window the update helper shows while it applies or rolls back a
 * game update: a title, a status line that the helper's progress reports replace, an endless
 * progress bar and a fixed note. The window takes the page's Background for itself, and the page
 * loads no theme resource, so it depends on nothing but the code below.
 */
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher {
	public sealed class UpdateWindowPage {
		public readonly Grid View=new Grid{Background=PageTheme.Brush("#071321")};
		/// <summary>
		/// Replaced by each progress message of the running operation.
		/// </summary>
		public readonly TextBlock Status;
		public UpdateWindowPage(string title,string status,string detail){
			var panel=new StackPanel{Margin=new Thickness(40,30,40,30),VerticalAlignment=VerticalAlignment.Center};View.Children.Add(panel);
			var category=PageTheme.Text("GAME UPDATE",11,"#86CDFF");category.FontWeight=FontWeights.SemiBold;panel.Children.Add(category);
			var heading=PageTheme.Text(title,26,"#E4EDF5");heading.FontFamily=Ui.Serif;heading.Margin=new Thickness(0,6,0,16);panel.Children.Add(heading);
			Status=PageTheme.Text(status,14,"#B4DFFF");Status.Name="UpdateStatus";panel.Children.Add(Status);
			panel.Children.Add(new ProgressBar{IsIndeterminate=true,Height=4,Margin=new Thickness(0,14,0,18),Foreground=PageTheme.Brush("#65C7FF"),Background=PageTheme.Brush("#1C3349"),BorderThickness=new Thickness(0)});
			panel.Children.Add(PageTheme.Text(detail,12,"#AFC3D5"));
		}
	}
}
