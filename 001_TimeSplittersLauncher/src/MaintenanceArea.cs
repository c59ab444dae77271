/*
 * Hosts the repair, diagnostics and console pages under one header as three tabs, in that order
 * (the window and the layout refinements address them by index 0, 1 and 2). Selected reports each
 * change of tab with true when the diagnostics tab is the one shown, so the window can collect
 * the report on demand.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher {
	public sealed class MaintenanceArea {
		/// <summary>Row 0 holds the header, row 1 the tabs.</summary>
		public readonly Grid View=new Grid();
		public readonly TabControl Tabs=new TabControl{Name="MaintenanceTabs",Background=PageTheme.Brush("#071321"),BorderThickness=new Thickness(0)};
		public event Action<bool> Selected;
		public MaintenanceArea(MaintenancePage repair,MaintenancePage diagnostics,ConsolePage console){
			View.Background=PageTheme.Brush("#071321");Ui.Theme(View);Ui.Tabs(View);
			View.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});View.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
			var header=PageTheme.Header("MAINTENANCE","Repair & diagnostics","Verify or repair installed files, prepare a local report, or watch the game's output.");header.Margin=new Thickness(30,24,30,0);View.Children.Add(header);
			Tabs.Items.Add(new TabItem{Header="Repair",Name="RepairTab",Content=repair.View});
			Tabs.Items.Add(new TabItem{Header="Diagnostics",Name="DiagnosticsTab",Content=diagnostics.View});
			Tabs.Items.Add(new TabItem{Header="Console",Name="ConsoleTab",Content=console});
			Tabs.SelectedIndex=0;Grid.SetRow(Tabs,1);View.Children.Add(Tabs);
			// SelectionChanged bubbles up from combo boxes and lists inside the pages, so only the
			// tab control's own changes count.
			Tabs.SelectionChanged+=(sender,e)=>{if(e.Source==Tabs&&Selected!=null)Selected(Tabs.SelectedIndex==1);};
		}
		/// <summary>While busy, only the tab already shown stays selectable.</summary>
		public void SetBusy(bool busy){foreach(TabItem item in Tabs.Items)item.IsEnabled=!busy||item.IsSelected;}
	}
}
