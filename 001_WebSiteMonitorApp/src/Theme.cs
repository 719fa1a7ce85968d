using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;

namespace WebSiteMonitor.App;

/// <summary>Light or dark brushes as application resources, so every open window follows at once.</summary>
public static class Theme
{
	static bool dark;
	[DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
	/// <summary>Replaces the implicit styles and the "Line" brush, and points every open window at the Window style.</summary>
	public static void Apply(bool value)
	{
		dark=value;
		Brush back=Paint(value?"#1E1E1E":"#FFFFFF"),panel=Paint(value?"#2D2D30":"#F3F3F3"),fore=Paint(value?"#F0F0F0":"#1E1E1E"),line=Paint(value?"#46464C":"#D0D0D0");
		ResourceDictionary resources=Application.Current.Resources;
		resources["Line"]=line;
		resources[typeof(Window)]=Style(typeof(Window),(Control.BackgroundProperty,back),(Control.ForegroundProperty,fore));
		resources[typeof(DataGrid)]=Style(typeof(DataGrid),(Control.BackgroundProperty,back),(Control.ForegroundProperty,fore),(DataGrid.RowBackgroundProperty,back),(Control.BorderBrushProperty,line),(DataGrid.HorizontalGridLinesBrushProperty,line),(DataGrid.VerticalGridLinesBrushProperty,line));
		resources[typeof(DataGridColumnHeader)]=Style(typeof(DataGridColumnHeader),(Control.BackgroundProperty,panel),(Control.ForegroundProperty,fore),(Control.BorderBrushProperty,line),(Control.BorderThicknessProperty,new Thickness(0,0,1,1)),(Control.PaddingProperty,new Thickness(6,0,6,0)));
		resources[typeof(TextBox)]=Style(typeof(TextBox),(Control.BackgroundProperty,panel),(Control.ForegroundProperty,fore),(Control.BorderBrushProperty,line));
		resources[typeof(CheckBox)]=Style(typeof(CheckBox),(Control.ForegroundProperty,fore));
		resources[typeof(TabControl)]=Style(typeof(TabControl),(Control.BackgroundProperty,back),(Control.BorderBrushProperty,line));
		foreach(Window window in Application.Current.Windows) { window.SetResourceReference(FrameworkElement.StyleProperty,typeof(Window)); ApplyTitleBar(window); }
	}
	/// <summary>Asks the window manager for a dark title bar to match; a window without a handle yet gets it from its SourceInitialized.</summary>
	public static void ApplyTitleBar(Window window)
	{
		IntPtr handle=new WindowInteropHelper(window).Handle; if(handle==IntPtr.Zero) return;
		int value=dark?1:0; DwmSetWindowAttribute(handle,20,ref value,sizeof(int));
	}
	static SolidColorBrush Paint(string color) { SolidColorBrush brush=new((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }
	static Style Style(Type type,params (DependencyProperty Property,object Value)[] setters)
	{
		Style style=new(type); foreach((DependencyProperty property,object value) in setters) style.Setters.Add(new Setter(property,value)); return style;
	}
}
