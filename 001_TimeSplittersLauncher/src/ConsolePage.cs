/*
 * Shows the game's output live. LaunchGame writes each launch's standard output and standard
 * error to Logs/<tag>.out and Logs/<tag>.err, the tag being the launch time
 * (yyyyMMdd-HHmmss-fff), so the newest tag is the running or last game. While the page is
 * visible a timer reads whatever the two files gained since the last look and appends it to the
 * ConsoleOutput; a newer tag starts a new section. Pause stops the reading, so the display holds
 * still, and the files are caught up on Resume; Clear view empties only the display. The files
 * are opened read-only with full sharing, so the game's writes are never blocked. In preview mode
 * the page shows sample lines and touches no file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TimeSplitters.Launcher {
	public sealed class ConsolePage : Grid, IDisposable {
		readonly string root;
		readonly bool preview;
		readonly ConsoleOutput output=new ConsoleOutput();
		readonly Button pause,clear;
		readonly TextBlock source;
		readonly DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(500)};
		string tag;
		Tail outputLog,errorLog;
		bool paused,disposed;
		/// <summary>
		/// embedded is true when the page sits in the maintenance area, whose header names the
		/// page; a page on its own shows its own header.
		/// </summary>
		public ConsolePage(string root,bool preview,bool embedded){
			this.root=root;this.preview=preview;
			Margin=new Thickness(30,24,30,18);Background=PageTheme.Brush("#071321");Ui.Theme(this);
			RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
			if(!embedded)Children.Add(PageTheme.Header("GAME","Console","The running game's output and errors, as they are written to the Logs folder."));
			var commands=new WrapPanel{Margin=new Thickness(0,0,0,12)};Grid.SetRow(commands,1);Children.Add(commands);
			pause=new Button{Content="Pause",Name="PauseConsole",Margin=new Thickness(0,0,10,0)};commands.Children.Add(pause);
			clear=new Button{Content="Clear view",Name="ClearConsole",Margin=new Thickness(0,0,10,0)};commands.Children.Add(clear);
			source=PageTheme.Text(preview?"Preview · sample output":"Waiting for the game's logs…",12,"#9FB5C9");source.Name="ConsoleSource";source.VerticalAlignment=VerticalAlignment.Center;commands.Children.Add(source);
			var host=new Border{Background=PageTheme.Brush("#10243B"),BorderBrush=PageTheme.Brush("#2D455C"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Padding=new Thickness(4),Child=output};Grid.SetRow(host,2);Children.Add(host);
			pause.Click+=(sender,e)=>{paused=!paused;pause.Content=paused?"Resume":"Pause";if(!paused)Poll();};
			clear.Click+=(sender,e)=>output.Clear();
			if(preview){output.Append("── Game session 20250101-120000-000 ──\nSample output: game started.\nSample output: display 1920x1080, windowed.\nSample output: audio ready.\nSample error: a warning the game wrote to its error log.\n");return;}
			timer.Tick+=(sender,e)=>Poll();
			// Reads only while shown; becoming visible catches up at once.
			IsVisibleChanged+=(sender,e)=>{if(disposed)return;if(IsVisible){timer.Start();Poll();}else timer.Stop();};
		}
		/// <summary>
		/// The newest launch tag with an output file, or null when Logs is missing or holds none.
		/// The tag is a fixed-width timestamp, so ordinal order is launch order.
		/// </summary>
		string Latest(){
			string logs=Core.PathIn(root,"Logs");
			if(!Directory.Exists(logs))return null;
			return Directory.EnumerateFiles(logs,"*.out").Select(Path.GetFileNameWithoutExtension).Where(name=>Regex.IsMatch(name,"^\\d{8}-\\d{6}-\\d{3}$")).OrderBy(name=>name,StringComparer.Ordinal).LastOrDefault();
		}
		void Poll(){
			if(paused||disposed||!IsVisible)return;
			try{
				string latest=Latest();if(latest==null)return;
				if(latest!=tag){
					tag=latest;outputLog=new Tail(Core.PathIn(root,"Logs/"+tag+".out"));errorLog=new Tail(Core.PathIn(root,LauncherPlatform.SessionLog(tag)));
					output.Append((output.Text.Length>0&&!output.Text.EndsWith("\n")?"\n":"")+"── Game session "+tag+" ──\n");
					source.Text="Live · Logs/"+tag+".out and .err";
				}
				output.Append(outputLog.Read());output.Append(errorLog.Read());
			}catch(IOException){}catch(UnauthorizedAccessException){}
		}
		public void Dispose(){disposed=true;timer.Stop();}
		/// <summary>
		/// Follows one growing file from a byte offset. The first read starts at most Start bytes
		/// before the end, so an old long log shows only its tail; each read takes at most Chunk
		/// bytes, and the decoder carries a character split between two reads. A file that became
		/// shorter is read again from the start.
		/// </summary>
		sealed class Tail {
			const int Start=65536,Chunk=65536;
			readonly string path;
			readonly Decoder decoder=new UTF8Encoding(false).GetDecoder();
			long offset=-1;
			public Tail(string path){this.path=path;}
			public string Read(){
				if(!File.Exists(path))return null;
				using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){
					if(offset<0)offset=Math.Max(0,stream.Length-Start);
					if(stream.Length<offset)offset=0;
					var buffer=new byte[(int)Math.Min(Chunk,stream.Length-offset)];
					if(buffer.Length==0)return null;
					stream.Position=offset;int count=stream.Read(buffer,0,buffer.Length);offset+=count;
					var chars=new char[decoder.GetCharCount(buffer,0,count)];decoder.GetChars(buffer,0,count,chars,0);
					return new string(chars);
				}
			}
		}
	}
}
