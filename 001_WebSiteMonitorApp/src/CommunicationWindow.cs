/*
 * Shows one CheckResult as read-only, scrollable monospaced text. The text is the formatted
 * exchange, or a placeholder when there is none, followed by the error when the result has one. A
 * Close button docked at the bottom, which Escape also triggers, dismisses the window.
 */
using System.Windows;
using System.Windows.Controls;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>Read-only request and response headers of a site's last check, with its translated error.</summary>
public sealed class CommunicationWindow : Window
{
	public CommunicationWindow(CheckResult result)
	{
		// The Style is set by resource reference, so a later theme switch restyles this window
		// too. The title bar is coloured once a window handle exists.
		SetResourceReference(StyleProperty,typeof(Window)); SourceInitialized+=(_,_)=>Theme.ApplyTitleBar(this);
		Title="通信内容".T(); Width=820; Height=620; MinWidth=480; MinHeight=320; WindowStartupLocation=WindowStartupLocation.CenterOwner;
		DockPanel panel=new(){Margin=new Thickness(18)}; Content=panel;
		Button close=new(){Content="閉じる".T(),IsCancel=true,MinWidth=80,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)}; close.Click+=(_,_)=>Close();
		DockPanel.SetDock(close,Dock.Bottom); panel.Children.Add(close);
		string text=result.Exchange?.Format(result) ?? "通信記録はありません。".T();
		if(result.Error is not null) text+="\n\n"+"エラー".T()+": "+TextCatalog.Error(result.Error);
		panel.Children.Add(new TextBox{Text=text,IsReadOnly=true,TextWrapping=TextWrapping.NoWrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,FontFamily=new System.Windows.Media.FontFamily("Consolas")});
	}
}
