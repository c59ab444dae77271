/*
 * Builds a WPF save-management page whose View grid holds a scrollable body of sections, a footer
 * status line and a shared confirmation overlay. Button handlers either fill that overlay with a
 * choice panel or go straight to Run, which executes one background operation at a time under the
 * CancellationTokenSource kept in stop. Run disables the body and afterwards reloads the backup,
 * map and music lists. The host supplies file pickers, folder opening and music recycling through
 * the public delegates and events. In preview mode handlers report a message instead of touching
 * disk, and every list loads empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher {
	public sealed class SavesPage {
		/// <summary>
		/// Root element the host places; the docked page and, later in the same Grid cell, the
		/// confirmation border are both added here, so the border draws on top of the page.
		/// </summary>
		public readonly Grid View=new Grid();
		public readonly Button Backup;
		public readonly Button Restore;
		public readonly Button Refresh;
		public readonly Button OpenSaves;
		public readonly Button OpenBackups;
		public readonly Button Cancel;
		/// <summary>
		/// Raised with true when Run starts an operation and with false once it has finished and
		/// the lists have been reloaded.
		/// </summary>
		public event Action<bool> BusyChanged;
		public event Action<string> OpenFolder;
		public readonly ComboBox Choices=new ComboBox{Name="SaveBackupChoices"};
		public event Action<string> OpenSaveLocation;
		/// <summary>
		/// Host-supplied pickers; a null result makes the calling handler stop without starting
		/// anything.
		/// </summary>
		public Func<System.Threading.Tasks.Task<string>> PickSaveFolder;
		public readonly ComboBox MapChoices=new ComboBox{Name="MapChoices"};
		public Func<string,System.Threading.Tasks.Task<string>> PickMapExportFile;
		public Func<System.Threading.Tasks.Task<string>> PickMapImportFile;
		public readonly Button ExportMap;
		public readonly Button ImportMap;
		public readonly Button OpenMapExports;
		readonly TextBlock mapDetails;
		public readonly System.Windows.Controls.CheckBox IncludeMapMusic=new System.Windows.Controls.CheckBox{Content="Include custom music in export (up to 64 MiB)",IsChecked=true,Name="IncludeMapMusic"};
		public readonly ComboBox MusicChoices=new ComboBox{Name="MusicChoices"};
		public Func<System.Threading.Tasks.Task<string[]>> PickMusicFiles;
		public readonly Button ImportMusic;
		public readonly Button RemoveMusic;
		/// <summary>
		/// Passed unchanged to MusicLibrary.Remove, which receives it alongside the track name.
		/// </summary>
		public Action<string> RecycleMusic;
		public readonly Button OpenMusic;
		readonly TextBlock musicDetails;
		readonly TextBlock location;
		readonly string root;
		/// <summary>
		/// installationLockHeld is handed through unchanged to every backup, restore, map, music
		/// and save-folder call.
		/// </summary>
		readonly bool preview, installationLockHeld;
		/// <summary>
		/// Holds every section; it is disabled while an operation runs or a confirmation panel is
		/// open, so only Cancel in the footer and the overlay's own buttons stay usable.
		/// </summary>
		readonly StackPanel body=new StackPanel();
		readonly TextBlock status;
		readonly TextBlock summary;
		readonly TextBlock details;
		/// <summary>
		/// One overlay shared by all confirmations; each Confirm method replaces its Child, so only
		/// one dialog exists at a time.
		/// </summary>
		readonly Border confirmation;
		/// <summary>
		/// Non-null exactly while Run is executing an operation; handlers check it as the busy flag
		/// before starting anything.
		/// </summary>
		CancellationTokenSource stop;
		public SavesPage(string root,bool preview,bool installationLockHeld=false){
			this.root=root;this.preview=preview;this.installationLockHeld=installationLockHeld;
			View.Margin=new Thickness(30,24,30,18);View.Background=PageTheme.Brush("#071321");Ui.Theme(View);
			var page=new DockPanel();View.Children.Add(page);
			var footer=new DockPanel{Margin=new Thickness(0,14,0,0)};DockPanel.SetDock(footer,Dock.Bottom);page.Children.Add(footer);
			Cancel=Button("Cancel operation","CancelSaveOperation");DockPanel.SetDock(Cancel,Dock.Right);footer.Children.Add(Cancel);
			// Hidden until Run shows it for the length of an operation.
			Ui.Show(Cancel,false);
			status=PageTheme.Text("Automatic backups are created before game updates and restores.",12,"#E4EDF5");status.Name="SaveManagerStatus";footer.Children.Add(status);
			page.Children.Add(new ScrollViewer{VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Disabled,Content=body});body.Children.Add(PageTheme.Header("SAVE MANAGEMENT","Saves & backups","Protect your progress before updates or testing a different game version."));
			var saves=PageTheme.Section(body,"Your saves","Local backups, labeled by date and game version.");
			location=PageTheme.Text("",12,"#E4EDF5");location.Name="ActiveSaveLocation";saves.Children.Add(location);
			var folderRow=new WrapPanel{Margin=new Thickness(0,12,0,12)};
			saves.Children.Add(folderRow);
			var chooseFolder=Button("Choose save folder...","ChooseSaveFolder");var defaultFolder=Button("Use game folder","DefaultSaveFolder");
			folderRow.Children.Add(chooseFolder);folderRow.Children.Add(defaultFolder);
			// The picked folder is not applied here; it goes to ConfirmLocation's dialog, and any
			// exception from the picker is shown in the status line.
			chooseFolder.Click+=async(sender,e)=>{
				try{if(preview){Report("Preview only.");return;}
					if(PickSaveFolder==null)return;
					var selected=await PickSaveFolder();
					if(selected!=null)ConfirmLocation(selected);
				}catch(Exception ex){Report(ex.Message);} };
			// Skips the picker and the preview check, but the dialog only leads to Run, which
			// refuses in preview.
			defaultFolder.Click+=(sender,e)=>ConfirmLocation(SaveLocations.Default(root));
			summary=PageTheme.Text("",14,"#E4EDF5");saves.Children.Add(summary);
			var actions=new WrapPanel{Margin=new Thickness(0,12,0,0)};saves.Children.Add(actions);
			Backup=Button("Back up now","CreateSaveBackup");PageTheme.Primary(Backup);actions.Children.Add(Backup);
			OpenSaves=Button("Open saves folder","OpenSaveFolder");actions.Children.Add(OpenSaves);
			OpenBackups=Button("Open backups folder","OpenSaveBackups");actions.Children.Add(OpenBackups);
			var restore=PageTheme.Section(body,"Restore a backup","Close the game first. Current saves are backed up before replacement. Compatibility varies by game version.");restore.Children.Add(Choices);
			details=PageTheme.Text("Select a restore point.",12,"#B4C7D8");details.Margin=new Thickness(0,10,0,12);restore.Children.Add(details);
			var restoreActions=new WrapPanel();restore.Children.Add(restoreActions);Restore=Button("Restore selected backup","RestoreSaveBackup");restoreActions.Children.Add(Restore);
			Refresh=Button("Refresh list","RefreshSaveBackups");restoreActions.Children.Add(Refresh);

			var maps=PageTheme.Section(body,"MapMaker maps","Export a map to a .tsmap file to share it, or move it to another computer or save folder. Importing adds a copy and never replaces a map.");
			maps.Children.Add(MapChoices);
			mapDetails=PageTheme.Text("No maps found in this save folder.",12,"#B4C7D8");mapDetails.Name="MapDetails";mapDetails.Margin=new Thickness(0,10,0,12);maps.Children.Add(mapDetails);
			maps.Children.Add(IncludeMapMusic);
			var mapActions=new WrapPanel();maps.Children.Add(mapActions);
			ExportMap=Button("Export map...","ExportMap");mapActions.Children.Add(ExportMap);
			ImportMap=Button("Import map...","ImportMap");mapActions.Children.Add(ImportMap);
			OpenMapExports=Button("Open map exports","OpenMapExports");mapActions.Children.Add(OpenMapExports);
			MapChoices.SelectionChanged+=(sender,e)=>SelectMap();OpenMapExports.Click+=(sender,e)=>Open("Backups/Maps");
			ExportMap.Click+=async(sender,e)=>{try{
					var map=MapChoices.SelectedItem as MapEntry;
					// Ignores missing or invalid maps and clicks while another operation holds
					// stop; the suggested file name is the map name passed through
					// MapTransfer.SafeFileName plus .tsmap.
					if(map==null||!map.Valid||stop!=null)return;
					if(preview){Report("Preview only. No maps were exported.");return;}
					string target=null;if(PickMapExportFile!=null)target=await PickMapExportFile(MapTransfer.SafeFileName(map.Name)+".tsmap");
					if(target==null)return;
					// Music is bundled only when the box is ticked and the map names a track;
					// SelectMap also hides the box when there is no track.
					bool withMusic=IncludeMapMusic.IsChecked==true&&map.MusicName!=null;
					// The token given to Task.Run only stops the export from starting after a
					// cancel, because Export itself receives no token.
					await Run(async token=>{var exported=await Task.Run(()=>MapTransfer.Export(root,map.Folder,target,installationLockHeld,withMusic),token);return "Exported "+map.Name+" to "+exported+". Your saves are unchanged.";});
				}catch(Exception ex){Report(ex.Message);}};
			ImportMap.Click+=async(sender,e)=>{try{
					string source=null;
					if(stop!=null)return;
					if(preview){Report("Preview only. No maps were imported.");return;}
					if(PickMapImportFile==null){Report("Choosing a map file is not available here.");return;}
					source=await PickMapImportFile();
					if(source==null)return;
					// The package is read first, outside Run, so the presence of bundled music
					// decides between asking the user and importing the map alone straight away.
					MapPackage package=await Task.Run(()=>MapTransfer.ReadPackage(source));
					if(package.Music!=null)ConfirmMapImport(source,package);
					else await ImportPackage(source,package,false);
				}catch(Exception ex){Report(ex.Message);}};

			var musicSection=PageTheme.Section(body,"Imported music","WAV and MP3 tracks for MapMaker's Map Settings and Arcade's music choice. Importing copies the files; your originals stay where they are.");
			musicSection.Children.Add(MusicChoices);
			musicDetails=PageTheme.Text("No imported music yet.",12,"#B4C7D8");musicDetails.Name="MusicDetails";musicDetails.Margin=new Thickness(0,10,0,12);musicSection.Children.Add(musicDetails);
			var musicActions=new WrapPanel();musicSection.Children.Add(musicActions);
			ImportMusic=Button("Import music...","ImportMusic");musicActions.Children.Add(ImportMusic);
			RemoveMusic=Button("Remove track...","RemoveMusic");musicActions.Children.Add(RemoveMusic);
			OpenMusic=Button("Open music folder","OpenMusicFolder");musicActions.Children.Add(OpenMusic);
			MusicChoices.SelectionChanged+=(sender,e)=>SelectMusic();
			RemoveMusic.Click+=(sender,e)=>ConfirmRemoveMusic();
			// Creates the music folder so it can be opened before any import; in preview nothing
			// is created and Open only reports.
			OpenMusic.Click+=(sender,e)=>{try{if(!preview)System.IO.Directory.CreateDirectory(MusicLibrary.Folder(root));Open(LauncherPlatform.Music(root));}catch(Exception ex){Report(ex.Message);}};
			ImportMusic.Click+=async(sender,e)=>{try{
					if(stop!=null)return;
					if(preview){Report("Preview only. No music was imported.");return;}
					if(PickMusicFiles==null){Report("Choosing music files is not available here.");return;}
					var sources=await PickMusicFiles();
					if(sources==null||sources.Length==0)return;
					// One track names the file in the result; otherwise the count is used, for
					// example three tracks gives "Imported 3 tracks".
					await Run(async token=>{var progress=Reporter();var imported=await Task.Run(()=>MusicLibrary.Import(root,sources,progress,token,installationLockHeld),token);return imported.Length==1?"Imported "+imported[0].Name+". Choose it in Map Settings or Arcade's music list.":"Imported "+imported.Length+" tracks. Choose them in Map Settings or Arcade's music list.";});
				}catch(Exception ex){Report(ex.Message);}};
			PageTheme.Details(body,"About backups & storage",new UIElement[]{PageTheme.Text("Backups remain on this computer until you remove them. Empty virtual-disk regions are omitted, so logical size may exceed storage used.",12,"#E4EDF5"),PageTheme.Text("Automatic backups run before game updates and restores. Game files, settings and your ISO are kept.",12,"#E4EDF5")}).Name="SaveStorageDetails";
			confirmation=new Border{Background=PageTheme.Brush("#10243B"),BorderBrush=PageTheme.Brush("#65C7FF"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Padding=new Thickness(28)};
			// Added after the docked page so it overlays it, and hidden until a Confirm method
			// fills it.
			View.Children.Add(confirmation);Ui.Show(confirmation,false);
			Choices.SelectionChanged+=(sender,e)=>Select();Refresh.Click+=(sender,e)=>Reload();
			// A null result from Create means there were no saves, which is reported as an
			// ordinary result rather than an error.
			Backup.Click+=async(sender,e)=>{await Run(async token=>{var progress=Reporter();var item=await Task.Run(()=>SaveBackups.Create(root,"Manual",progress,token,installationLockHeld),token);return item==null?"No saves found to back up yet.":"Backup created. Your saves are unchanged.";});};
			Restore.Click+=(sender,e)=>ConfirmRestore();
			// Disabling Cancel prevents repeated presses; the next Run enables it again when it
			// shows the button.
			Cancel.Click+=(sender,e)=>{if(stop!=null){stop.Cancel();Cancel.IsEnabled=false;}};
			// The constructor ends with Reload so location, backups, maps and music are filled as
			// soon as the page is built.
			OpenSaves.Click+=(sender,e)=>{try{if(!preview&&OpenSaveLocation!=null)OpenSaveLocation(SaveLocations.Resolve(root));}catch(Exception ex){Report(ex.Message);}};OpenBackups.Click+=(sender,e)=>Open("Backups/Saves");Reload();
		}
		/// <summary>
		/// Routes every folder-opening button; preview only reports, and nothing happens when no
		/// OpenFolder handler is attached.
		/// </summary>
		void Open(string path){if(preview)Report("Preview only. No folders were opened.");else if(OpenFolder!=null)OpenFolder(path);}
		/// <summary>
		/// The music flag decides whether the bundled track is installed, and package.Identity is
		/// passed through to Import; the result text says which happened.
		/// </summary>
		async Task ImportPackage(string source,MapPackage package,bool music){await Run(async token=>{var progress=Reporter();var imported=await Task.Run(()=>MapTransfer.Import(root,source,progress,token,installationLockHeld,music,package.Identity),token);return "Imported map as "+imported.Name+(music?" with bundled music.":". No music was installed.");});}
		/// <summary>
		/// Only reached when the package carries music; the size is shown in MiB, so 5,242,880
		/// bytes appears as 5.0 MiB.
		/// </summary>
		void ConfirmMapImport(string source,MapPackage package){
			var panel=new StackPanel();confirmation.Child=panel;
			panel.Children.Add(PageTheme.Text("Import map and music?",24,"#E4EDF5"));
			panel.Children.Add(PageTheme.Text(package.Map.Name+" includes "+package.MusicName+" ("+(package.Music.Length/1048576d).ToString("0.0")+" MiB).",14,"#E4EDF5"));
			panel.Children.Add(PageTheme.Text("Map only uses standard music. Map + music adds the song permanently to your music library. Existing maps and songs are kept.",14,"#E4EDF5"));
			var actions=new WrapPanel{Margin=new Thickness(0,20,0,0)};panel.Children.Add(actions);
			var cancel=Button("Cancel","CancelMapImport");var mapOnly=Button("Map only","ImportMapOnly");
			var withMusic=Button("Map + music","ImportMapAndMusic");
			// Closing re-enables the body before the import so Run can take over disabling it.
			Action close=()=>{Ui.Show(confirmation,false);body.IsEnabled=true;};
			cancel.Click+=(sender,e)=>close();
			mapOnly.Click+=async(sender,e)=>{try{close();await ImportPackage(source,package,false);}catch(Exception ex){Report(ex.Message);}};
			withMusic.Click+=async(sender,e)=>{try{close();await ImportPackage(source,package,true);}catch(Exception ex){Report(ex.Message);}};
			actions.Children.Add(cancel);actions.Children.Add(mapOnly);actions.Children.Add(withMusic);
			body.IsEnabled=false;Ui.Show(confirmation,true);cancel.Focus();
		}
		/// <summary>
		/// Shared factory giving every button its text, Name and a right margin that spaces the
		/// WrapPanel rows.
		/// </summary>
		static Button Button(string text,string name){return new Button{Content=text,Name=name,Margin=new Thickness(0,0,10,0)};}
		public void Report(string text){status.Text=text;}
		/// <summary>
		/// Captures the operation current at creation, so late progress from a finished or
		/// cancelled operation never overwrites the status; it must be created inside Run's action,
		/// after stop is set, or nothing is reported.
		/// </summary>
		IProgress<string> Reporter(){var owner=stop;return new Progress<string>(text=>{if(owner!=null&&stop==owner)Report(text);});}
		/// <summary>
		/// Does nothing while an operation runs, because Run calls it again when done. Map and
		/// music loaders swallow only I/O, data and access errors; anything else reaches the outer
		/// catch, which prefixes "Backup list: " and disables Restore.
		/// </summary>
		public void Reload(){
			// A failure to resolve the location is shown in place of the path, and listing
			// continues.
			if(stop!=null)return;try{try{location.Text=preview?"Save folder: <game folder>/Saves":"Save folder: "+SaveLocations.Resolve(root);}catch(Exception ex){location.Text=ex.Message;
					Report("Choose an available save folder to continue. Existing saves were kept.");}
				// Remembers the selected backup Id so the same entry is selected again after the
				// list is rebuilt.
				var retained=Choices.SelectedItem is SaveBackup?((SaveBackup)Choices.SelectedItem).Id:null;
				var items=preview?new SaveBackup[0]:SaveBackups.List(root,Report);Choices.Items.Clear();foreach(var item in items)Choices.Items.Add(item);
				// Falls back to the first item when the old selection is gone, and to null on an
				// empty list.
				Choices.SelectedItem=items.FirstOrDefault(i=>i.Id==retained)??items.FirstOrDefault();
				ReloadMaps();ReloadMusic();
				// Stored sizes are summed and divided by 1048576, so three backups totalling
				// 15,728,640 bytes show "3 restore point(s) · 15.0 MiB stored".
				summary.Text=items.Length==0?"No backups yet. Select Back up now to protect your progress.":items.Length+" restore point(s) · "+(items.Sum(i=>i.StoredBytes)/1048576d).ToString("0.0")+" MiB stored";Select();
			}catch(Exception ex){Report("Backup list: "+ex.Message);Restore.IsEnabled=false;}
		}
		/// <summary>
		/// Restore is enabled only with a selection; the archive size uses MiB and the logical size
		/// GiB, so 2,147,483,648 logical bytes show as 2.00 GiB.
		/// </summary>
		void Select(){var item=Choices.SelectedItem as SaveBackup;Restore.IsEnabled=item!=null;details.Text=item==null?"No restore point selected.":item.Files+" file(s) · "+(item.StoredBytes/1048576d).ToString("0.0")+" MiB archive · "+(item.LogicalBytes/1073741824d).ToString("0.00")+" GiB logical saves";}
		void ReloadMaps(){
			var remembered=MapChoices.SelectedItem is MapEntry?((MapEntry)MapChoices.SelectedItem).Folder:null;
			// Cleared first so an error message from an earlier load does not survive a successful
			// one.
			mapDetails.Text="";
			MapEntry[] items;
			// Maps are listed from the resolved save folder, so a folder change shows a different
			// set.
			try{items=preview?new MapEntry[0]:MapTransfer.List(SaveLocations.Resolve(root));}
			catch(Exception ex){if(!(ex is System.IO.IOException||ex is System.IO.InvalidDataException||ex is UnauthorizedAccessException))throw;
			// The error text keeps the "Maps: " prefix that SelectMap checks so it is not replaced
			// by the empty-list message.
			items=new MapEntry[0];mapDetails.Text="Maps: "+ex.Message;}
			MapChoices.Items.Clear();foreach(var item in items)MapChoices.Items.Add(item);
			// Keeps the previously selected map by folder, otherwise selects the first.
			MapChoices.SelectedItem=items.FirstOrDefault(m=>m.Folder==remembered)??items.FirstOrDefault();
			SelectMap();
		}
		void SelectMap(){var map=MapChoices.SelectedItem as MapEntry;ExportMap.IsEnabled=map!=null&&map.Valid;
			Ui.Show(IncludeMapMusic,map!=null&&map.Valid&&map.MusicName!=null);
			// With no map, a "Maps: " error stays visible; otherwise the empty-folder message is
			// shown.
			if(map==null){if(!mapDetails.Text.StartsWith("Maps: ",StringComparison.Ordinal))mapDetails.Text="No maps found in this save folder.";return;}
			// Bodies larger than the first entry of MapTransfer.Tiers get the note about the
			// original game; invalid maps show their Problem text instead.
			mapDetails.Text=map.Valid?map.Pieces+" pieces, "+map.Tier+" file"+(map.BodySize>MapTransfer.Tiers[0]?" (larger than the original game can load)":"")+", save folder "+map.Folder:"This map cannot be exported: "+map.Problem;}
		void ReloadMusic(){
			// Selection is kept by track name across reloads, as with maps.
			var remembered=MusicChoices.SelectedItem is MusicTrack?((MusicTrack)MusicChoices.SelectedItem).Name:null;
			musicDetails.Text="";
			MusicTrack[] items;
			// Tracks are listed from the root; preview always gives an empty list.
			try{items=preview?new MusicTrack[0]:MusicLibrary.List(root);}
			catch(Exception ex){if(!(ex is System.IO.IOException||ex is System.IO.InvalidDataException||ex is UnauthorizedAccessException))throw;
			// Same prefix convention as maps, checked later by SelectMusic.
			items=new MusicTrack[0];musicDetails.Text="Music: "+ex.Message;}
			MusicChoices.Items.Clear();foreach(var item in items)MusicChoices.Items.Add(item);
			MusicChoices.SelectedItem=items.FirstOrDefault(t=>t.Name==remembered)??items.FirstOrDefault();
			SelectMusic();
		}
		/// <summary>
		/// Remove is enabled only while a track is selected.
		/// </summary>
		void SelectMusic(){var track=MusicChoices.SelectedItem as MusicTrack;RemoveMusic.IsEnabled=track!=null;
			if(track==null){if(!musicDetails.Text.StartsWith("Music: ",StringComparison.Ordinal))musicDetails.Text="No imported music yet. Import WAV or MP3 files to use them in MapMaker and Arcade.";return;}
			// The count is the number of listed tracks against a fixed 64; any name not ending in
			// .mp3, case-insensitively, is labelled WAV.
			musicDetails.Text=MusicChoices.Items.Count+" of "+MusicLibrary.MaxTracks+" tracks · "+(track.Bytes/1048576d).ToString("0.0")+" MiB · "+(track.Name.EndsWith(".mp3",StringComparison.OrdinalIgnoreCase)?"MP3":"WAV");}
		void ConfirmRemoveMusic(){
			// The track is captured here, so removal acts on the track shown in the dialog even if
			// the selection changes.
			var track=MusicChoices.SelectedItem as MusicTrack;if(track==null||stop!=null)return;
			if(preview){Report("Preview only. No music was removed.");return;}
			var panel=new StackPanel{VerticalAlignment=VerticalAlignment.Center,MaxWidth=560};confirmation.Child=panel;
			panel.Children.Add(PageTheme.Text("Remove this track?",24,"#E4EDF5"));
			var detail=PageTheme.Text(track.Name+"\n\nIt moves to the Recycle Bin (Trash on Mac). Maps and the Arcade choice that use it play the level's own music instead.",14,"#E4EDF5");
			detail.Margin=new Thickness(0,16,0,20);panel.Children.Add(detail);
			var actions=new WrapPanel();panel.Children.Add(actions);
			var cancel=Button("Keep track","CancelMusicRemove");var remove=Button("Remove track","ConfirmMusicRemove");PageTheme.Primary(remove);
			actions.Children.Add(cancel);actions.Children.Add(remove);
			body.IsEnabled=false;Ui.Show(confirmation,true);
			cancel.Click+=(object sender,RoutedEventArgs e)=>{Ui.Show(confirmation,false);body.IsEnabled=true;};
			// The overlay is closed and the body re-enabled before Run, which disables the body
			// again itself.
			remove.Click+=async(object sender,RoutedEventArgs e)=>{Ui.Show(confirmation,false);body.IsEnabled=true;
				await Run(async token=>{await Task.Run(()=>MusicLibrary.Remove(root,track.Name,RecycleMusic,installationLockHeld),token);return "Removed "+track.Name+".";});};
		}
		void ConfirmLocation(string selected){
			var panel=new StackPanel{VerticalAlignment=VerticalAlignment.Center,MaxWidth=620};confirmation.Child=panel;
			panel.Children.Add(PageTheme.Text("Choose save folder",24,"#E4EDF5"));
			panel.Children.Add(PageTheme.Text(selected+"\n\nUse saves already in this folder, or copy your current saves into an empty folder. Originals are always kept. This applies to the next game launch.",14,"#E4EDF5"));
			var actions=new WrapPanel{Margin=new Thickness(0,20,0,0)};panel.Children.Add(actions);
			// The foreach variable is fresh on each pass, so the first button's handler sees false
			// (use the folder) and the second sees true (copy current saves).
			foreach(var copying in new[]{false,true}){
				var ok=Button(copying?"Copy current saves":"Use this folder",copying?"CopySaveLocation":"UseSaveLocation");
				actions.Children.Add(ok);
				ok.Click+=async(sender,e)=>{try{
						Ui.Show(confirmation,false);body.IsEnabled=true;
						// Exceptions thrown before the operation starts are reported; errors
						// inside the operation are reported by Run.
						await Run(async token=>{await Task.Run(()=>SaveLocations.Choose(root,selected,copying,token,installationLockHeld),token);return "Save folder changed. Original saves were kept.";});
					}catch(Exception ex){Report(ex.Message);}};
			}
			var cancel=Button("Cancel","CancelSaveLocation");actions.Children.Add(cancel);
			cancel.Click+=(sender,e)=>{Ui.Show(confirmation,false);body.IsEnabled=true;};
			body.IsEnabled=false;Ui.Show(confirmation,true);
		}
		/// <summary>
		/// Restore uses the backup selected when the dialog opens; nothing happens without a
		/// selection or while an operation is busy.
		/// </summary>
		void ConfirmRestore(){var item=Choices.SelectedItem as SaveBackup;if(item==null||stop!=null)return;
			var panel=new StackPanel{VerticalAlignment=VerticalAlignment.Center,MaxWidth=560};confirmation.Child=panel;
			panel.Children.Add(PageTheme.Text("Restore these saves?",24,"#E4EDF5"));
			var detail=PageTheme.Text(item+"\n\nThis replaces the entire save folder. A backup of your current saves is created first. Game files, settings and your ISO are kept.",14,"#E4EDF5");
			detail.Margin=new Thickness(0,16,0,20);panel.Children.Add(detail);
			var actions=new WrapPanel();panel.Children.Add(actions);
			var cancel=Button("Keep current saves","CancelSaveRestore");var restore=Button("Restore backup","ConfirmSaveRestore");PageTheme.Primary(restore);
			actions.Children.Add(cancel);actions.Children.Add(restore);
			body.IsEnabled=false;Ui.Show(confirmation,true);
			cancel.Click+=(object sender,RoutedEventArgs e)=>{Ui.Show(confirmation,false);body.IsEnabled=true;};
			restore.Click+=async(object sender,RoutedEventArgs e)=>{Ui.Show(confirmation,false);body.IsEnabled=true;
				// The Reporter is created inside the action, after Run has set stop, so its
				// captured owner matches the running operation.
				await Run(async token=>{var progress=Reporter();await Task.Run(()=>SaveBackups.Restore(root,item.Id,progress,token,null,installationLockHeld),token);return "Saves restored. Your previous saves, if any, were backed up first.";});};
		}
		/// <summary>
		/// Preview reports and returns before any state changes, and a second call while busy is
		/// ignored. The finally block clears stop before calling Reload, since Reload returns early
		/// while stop is set; BusyChanged(false) is raised only after the lists are refreshed.
		/// </summary>
		async Task Run(Func<CancellationToken,Task<string>> action){if(preview){Report("Preview only. No save files were changed.");return;}if(stop!=null)return;
			// Enables Cancel here because an earlier press disabled it.
			stop=new CancellationTokenSource();body.IsEnabled=false;Ui.Show(Cancel,true);Cancel.IsEnabled=true;
			if(BusyChanged!=null)BusyChanged(true);
			try{
				// Whatever string the action returns becomes the final status; a cancel and any
				// other exception are turned into status messages instead.
				try{Report("Preparing save operation…");Report(await action(stop.Token));}catch(OperationCanceledException){Report("Cancelled. Your current saves were kept.");}
				catch(Exception ex){Report("Save operation: "+ex.Message);}
			}finally{stop.Dispose();stop=null;body.IsEnabled=true;Ui.Show(Cancel,false);Reload();if(BusyChanged!=null)BusyChanged(false);}}
	}
}
