/*
 * Turns an existing label into a toggle button that opens a panel showing a GameVersionMenuPage on
 * top of the stage grid. The page's Opened and Closed events drive the panel's visibility and
 * raise OpenChanged. Its Browse and Selected events go straight to the host's callbacks.
 * Window-level Escape and outside-click handlers close the menu, and Update refreshes both the
 * page and the button text.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TimeSplitters.Launcher {
// The game version menu. Its entry button stays in the game panel; confirming a choice is left to the host.
public sealed class GameChannelMenu {
    readonly Button entry;readonly TextBlock label;readonly Border panel;readonly GameVersionMenuPage page=new GameVersionMenuPage();Release installed;
    /// <summary>
    /// Explicit accessors over a delegate field let this class raise the event on both open and
    /// close.
    /// </summary>
    Action openChanged;public event Action OpenChanged {add{openChanged+=value;}remove{openChanged-=value;}}
    public GameChannelMenu(Window window,Grid stage,TextBlock text,GameChannelPickerPage picker,Action browse,Action<Release> confirm,Release current) {
        // The label must sit in a Panel. It is taken out and becomes the button's content, and the
        // button is appended to the end of that panel.
        label=text;installed=current;Panel parent=(Panel)label.Parent;parent.Children.Remove(label);
        entry=new Button{Content=label,Padding=new Thickness(4,2,4,2),Margin=new Thickness(0),MinHeight=24,Background=Brushes.Transparent,BorderThickness=new Thickness(0),Foreground=Ui.Brush("#85D4FF"),HorizontalAlignment=HorizontalAlignment.Right,Cursor=Cursors.Hand};
        label.FontSize=11;label.MaxWidth=252;label.TextWrapping=TextWrapping.NoWrap;label.TextTrimming=TextTrimming.CharacterEllipsis;parent.Children.Add(entry);AutomationProperties.SetName(entry,"Game channel and version");entry.Click+=(s,e)=>{if(IsOpen)Close();else ShowMain();};
        // Anchored bottom-right and collapsed until the page opens. Cycle keeps Tab focus inside
        // the panel.
        panel=new Border{Child=new ScrollViewer{Content=page.View,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled},Width=360,MaxHeight=470,Padding=new Thickness(16),Background=Ui.Brush("#101E2D"),BorderBrush=Ui.Brush("#3B5268"),BorderThickness=new Thickness(1),Margin=new Thickness(0,0,28,128),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom,Visibility=Visibility.Collapsed};KeyboardNavigation.SetTabNavigation(panel,KeyboardNavigationMode.Cycle);stage.Children.Add(panel);
        page.Opened+=()=>{panel.Visibility=Visibility.Visible;if(openChanged!=null)openChanged();};
        page.Closed+=()=>{panel.Visibility=Visibility.Collapsed;if(openChanged!=null)openChanged();};
        page.Browse+=browse;
        page.Selected+=confirm;
        // The panel is kept 160 units shorter than the window but never under 240; a 600-high
        // window gives 440.
        window.SizeChanged+=(s,e)=>panel.MaxHeight=Math.Max(240,window.ActualHeight-160);
        // Escape is marked handled so other handlers don't also act on it, and focus returns to
        // the button.
        window.PreviewKeyDown+=(s,e)=>{if(IsOpen&&e.Key==Key.Escape){Close();entry.Focus();e.Handled=true;}};
        window.PreviewMouseDown+=(s,e)=>{
            // Clicks on the entry button are excluded, so its own Click handler toggles the menu
            // instead of a close followed by a reopen.
            if(IsOpen&&!Inside(e.OriginalSource as DependencyObject,panel)&&!Inside(e.OriginalSource as DependencyObject,entry)){Close();}
        };
        // An initial refresh with an empty catalog sets the button text from the current release.
        Update(new Release[0],current,false,false);
    }
    /// <summary>
    /// Visuals climb the visual tree; other elements use the logical parent. Returns true once
    /// parent is reached.
    /// </summary>
    static bool Inside(DependencyObject element,DependencyObject parent) {
        while(element!=null) {
            if(element==parent)return true;
            element=element is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(element) : System.Windows.LogicalTreeHelper.GetParent(element);
        }
        return false;
    }
    public bool IsOpen{get{return page.IsOpen;}}
    public string InstalledChannel{get{return installed.Channel;}}
    public string InstalledTag{get{return installed.Tag;}}
    public string FirstPreviewChannel{get{return page.FirstPreviewChannel;}}
    public void Close(){page.Close();}public void ShowMain(){page.ShowMain();}public void ShowPreview(){page.ShowPreview();}public void Select(string channel){page.Select(channel);}public void Confirm(){page.Confirm();}
    public void Update(Release[] catalog,Release current,bool restricted,bool disconnected) {
        // The page is updated before the installed release is replaced. The button is disabled
        // while restricted.
        page.Update(catalog,current,restricted,disconnected);installed=current;entry.IsEnabled=!restricted;label.Text=GameVersionMenuPage.Name(installed)+" · "+installed.Tag+"  ▾";entry.ToolTip="Installed: "+GameVersionMenuPage.Name(installed)+" · "+installed.Tag+". Choose a channel or game version.";
    }
}
}
