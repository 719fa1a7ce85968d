/*
 * Shows a list of incidents for one monitored site, with a Markdown report of the selected row
 * below it and a button to save that report. Selecting a row fills the details box and enables
 * saving. The caller passes the list along with flags for a cut-off or damaged history, which add
 * a warning at the top.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>Read-only outage history; rendering leaves monitor scheduling unchanged.</summary>
public sealed class IncidentWindow : Window
{
	DataGrid table; Button save; TextBox details;
	/// <summary>
	/// truncated or a positive damaged count adds a warning that the list may be incomplete.
	/// </summary>
	public IncidentWindow(string name, List<Incident> incidents, bool truncated, int damaged)
	{
		SetResourceReference(StyleProperty, typeof(Window));
		Title=name+" — "+"障害履歴".T(); Width=1050; Height=700; MinWidth=650; MinHeight=420; WindowStartupLocation=WindowStartupLocation.CenterOwner;
		DockPanel panel=new(){Margin=new Thickness(18)}; Content=panel;
		TextBlock intro=new(){Text="異常確定から復旧確認までの時間です。監視中断・旧履歴では継続性を確認できません。".T(),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)};
		DockPanel.SetDock(intro,Dock.Top); panel.Children.Add(intro);
		if(truncated || damaged>0) { TextBlock warning=new(){Text="表示件数の上限または壊れた記録があります。期間の全記録が揃っていない可能性があります。".T(),TextWrapping=TextWrapping.Wrap}; DockPanel.SetDock(warning,Dock.Top); panel.Children.Add(warning); }
		// The commands row is docked before the grid is added, so the grid, as the last child,
		// fills the remaining space.
		WrapPanel commands=new() { Margin=new Thickness(0,12,0,0),HorizontalAlignment=HorizontalAlignment.Right}; DockPanel.SetDock(commands,Dock.Bottom); panel.Children.Add(commands);
		commands.Children.Add(save=new Button{Content="調査レポートを保存…".T(),IsEnabled=false});
		Button close=new Button{Content="閉じる".T(),IsCancel=true};
		close.Click+=(_,_)=>Close();
		commands.Children.Add(close);
		// The two star rows share the height equally, with a 5-pixel splitter row between them for
		// resizing.
		Grid grid=new(); grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)}); grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(5)}); grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)}); panel.Children.Add(grid);
		table=new(){IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Single,ItemsSource=incidents};
		Column("異常確定","Started",170); Column("復旧","Ended",170); Column("異常状態の時間","Duration",160); Column("エラー","PrimaryError",150); Column("記録","Evidence",390);
		grid.Children.Add(table);
		GridSplitter splitter=new(){Height=5,HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch}; splitter.SetResourceReference(BackgroundProperty,"Line"); Grid.SetRow(splitter,1); grid.Children.Add(splitter);
		details=new(){IsReadOnly=true,TextWrapping=TextWrapping.NoWrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,FontFamily=new System.Windows.Media.FontFamily("Consolas")};
		Grid.SetRow(details,2); grid.Children.Add(details);
		// Save stays disabled unless the selection is an Incident.
		table.SelectionChanged+=(_,_)=>{save.IsEnabled=table.SelectedItem is Incident; if(table.SelectedItem is Incident selected) details.Text=IncidentReport.Markdown(name,selected);};
		// FilterIndex is 1-based, so 2 means CSV. The file is written as UTF-8 with a BOM, and a
		// write failure is shown in a message box.
		save.Click+=async(_,_)=>{ if(table.SelectedItem is not Incident selected) return; SaveFileDialog dialog=new(){Title="調査レポートを保存…".T(),FileName="incident-"+selected.ConfirmedAt.ToString("yyyyMMdd-HHmmss")+".md",Filter="Markdown|*.md|CSV|*.csv",AddExtension=true}; if(dialog.ShowDialog(this)!=true) return; try{await File.WriteAllTextAsync(dialog.FileName,dialog.FilterIndex==2?IncidentReport.Csv(selected):IncidentReport.Markdown(name,selected),new UTF8Encoding(true));}catch(Exception error){UiMessage.Show("保存失敗".T()+": "+error.Message);} };
		// The handlers are attached first, so selecting row 0 here fills the details box and
		// enables Save.
		if(incidents.Count>0) table.SelectedIndex=0; else details.Text="記録された障害はありません。".T();
	}
	void Column(string header,string path,int width)
	{
		// Each column binds by property path and goes through EvidenceConverter, so string cell
		// values are translated while other values show unchanged.
		table.Columns.Add(new DataGridTextColumn{Header=header.T(),Binding=new System.Windows.Data.Binding(path){Converter=new EvidenceConverter()},Width=width});
	}
}
