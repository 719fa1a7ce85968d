/*
 * Shows a dialog with three buttons. Each button stores its CloseChoice in Choice and closes the
 * window, and the caller reads Choice once the window has closed. The first line of the message
 * depends on whether monitoring is running.
 */
using System.Windows;
using System.Windows.Controls;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

public enum CloseChoice { Cancel, Background, Exit }

/// <summary>Asks whether to exit or to keep monitoring in the background; closing it any other way is Cancel.</summary>
public sealed class CloseConfirmationWindow : Window
{
	/// <summary>
	/// Nothing sets Choice until a button is clicked, so it stays at the enum's default, Cancel,
	/// when the window is closed from the title bar.
	/// </summary>
	public CloseChoice Choice { get; private set; }
	public CloseConfirmationWindow(bool running)
	{
		DialogForm.Prepare(this,"WebSiteMonitorの終了",480);
		StackPanel panel=new(){Margin=new Thickness(18)}; Content=panel;
		panel.Children.Add(new TextBlock{Text=(running?"監視中です。終了すると監視も停止します。":"監視は停止しています。").T()+"\n"+"終了するか、バックグラウンドで監視を続けるかを選んでください。".T(),TextWrapping=TextWrapping.Wrap});
		WrapPanel commands=new(){HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)}; panel.Children.Add(commands);
		// Enter picks Background. Escape triggers the Cancel button, which sets Cancel explicitly
		// before closing.
		Choose(commands,"バックグラウンドで監視",CloseChoice.Background).IsDefault=true;
		Choose(commands,"終了",CloseChoice.Exit);
		Choose(commands,"キャンセル",CloseChoice.Cancel).IsCancel=true;
	}
	Button Choose(Panel commands,string text,CloseChoice choice)
	{
		Button button=new(){Content=text.T(),MinWidth=80,Margin=new Thickness(8,0,0,0)}; button.Click+=(_,_)=>{ Choice=choice; Close(); };
		commands.Children.Add(button); return button;
	}
}
