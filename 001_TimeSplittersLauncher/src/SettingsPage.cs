/*
 * Builds the WPF game-settings page: a TabControl with Controls, Graphics, Discord and Audio tabs,
 * each a scrollable SettingsTiles panel of cards, above a footer with the status line and the Save
 * and Discard buttons, and a shared prompt overlay for key capture and texture confirmations.
 * Every control writes straight into one GameSettings loaded when the page is built; nothing
 * reaches disk until Save, which shows GameSettings' refusal message when it declines. The
 * enhanced-textures card reports the window's TextureUpdateCheck and runs texture downloads,
 * verification and ZIP installs one at a time, raising TextureBusyChanged around each. In preview
 * mode the settings are loaded from a folder that does not exist, so they hold the defaults plus
 * a few sample values, and every action that would touch a file only reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher {
	/// <summary>
	/// Controls that must be refreshed or read later are kept in fields. The rest are built once
	/// and reached only through the handlers attached to them.
	/// </summary>
	public sealed class SettingsPage {
		/// <summary>
		/// Root element the host places; the page and, later in the same cell, the prompt overlay.
		/// </summary>
		public readonly Grid View=new Grid();
		/// <summary>
		/// Raised with true when a texture operation starts and with false once it has ended.
		/// </summary>
		public event Action<bool> TextureBusyChanged;
		/// <summary>
		/// Raised only after GameSettings.Save and the opt-in marker update both succeed. It is
		/// never raised in preview.
		/// </summary>
		public event Action Saved;
		/// <summary>
		/// Raised by Discard after any prompt is closed. The page does not reload its settings, so
		/// the handler decides what happens to the edited copy.
		/// </summary>
		public event Action Cancelled;
		/// <summary>
		/// Game folder handed to GameSettings.Load and to the texture helpers.
		/// </summary>
		readonly string root;
		readonly bool preview;
		readonly TextureUpdateCheck textures;
		readonly GameSettings settings;
		readonly TabControl tabs=new TabControl{Name="SettingsTabs"};
		readonly TextBlock status;
		readonly Button save,discard,stopTextures;
		readonly Border prompt;
		/// <summary>
		/// Set while controls are filled from the settings, so their change handlers write nothing.
		/// </summary>
		bool updating;
		/// <summary>
		/// One box per player. Each item's Tag is a device string ("keyboard", "none" or one of
		/// Gamepads), and Devices reads the four boxes in player order.
		/// </summary>
		readonly ComboBox[] devices=new ComboBox[4];
		/// <summary>
		/// Chooses whose deadzones the two sliders show. The choice itself is never stored.
		/// </summary>
		ComboBox deadzonePlayer;
		Slider moveDeadzone,aimDeadzone;
		CheckBox mouseEnabled,invertY;
		TextBox sensitivity;
		/// <summary>
		/// Indexed [action, slot]. Filled once in BuildControls, while RefreshBindings rewrites
		/// only the button labels.
		/// </summary>
		readonly Button[,] slots=new Button[GameSettings.Actions.Length,GameSettings.BindingSlots];
		TextBlock textureSummary,textureCheck,textureDetails;
		CheckBox textureOptIn;
		Button checkTextures,downloadTextures,verifyTextures,installTextures;
		/// <summary>
		/// Non-null exactly while a texture operation runs.
		/// </summary>
		CancellationTokenSource textureStop;
		/// <summary>
		/// DeviceName drops the first eight characters and adds one, so "gamepad:0" is shown as
		/// "Controller 1".
		/// </summary>
		static readonly string[] Gamepads={"gamepad:0","gamepad:1","gamepad:2","gamepad:3"};
		/// <summary>
		/// Build order matters: the texture fields are created inside BuildGraphics, so
		/// RefreshTextureCheck can run only at the end.
		/// </summary>
		public SettingsPage(ResourceDictionary resources,string root,bool preview,TextureUpdateCheck textures){
			this.root=root;this.preview=preview;this.textures=textures;
			// The preview folder does not exist, so Load reads nothing and starts from the defaults;
			// Ui.InheritedSettings gives no inherited runtime file in preview either.
			settings=GameSettings.Load(preview?Path.Combine(Path.GetTempPath(),"tsfp-settings-preview-"+Guid.NewGuid().ToString("N")):root,Ui.InheritedSettings(preview));
			// Sample values so the preview controls do not all sit at the defaults. None of them
			// can be saved, because Save returns early in preview.
			if(preview){settings.Width=1920;settings.Height=1080;settings.Msaa=4;settings.Anisotropy=16;settings.PostAntiAliasing=1;settings.AudioVolumes[2]=80;}
			View.Margin=new Thickness(30,24,30,18);View.Background=PageTheme.Brush("#071321");Ui.Resources(View,resources);Ui.Theme(View);Ui.Tabs(View);
			var page=new DockPanel();View.Children.Add(page);
			// The footer and header are docked before the tabs are added. The TabControl is the
			// DockPanel's last child, so it fills the space left between them.
			var footer=new DockPanel{Margin=new Thickness(0,14,0,0)};DockPanel.SetDock(footer,Dock.Bottom);page.Children.Add(footer);
			save=Button("Save settings","SaveSettings");PageTheme.Primary(save);discard=Button("Discard changes","DiscardSettings");
			stopTextures=Button("Stop texture download","StopTextures");Ui.Show(stopTextures,false);
			// Each button docks right in turn, so Save ends up rightmost with Discard and Stop to
			// its left. The status text, added after them, takes the remaining width.
			foreach(var button in new[]{save,discard,stopTextures}){DockPanel.SetDock(button,Dock.Right);footer.Children.Add(button);}
			status=PageTheme.Text("Changes apply the next time the game starts.",12,"#E4EDF5");status.Name="SettingsStatus";status.VerticalAlignment=VerticalAlignment.Center;footer.Children.Add(status);
			var header=PageTheme.Header("GAME SETTINGS","Settings","Controls, graphics, Discord and audio for the game. Nothing is written until you save.");DockPanel.SetDock(header,Dock.Top);page.Children.Add(header);
			page.Children.Add(tabs);
			// The order of these calls fixes the tab indices that SelectTab expects.
			BuildControls(Tab("Controls","ControlsTiles"));BuildGraphics(Tab("Graphics","GraphicsTiles"));BuildDiscord(Tab("Discord","DiscordTiles"));BuildAudio(Tab("Audio","AudioTiles"));
			save.Click+=(sender,e)=>Save();
			discard.Click+=(sender,e)=>{DismissPrompt();if(Cancelled!=null)Cancelled();};
			// Only requests cancellation and greys the button. RunTextures hides it again once the
			// operation has actually ended.
			stopTextures.Click+=(sender,e)=>{if(textureStop!=null){textureStop.Cancel();stopTextures.IsEnabled=false;}};
			prompt=new Border{Background=PageTheme.Brush("#10243B"),BorderBrush=PageTheme.Brush("#65C7FF"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Padding=new Thickness(28)};
			// Added after the page in the same Grid cell, so when shown it is drawn over the page.
			View.Children.Add(prompt);Ui.Show(prompt,false);
			tabs.SelectedIndex=0;RefreshTextureCheck();
		}
		/// <summary>
		/// 0 controls, 1 graphics, 2 Discord, 3 audio.
		/// </summary>
		public void SelectTab(int tab){tabs.SelectedIndex=tab;var scroll=((TabItem)tabs.Items[tab]).Content as ScrollViewer;if(scroll!=null)Ui.ScrollHome(scroll);}
		/// <summary>
		/// Closes a key capture or texture confirmation without applying it; a running texture
		/// operation goes on.
		/// </summary>
		public void DismissPrompt(){Ui.Show(prompt,false);prompt.Child=null;tabs.IsEnabled=true;}
		/// <summary>
		/// Public so the host can call it when the window's texture check finishes. It needs the
		/// controls created by BuildTextures. For example, with a known release and DownloadBytes
		/// of 0, Download is disabled while Verify stays enabled. With no release yet, Download
		/// stays enabled and Verify is disabled. In offline mode only Check now is disabled.
		/// </summary>
		public void RefreshTextureCheck(){
			textureSummary.Text=preview?"No texture pack installed. Classic textures remain available.":TexturePack.Summary(root)+"\nInstalled pack: "+TextureDownload.InstalledVersion(root);
			textureCheck.Text=preview?"Textures up to date":textures.Status.Length>0?textures.Status:"Not checked yet";
			textureDetails.Text=preview?"Interface sample.":textures.Details;
			// A download without a known release runs a check first; an up-to-date pack has
			// nothing to download, and verifying needs the release's file index.
			bool idle=textureStop==null&&!textures.IsChecking;
			checkTextures.IsEnabled=idle&&!OfflineSession.Enabled;installTextures.IsEnabled=idle;
			downloadTextures.IsEnabled=idle&&(textures.Release==null||textures.DownloadBytes>0);
			verifyTextures.IsEnabled=idle&&textures.Release!=null;
		}
		void Report(string text){status.Text=text;}
		static Button Button(string text,string name){return new Button{Content=text,Name=name,Margin=new Thickness(0,0,10,0)};}
		/// <summary>
		/// Runs an edit unless the page is filling its controls; a refusal from GameSettings is shown
		/// in the status line.
		/// </summary>
		void Apply(Action action){if(updating)return;try{action();}catch(Exception ex){Report(ex.Message);}}
		/// <summary>
		/// Horizontal scrolling is disabled, so the tiles are given the viewport width to wrap
		/// into.
		/// </summary>
		SettingsTiles Tab(string header,string name){
			var tiles=new SettingsTiles(name){Margin=new Thickness(0,12,0,0)};
			tabs.Items.Add(new TabItem{Header=header,Content=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Content=tiles}});
			return tiles;
		}
		/// <summary>
		/// A card appended to the tiles; the tag is what SettingsTiles reads ("local", "bindings").
		/// </summary>
		static StackPanel Tile(SettingsTiles tiles,string title,string description,object tag=null){
			var panel=new StackPanel();var heading=PageTheme.Text(title,17,"#E4EDF5");heading.FontWeight=FontWeights.SemiBold;panel.Children.Add(heading);
			if(description.Length>0){var text=PageTheme.Text(description,13,"#B4C7D8");text.Margin=new Thickness(0,4,0,10);panel.Children.Add(text);}
			var card=PageTheme.Card(panel);card.Tag=tag;card.Margin=new Thickness(0,0,0,12);tiles.Children.Add(card);return panel;
		}
		/// <summary>
		/// The label takes the star column and the control sits at its natural width in the Auto
		/// column on the right.
		/// </summary>
		static Grid Row(Panel parent,string label,FrameworkElement control){
			var row=new Grid{Margin=new Thickness(0,0,0,10)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
			var text=PageTheme.Text(label,13,"#E4EDF5");text.VerticalAlignment=VerticalAlignment.Center;text.Margin=new Thickness(0,0,12,0);row.Children.Add(text);
			Grid.SetColumn(control,1);row.Children.Add(control);parent.Children.Add(row);return row;
		}
		/// <summary>
		/// A combo box of values; a current value missing from the list is appended so it stays
		/// selected.
		/// </summary>
		ComboBox Pick<T>(Panel parent,string label,IEnumerable<T> values,Func<T,string> name,T current,Action<T> changed){
			var box=new ComboBox{MinWidth=200};var list=values.ToList();if(!list.Contains(current))list.Add(current);
			foreach(var value in list)box.Items.Add(new ComboBoxItem{Content=name(value),Tag=value});
			Select(box,current);box.SelectionChanged+=(sender,e)=>{if(Ui.From(e,box)&&box.SelectedItem!=null)Apply(()=>changed((T)((ComboBoxItem)box.SelectedItem).Tag));};
			Row(parent,label,box);return box;
		}
		/// <summary>
		/// object.Equals compares boxed ints and Tuples by value. When nothing matches,
		/// SelectedItem becomes null.
		/// </summary>
		static void Select(ComboBox box,object value){box.SelectedItem=box.Items.OfType<ComboBoxItem>().FirstOrDefault(item=>Equals(item.Tag,value));}
		/// <summary>
		/// Expects a selection; SelectedItem must not be null.
		/// </summary>
		static object Selected(ComboBox box){return ((ComboBoxItem)box.SelectedItem).Tag;}
		/// <summary>
		/// The label is the check box's own content, not a Row.
		/// </summary>
		CheckBox Toggle(Panel parent,string label,bool value,Action<bool> changed){
			var box=new CheckBox{Content=label,IsChecked=value,Margin=new Thickness(0,0,0,10),Foreground=PageTheme.Brush("#E4EDF5")};
			Ui.CheckedChanged(box,()=>Apply(()=>changed(box.IsChecked==true)));parent.Children.Add(box);return box;
		}
		/// <summary>
		/// The value label is updated before Apply. When updating is set, as in ShowDeadzones, the
		/// text still follows the slider but nothing is written.
		/// </summary>
		Slider Range(Panel parent,string label,double min,double max,double step,double value,Func<double,string> format,Action<double> changed){
			var slider=new Slider{Minimum=min,Maximum=max,TickFrequency=step,IsSnapToTickEnabled=true,Value=value,Width=180,VerticalAlignment=VerticalAlignment.Center};
			var text=PageTheme.Text(format(slider.Value),12,"#B4C7D8");text.Width=90;text.VerticalAlignment=VerticalAlignment.Center;
			var pair=new StackPanel{Orientation=Orientation.Horizontal};pair.Children.Add(text);pair.Children.Add(slider);Row(parent,label,pair);
			Ui.ValueChanged(slider,()=>{text.Text=format(slider.Value);Apply(()=>changed(slider.Value));});return slider;
		}
		/// <summary>
		/// Rounds with Math.Round's default mode, so 42.6 shows "43%" and 42.5 shows "42%".
		/// </summary>
		static string Percent(double value){return ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture)+"%";}
		/// <summary>
		/// "gamepad:2" gives Substring(8) = "2", which is shown as "Controller 3".
		/// </summary>
		static string DeviceName(string device){return device=="keyboard"?"Keyboard and mouse":device=="none"?"None":"Controller "+(int.Parse(device.Substring(8),CultureInfo.InvariantCulture)+1);}
		string[] Devices(){return devices.Select(box=>(string)Selected(box)).ToArray();}

		void BuildControls(SettingsTiles tiles){
			var local=Tile(tiles,"Local players","Player 1 can use keyboard and mouse or a controller. Each controller belongs to one player.","local");
			// Player 1 offers keyboard plus the four controllers; the others offer none plus the
			// controllers. The chosen value is ignored and all four boxes go to ApplyDevices
			// together, because the choices are checked as a set.
			for(int i=0;i<4;i++)devices[i]=Pick(local,"Player "+(i+1),(i==0?new[]{"keyboard"}:new[]{"none"}).Concat(Gamepads),DeviceName,settings.PlayerDevice(i),value=>ApplyDevices());
			// Starts on Player 1. The sliders are set to 0 here and filled with that player's
			// stored values by ShowDeadzones below.
			deadzonePlayer=Pick(local,"Stick deadzones for",new[]{0,1,2,3},player=>"Player "+(player+1),0,player=>ShowDeadzones());
			moveDeadzone=Range(local,"Move stick",0,100,1,0,Percent,value=>SetDeadzone(false,value));
			aimDeadzone=Range(local,"Aim stick",0,100,1,0,Percent,value=>SetDeadzone(true,value));
			ShowDeadzones();
			var mouse=Tile(tiles,"Mouse","Mouse look for Player 1 on keyboard and mouse.");
			mouseEnabled=Toggle(mouse,"Use the mouse to aim",settings.MouseEnabled,value=>settings.MouseEnabled=value);
			// "R" with the invariant culture gives text that parses back to the same double in the
			// TextChanged handler.
			sensitivity=new TextBox{Text=settings.Sensitivity.ToString("R",CultureInfo.InvariantCulture),Width=120};Row(mouse,"Sensitivity (0.001–10)",sensitivity);
			// Text that is not a number leaves the stored sensitivity unchanged and only reports.
			// An exception from the setter reaches the status line through Apply.
			Ui.TextChanged(sensitivity,()=>Apply(()=>{double value;if(double.TryParse(sensitivity.Text.Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out value))settings.Sensitivity=value;else Report("Enter the mouse sensitivity as a number such as 0.1.");}));
			invertY=Toggle(mouse,"Invert vertical look",settings.InvertY,value=>settings.InvertY=value);
			Toggle(mouse,"Developer Tools",settings.DeveloperToolsEnabled,value=>settings.DeveloperToolsEnabled=value);
			var content=new StackPanel{Margin=new Thickness(0,10,0,0)};
			content.Children.Add(PageTheme.Text("Select a slot, then press a key, a mouse button or turn the wheel. Each key serves one action.",12,"#B4C7D8"));
			var list=new Grid{Margin=new Thickness(0,10,0,10)};content.Children.Add(list);
			list.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
			// Column 0 holds the action names; each binding slot then gets a fixed 150-pixel
			// column.
			for(int s=0;s<GameSettings.BindingSlots;s++)list.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)});
			for(int i=0;i<GameSettings.Actions.Length;i++){
				list.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
				var label=PageTheme.Text(GameSettings.Labels[i],13,"#E4EDF5");label.VerticalAlignment=VerticalAlignment.Center;Grid.SetRow(label,i);list.Children.Add(label);
				for(int s=0;s<GameSettings.BindingSlots;s++){
					// The loop counters are copied so each click handler keeps its own action and
					// slot. A C# for-loop variable is shared by every iteration.
					int action=i,slot=s;var button=new Button{Name="Binding"+i+"_"+s,Margin=new Thickness(6,2,0,2)};
					button.Click+=(sender,e)=>CaptureBinding(action,slot);Grid.SetRow(button,i);Grid.SetColumn(button,s+1);list.Children.Add(button);slots[i,s]=button;
				}
			}
			var reset=Button("Reset controls to defaults","ResetControls");reset.HorizontalAlignment=HorizontalAlignment.Left;content.Children.Add(reset);
			// RefreshControls sets updating while it puts the defaults into the boxes, so those
			// changes are not written back.
			reset.Click+=(sender,e)=>Apply(()=>{settings.ResetControls();RefreshControls();Report("Controls reset to the defaults. Save to keep them.");});
			var title=PageTheme.Text("Key and mouse bindings",17,"#E4EDF5");title.FontWeight=FontWeights.SemiBold;
			var expander=new Expander{Name="KeyBindings",Header=title,Content=content,IsExpanded=false,Foreground=PageTheme.Brush("#E4EDF5")};
			// SettingsTiles reads IsExpanded only while laying out, so both changes need a reflow.
			expander.Expanded+=(sender,e)=>tiles.Reflow();expander.Collapsed+=(sender,e)=>tiles.Reflow();
			// The "bindings" tag tells SettingsTiles to treat this card as the expandable bindings
			// card.
			var bindings=PageTheme.Card(expander);bindings.Tag="bindings";bindings.Margin=new Thickness(0,0,0,12);tiles.Children.Add(bindings);
			RefreshBindings();
		}
		/// <summary>
		/// SetPlayerDevices checks all four choices before writing any; a refused set puts the
		/// boxes back to the stored devices.
		/// </summary>
		void ApplyDevices(){
			// On failure the boxes are re-selected under updating. Their SelectionChanged handlers
			// then skip Apply and do not call ApplyDevices again.
			try{settings.SetPlayerDevices(Devices());}
			catch(Exception ex){Report(ex.Message);updating=true;try{for(int i=0;i<4;i++)Select(devices[i],settings.PlayerDevice(i));}finally{updating=false;}}
		}
		/// <summary>
		/// Stored deadzones are on a 0–32767 scale. For example, 8192 becomes 8192 × 100 / 32767 ≈
		/// 25.0, which is shown as "25%".
		/// </summary>
		void ShowDeadzones(){
			int player=(int)Selected(deadzonePlayer);updating=true;
			try{moveDeadzone.Value=settings.ControllerDeadzone(player,false)*100.0/32767;aimDeadzone.Value=settings.ControllerDeadzone(player,true)*100.0/32767;}finally{updating=false;}
		}
		/// <summary>
		/// The devices are stored first, because a deadzone alone gives a player without a profile
		/// the device "none".
		/// </summary>
		void SetDeadzone(bool aim,double percent){settings.SetPlayerDevices(Devices());settings.SetControllerDeadzone((int)Selected(deadzonePlayer),aim,(int)Math.Round(percent*32767/100));}
		/// <summary>
		/// Binding(i) gives one stored value per slot, and BindingLabel turns each into button
		/// text.
		/// </summary>
		void RefreshBindings(){for(int i=0;i<GameSettings.Actions.Length;i++){var bound=settings.Binding(i);for(int s=0;s<GameSettings.BindingSlots;s++)slots[i,s].Content=GameSettings.BindingLabel(bound[s]);}}
		/// <summary>
		/// Covers the device boxes, the mouse options and the bindings. The deadzone sliders are
		/// not re-read here.
		/// </summary>
		void RefreshControls(){
			updating=true;
			try{for(int i=0;i<4;i++)Select(devices[i],settings.PlayerDevice(i));mouseEnabled.IsChecked=settings.MouseEnabled;invertY.IsChecked=settings.InvertY;sensitivity.Text=settings.Sensitivity.ToString("R",CultureInfo.InvariantCulture);}
			finally{updating=false;}
			RefreshBindings();
		}
		/// <summary>
		/// Only the capture box takes input, so the prompt's buttons stay clickable. A key held by
		/// another action is offered to be moved; a reserved key is refused and the prompt stays.
		/// </summary>
		void CaptureBinding(int action,int slot){
			var panel=new StackPanel{VerticalAlignment=VerticalAlignment.Center,MaxWidth=560};
			panel.Children.Add(PageTheme.Text(GameSettings.Labels[action]+" · slot "+(slot+1),24,"#E4EDF5"));
			var area=new Border{Name="BindingCapture",Focusable=true,MinHeight=90,Margin=new Thickness(0,16,0,12),Background=PageTheme.Brush("#122233"),BorderBrush=PageTheme.Brush("#65C7FF"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(5),Padding=new Thickness(16)};
			area.Child=PageTheme.Text("Press a key, or click or turn the wheel here. Escape cancels.",14,"#E4EDF5");panel.Children.Add(area);
			var message=PageTheme.Text("",13,"#FFDAA6");panel.Children.Add(message);
			var actions=new WrapPanel{Margin=new Thickness(0,16,0,0)};panel.Children.Add(actions);
			var move=Button("Move key here","MoveBinding");PageTheme.Primary(move);Ui.Show(move,false);
			var clear=Button("Clear slot","ClearBinding");var cancel=Button("Cancel","CancelBinding");
			actions.Children.Add(move);actions.Children.Add(clear);actions.Children.Add(cancel);
			int pending=0;
			Action<int,bool> assign=(key,moving)=>{try{settings.Assign(action,slot,key,moving);RefreshBindings();DismissPrompt();Report(GameSettings.Labels[action]+": "+(key==0?"slot cleared.":GameSettings.BindingLabel("key:#"+key)+"."));}catch(Exception ex){message.Text=ex.Message;}};
			Ui.Capture(area,key=>{
				// Hidden on every new key press, so Move is offered only when pending is the
				// latest conflicting key.
				Ui.Show(move,false);
				if(!GameSettings.KeyAllowed(key)){message.Text="That key is reserved by the game. Choose another key.";return;}
				int other=settings.Conflict(action,key);
				// A negative result means no other action holds the key, so it is assigned at once
				// without moving anything.
				if(other<0){assign(key,false);return;}
				pending=key;message.Text=GameSettings.BindingLabel("key:#"+key)+" is already used by "+GameSettings.Labels[other]+". Move it here, or press another key.";Ui.Show(move,true);
			},DismissPrompt);
			move.Click+=(sender,e)=>assign(pending,true);clear.Click+=(sender,e)=>assign(0,false);cancel.Click+=(sender,e)=>DismissPrompt();
			// The capture area takes focus so the next key press reaches it rather than a page
			// control.
			ShowPrompt(panel);Ui.FocusWhenReady(area);
		}
		/// <summary>
		/// Replaces any earlier prompt content. Disabling the tabs blocks page edits, but the
		/// footer buttons stay usable.
		/// </summary>
		void ShowPrompt(UIElement content){prompt.Child=content;tabs.IsEnabled=false;Ui.Show(prompt,true);}

		void BuildGraphics(SettingsTiles tiles){
			var display=Tile(tiles,"Display","");
			// (1,1) stands for Automatic and (0,0) for the console default. Sizes the installed
			// game does not support are dropped, but Pick still appends the current size if it was
			// dropped.
			var sizes=new[]{Tuple.Create(1,1),Tuple.Create(0,0),Tuple.Create(1280,720),Tuple.Create(1600,900),Tuple.Create(1920,1080),Tuple.Create(2560,1080),Tuple.Create(2560,1440),Tuple.Create(3440,1440),Tuple.Create(3840,2160),Tuple.Create(5120,2880),Tuple.Create(7680,4320)}.Where(size=>settings.SupportsResolution(size.Item1,size.Item2));
			Pick(display,"Resolution",sizes,size=>size.Item1==1&&size.Item2==1?"Automatic":size.Item1==0?"Console default":size.Item1+" × "+size.Item2,Tuple.Create(settings.Width,settings.Height),size=>{settings.Width=size.Item1;settings.Height=size.Item2;});
			Pick(display,"Resolution scale",Enumerable.Range(1,8),scale=>scale==1?"1× (native)":scale+"×",settings.Scale,scale=>settings.Scale=scale);
			// Labels come from a parallel array matched by index in GameSettings.NativeFrameRates.
			Pick(display,"Frame rate",GameSettings.NativeFrameRates,fps=>GameSettings.NativeFrameRateLabels[Array.IndexOf(GameSettings.NativeFrameRates,fps)],settings.NativeFps,fps=>settings.NativeFps=fps);
			Toggle(display,"Fullscreen",settings.Fullscreen,value=>settings.Fullscreen=value);
			Toggle(display,"Vertical sync",settings.VSync,value=>settings.VSync=value);
			Toggle(display,"Variable refresh rate",settings.Vrr,value=>settings.Vrr=value);
			Toggle(display,"Frame-rate overlay",settings.FpsOverlay,value=>settings.FpsOverlay=value);
			Toggle(display,"FPS / Ping counter",settings.ShowCounter,value=>settings.ShowCounter=value);
			var quality=Tile(tiles,"Quality","");
			// The renderer is stored even when unsupported; the status line only warns.
			Pick(quality,"Renderer",GameSettings.Renderers,name=>GameSettings.RendererLabels[Array.IndexOf(GameSettings.Renderers,name)],settings.Renderer,name=>{settings.Renderer=name;if(!settings.SupportsRenderer(name))Report("The installed game does not support this renderer. Update the game or choose another renderer.");});
			Pick(quality,"Anti-aliasing",new[]{0,1,2},mode=>new[]{"Off","FXAA","SMAA"}[mode],settings.PostAntiAliasing,mode=>settings.PostAntiAliasing=mode);
			Pick(quality,"Multisampling (MSAA)",new[]{1,2,4,8},samples=>samples==1?"Off":samples+"×",settings.Msaa,samples=>settings.Msaa=samples);
			Pick(quality,"Supersampling",new[]{0,1,2,3},level=>level==0?"Off":"Level "+level,settings.Supersampling,level=>settings.Supersampling=level);
			Pick(quality,"Anisotropic filtering",new[]{1,2,4,8,16},level=>level==1?"Off":level+"×",settings.Anisotropy,level=>settings.Anisotropy=level);
			Toggle(quality,"Ambient occlusion",settings.AmbientOcclusion==1,value=>settings.AmbientOcclusion=value?1:0);
			Toggle(quality,"Shader cache",settings.ShaderCache,value=>settings.ShaderCache=value);
			var clearCache=Button("Clear shader cache","ClearShaderCache");clearCache.HorizontalAlignment=HorizontalAlignment.Left;quality.Children.Add(clearCache);
			// The preview check comes first, so nothing is deleted in preview. Otherwise the
			// returned count chooses the message, with 0 reported as already empty.
			clearCache.Click+=(sender,e)=>{if(preview){Report("Preview only. The shader cache was not cleared.");return;}Apply(()=>{int deleted=settings.ClearShaderCache();Report(deleted==0?"The shader cache is already empty.":"Cleared "+deleted+" shader cache files. Shaders are rebuilt as the game needs them.");});};
			var view=Tile(tiles,"Field of view","");
			var fov=Range(view,"Vertical FOV",GameSettings.FovMin,GameSettings.FovMax,1,settings.VerticalFov,value=>value+"°",value=>settings.VerticalFov=(int)value);
			// The slider still shows the stored value but cannot be moved.
			if(!settings.CanAdjustFov){fov.IsEnabled=false;Ui.Tip(fov,"Custom FOV requires a game release newer than v0.2.0-alpha.4.");}
			Range(view,"Weapon FOV",80,150,5,settings.WeaponFov,Percent,value=>settings.WeaponFov=(int)value);
			// The lowest position stands for 0, which keeps the weapon FOV as the percentage above.
			if(settings.CanUseWeaponFovDegrees||settings.WeaponFovDegrees!=0)Range(view,"Weapon FOV in degrees",GameSettings.FovMin-1,GameSettings.FovMax,1,settings.WeaponFovDegrees==0?GameSettings.FovMin-1:settings.WeaponFovDegrees,value=>value<GameSettings.FovMin?"Off":value+"°",value=>settings.WeaponFovDegrees=value<GameSettings.FovMin?0:(int)value);
			var crosshair=Range(view,"Crosshair size",25,150,5,settings.CrosshairSize,Percent,value=>settings.CrosshairSize=(int)value);
			if(!settings.CanAdjustCrosshair&&settings.CrosshairSize==GameSettings.FovMax){crosshair.IsEnabled=false;Ui.Tip(crosshair,"Crosshair Size requires a newer game build.");}
			BuildTextures(Tile(tiles,"Enhanced textures","An optional pack of replacement textures. Classic textures remain available."));
			var game=Tile(tiles,"Game","");
			var language=Pick(game,"Language",GameSettings.LanguagePacks,pack=>GameSettings.LanguagePackLabels[Array.IndexOf(GameSettings.LanguagePacks,pack)],settings.LanguagePack,pack=>settings.LanguagePack=pack);
			// Disabled only while the stored pack is still "en". Any other stored pack stays
			// selectable so it can be changed back.
			if(!settings.CanSelectLanguagePack&&settings.LanguagePack=="en"){language.IsEnabled=false;Ui.Tip(language,"Update the game to a release with language-pack support.");}
			Toggle(game,"Skip startup splash screens",settings.SkipStartupSplashes,value=>settings.SkipStartupSplashes=value);
			Toggle(game,"Raised MapMaker limits",settings.MapMakerLimits,value=>settings.MapMakerLimits=value);
			Toggle(game,"Overlapping MapMaker tiles",settings.MapMakerOverlap,value=>settings.MapMakerOverlap=value);
			Toggle(game,"Stacked MapMaker items",settings.MapMakerStackItems,value=>settings.MapMakerStackItems=value);
			Pick(game,"MapMaker characters alive at once",GameSettings.MapMakerAliveChoices,GameSettings.MapMakerAliveLabel,settings.MapMakerAlive,alive=>settings.MapMakerAlive=alive);
		}
		/// <summary>
		/// The three text blocks are empty here and are filled by RefreshTextureCheck.
		/// </summary>
		void BuildTextures(StackPanel panel){
			Toggle(panel,"Use enhanced textures in the game",settings.EnhancedTextures,value=>settings.EnhancedTextures=value);
			textureSummary=PageTheme.Text("",12,"#E4EDF5");textureSummary.Margin=new Thickness(0,0,0,8);panel.Children.Add(textureSummary);
			textureCheck=PageTheme.Text("",13,"#86CDFF");textureCheck.Name="TextureCheckStatus";panel.Children.Add(textureCheck);
			textureDetails=PageTheme.Text("",12,"#B4C7D8");textureDetails.Margin=new Thickness(0,2,0,10);panel.Children.Add(textureDetails);
			// The opt-in marker is written on Save with the other settings, so Discard leaves it.
			textureOptIn=new CheckBox{Content="Check for texture pack updates when the launcher starts",IsChecked=!preview&&TextureDownload.OptedIn(root),Margin=new Thickness(0,0,0,10),Foreground=PageTheme.Brush("#E4EDF5")};panel.Children.Add(textureOptIn);
			var actions=new WrapPanel();panel.Children.Add(actions);
			checkTextures=Button("Check now","CheckTextures");downloadTextures=Button("Download / update textures","DownloadTextures");PageTheme.Primary(downloadTextures);
			verifyTextures=Button("Verify textures","VerifyTextures");installTextures=Button("Install pack from ZIP…","InstallTexturePack");
			foreach(var button in new[]{downloadTextures,checkTextures,verifyTextures,installTextures}){button.Margin=new Thickness(0,0,10,8);actions.Children.Add(button);}
			// The check is not awaited. Refreshing right away disables the buttons while
			// textures.IsChecking is true.
			checkTextures.Click+=(sender,e)=>{if(preview){Report("Preview only. No texture check was run.");return;}textures.CheckAsync();RefreshTextureCheck();};
			downloadTextures.Click+=async(sender,e)=>{try{
					if(preview){Report("Preview only. No textures were downloaded.");return;}
					// With no known release, a check runs first and the release is read again
					// afterwards.
					if(textures.Release==null){Report("Checking for the texture pack…");await textures.CheckAsync();RefreshTextureCheck();}
					var pack=textures.Release;if(pack==null){Report(textures.Details.Length>0?textures.Details:"The texture pack could not be checked. Try again when you are online.");return;}
					// A DownloadBytes of 0 means the installed files already match, so no prompt
					// is shown.
					if(textures.DownloadBytes==0){Report("Installed textures already match pack "+pack.Version+".");return;}
					ConfirmDownload(pack,textures.DownloadBytes);
				}catch(Exception ex){Report(ex.Message);}};
			// Without a release it returns silently outside preview. In preview RunTextures only
			// reports.
			verifyTextures.Click+=async(sender,e)=>{var pack=textures.Release;if(pack==null&&!preview)return;
				// Verification runs on the thread pool. Its DownloadBytes result goes back to
				// textures.Verified, which sets what Download will fetch.
				await RunTextures(async token=>{var result=await Task.Run(()=>TextureDownload.Verify(root,pack,token),token);textures.Verified(pack,result.DownloadBytes);return result.Summary;});};
			installTextures.Click+=async(sender,e)=>{
				if(preview){Report("Preview only. No textures were installed.");return;}
				var picker=new Microsoft.Win32.OpenFileDialog{Title="Choose a texture pack",Filter="Texture pack (*.zip)|*.zip"};
				if(picker.ShowDialog()!=true)return;string source=picker.FileName;
				// Reporter is created inside the action, after RunTextures has set textureStop, so
				// it belongs to this operation. "N0" groups digits in the current culture; for
				// example, 12345 is shown as "12,345" in en-US.
				await RunTextures(async token=>{var progress=Reporter();int installed=await Task.Run(()=>TexturePack.Install(root,source,progress,token),token);return installed.ToString("N0",CultureInfo.CurrentCulture)+" replacement textures installed. Turn on enhanced textures and save to use them.";});};
		}
		void ConfirmDownload(TextureRelease pack,long bytes){
			var panel=new StackPanel{VerticalAlignment=VerticalAlignment.Center,MaxWidth=580};
			panel.Children.Add(PageTheme.Text("Download enhanced textures?",24,"#E4EDF5"));
			var detail=PageTheme.Text(TextureDownload.Description(pack,bytes),14,"#E4EDF5");detail.Margin=new Thickness(0,16,0,20);panel.Children.Add(detail);
			var actions=new WrapPanel();panel.Children.Add(actions);
			// Focus starts on "Not now" (see the end of this method), so a key press such as Enter
			// does not start a download.
			var later=Button("Not now","CancelTextureDownload");var download=Button("Download","ConfirmTextureDownload");PageTheme.Primary(download);
			actions.Children.Add(later);actions.Children.Add(download);
			later.Click+=(sender,e)=>DismissPrompt();
			// The prompt closes first, so the tabs are enabled again during the download.
			download.Click+=async(sender,e)=>{DismissPrompt();
				// The ReleaseClient is disposed once Install finishes or throws.
				// textures.Installed runs only after a completed install.
				await RunTextures(async token=>{var progress=Reporter();using(var client=new ReleaseClient())await TextureDownload.Install(root,client,pack,progress,token);textures.Installed(pack);return "Texture pack "+pack.Version+" installed. Turn on enhanced textures and save to use it.";});};
			ShowPrompt(panel);later.Focus();
		}
		/// <summary>
		/// Reports only while the operation that created it is still the current one.
		/// </summary>
		IProgress<string> Reporter(){var owner=textureStop;return new Progress<string>(text=>{if(owner!=null&&textureStop==owner)Report(text);});}
		/// <summary>
		/// One texture operation at a time; Save and Discard wait until it has ended.
		/// </summary>
		async Task RunTextures(Func<CancellationToken,Task<string>> action){
			// A second call while one runs returns without any message.
			if(preview){Report("Preview only. No textures were changed.");return;}
			if(textureStop!=null)return;
			// textureStop is set before RefreshTextureCheck, so idle is false and all texture
			// buttons grey out.
			textureStop=new CancellationTokenSource();save.IsEnabled=discard.IsEnabled=false;Ui.Show(stopTextures,true);stopTextures.IsEnabled=true;RefreshTextureCheck();
			if(TextureBusyChanged!=null)TextureBusyChanged(true);
			try{
				// "Preparing textures…" stays until the action reports progress. The returned
				// summary then replaces the status text.
				try{Report("Preparing textures…");Report(await action(textureStop.Token));}
				catch(OperationCanceledException){Report("Texture download stopped. Installed textures were kept.");}
				catch(Exception ex){Report(ex.Message);}
			}finally{textureStop.Dispose();textureStop=null;save.IsEnabled=discard.IsEnabled=true;Ui.Show(stopTextures,false);RefreshTextureCheck();if(TextureBusyChanged!=null)TextureBusyChanged(false);}
		}

		/// <summary>
		/// The ID is trimmed and written on every text change. A refusal from the setter is shown
		/// through Apply.
		/// </summary>
		void BuildDiscord(SettingsTiles tiles){
			var discord=Tile(tiles,"Discord Rich Presence","Shows what you are playing on your Discord profile while the game runs.");
			Toggle(discord,"Show game activity in Discord",settings.DiscordEnabled,value=>settings.DiscordEnabled=value);
			var id=new TextBox{Name="DiscordApplicationId",Text=settings.DiscordApplicationId,Width=220};Row(discord,"Application ID",id);
			Ui.TextChanged(id,()=>Apply(()=>settings.DiscordApplicationId=id.Text.Trim()));
			discord.Children.Add(PageTheme.Text("The public numeric ID of a Discord application (17–20 digits). Clear it only with Rich Presence turned off.",12,"#B4C7D8"));
		}
		void BuildAudio(SettingsTiles tiles){
			var volume=Tile(tiles,"Volume","");
			// The index is copied so each slider writes its own channel. The slider's double is
			// truncated to int, which with a step of 1 is already whole.
			for(int i=0;i<GameSettings.AudioVolumeLabels.Length;i++){int channel=i;Range(volume,GameSettings.AudioVolumeLabels[i],0,100,1,settings.AudioVolumes[i],Percent,value=>settings.AudioVolumes[channel]=(int)value);}
			var audio=Tile(tiles,"Audio","");
			Toggle(audio,"Enhanced Audio",settings.EnhancedAudio,value=>settings.EnhancedAudio=value);
			Toggle(audio,"Spatial audio",settings.SpatialAudio,value=>settings.SpatialAudio=value);
			Toggle(audio,"Extended gunfire",settings.ExtendedGunfire,value=>settings.ExtendedGunfire=value);
			Toggle(audio,"Environmental audio",settings.EnvironmentalAudio,value=>settings.EnvironmentalAudio=value);
			Toggle(audio,"Ambient audio",settings.AmbientAudio,value=>settings.AmbientAudio=value);
			Toggle(audio,"Dialogue focus",settings.DialogueFocus,value=>settings.DialogueFocus=value);
			Pick(audio,"Impact range",new[]{0,1,2},range=>GameSettings.ImpactRangeLabels[range],settings.ImpactRange,range=>settings.ImpactRange=range);
		}
		/// <summary>
		/// GameSettings.Save checks every value and the files on disk first; its refusal message is
		/// shown and nothing is written. The texture opt-in marker follows only a successful save.
		/// </summary>
		void Save(){
			// Preview returns before anything is read or written.
			if(preview){Report("Preview only. No settings were saved.");return;}
			try{
				settings.Save();
				bool optIn=textureOptIn.IsChecked==true;
				// The marker is written only when it differs from the file. Turning it on also
				// starts a check, which is not awaited. If writing the marker throws, the settings
				// are already saved but Saved is not raised.
				if(optIn!=TextureDownload.OptedIn(root)){TextureDownload.SetOptedIn(root,optIn);if(optIn)textures.CheckAsync();}
				Report("Settings saved. They apply the next time the game starts.");
				if(Saved!=null)Saved();
			}catch(Exception ex){Report(ex.Message);}
		}
	}
}
