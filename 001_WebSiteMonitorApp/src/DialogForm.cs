using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>The label-and-field rows and the OK and Cancel line that the small dialogs share.</summary>
static class DialogForm
{
	/// <summary>A Window subclass does not pick up the implicit Window style on its own.</summary>
	public static void Prepare(Window window,string title,double width)
	{
		window.SetResourceReference(FrameworkElement.StyleProperty,typeof(Window)); window.SourceInitialized+=(_,_)=>Theme.ApplyTitleBar(window);
		window.Title=title.T(); window.Width=width; window.SizeToContent=SizeToContent.Height; window.ResizeMode=ResizeMode.NoResize; window.WindowStartupLocation=WindowStartupLocation.CenterOwner;
	}
	public static Grid Fields() { Grid grid=new(); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto}); grid.ColumnDefinitions.Add(new ColumnDefinition()); return grid; }
	public static T Add<T>(Grid grid,string label,T field) where T:FrameworkElement
	{
		int row=grid.RowDefinitions.Count; grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
		TextBlock text=new(){Text=label.T(),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,3,12,3)};
		field.Margin=new Thickness(0,3,0,3); Grid.SetRow(text,row); Grid.SetRow(field,row); Grid.SetColumn(field,1); grid.Children.Add(text); grid.Children.Add(field);
		return field;
	}
	public static TextBox Text(Grid grid,string label,string value) => Add(grid,label,new TextBox{Text=value});
	public static CheckBox Check(Grid grid,string label,bool value) => Add(grid,label,new CheckBox{IsChecked=value,VerticalAlignment=VerticalAlignment.Center});
	/// <summary>A field that doesn't parse is a validation error like any other, shown with the field's label.</summary>
	public static int Number(TextBox box,string label) => int.TryParse(box.Text.Trim(),NumberStyles.Integer,CultureInfo.InvariantCulture,out int value) ? value : throw new ArgumentException("整数を入力してください: "+label);
	/// <summary>OK runs accept, which closes the window only when the input is valid; Cancel closes it unchanged.</summary>
	public static void Page(Window window,UIElement content,Action accept)
	{
		DockPanel panel=new(){Margin=new Thickness(18)};
		WrapPanel commands=new(){HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)}; DockPanel.SetDock(commands,Dock.Bottom); panel.Children.Add(commands);
		Button ok=new(){Content="OK",IsDefault=true,MinWidth=80,Margin=new Thickness(0,0,8,0)}; ok.Click+=(_,_)=>accept(); commands.Children.Add(ok);
		commands.Children.Add(new Button{Content="キャンセル".T(),IsCancel=true,MinWidth=80});
		panel.Children.Add(content); window.Content=panel;
	}
}
