/*
 * The read-only text view of the console page. It only ever grows at the end: Append adds text,
 * keeps the newest part when the text passes its limit, and scrolls to the end, so a long game
 * session cannot fill memory.
 */
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher {
	public sealed class ConsoleOutput : TextBox {
		/// <summary>The most characters kept; older text is dropped from the start.</summary>
		public const int Limit=200000;
		public ConsoleOutput(){
			Name="GameConsoleOutput";IsReadOnly=true;IsUndoEnabled=false;AcceptsReturn=true;TextWrapping=TextWrapping.NoWrap;
			FontFamily=Ui.Monospace;FontSize=12;Background=PageTheme.Brush("#10243B");Foreground=PageTheme.Brush("#DFEAF4");BorderThickness=new Thickness(0);Padding=new Thickness(12);
			VerticalScrollBarVisibility=ScrollBarVisibility.Auto;HorizontalScrollBarVisibility=ScrollBarVisibility.Auto;
		}
		/// <summary>
		/// When the result would pass Limit, the text is cut at the first line break of the part
		/// kept, so the view never starts in the middle of a line.
		/// </summary>
		public void Append(string text){
			if(string.IsNullOrEmpty(text))return;
			if(Text.Length+text.Length<=Limit){AppendText(text);ScrollToEnd();return;}
			string all=Text+text;all=all.Substring(all.Length-Limit);
			int line=all.IndexOf('\n');Text=line>=0&&line<all.Length-1?all.Substring(line+1):all;ScrollToEnd();
		}
	}
}
