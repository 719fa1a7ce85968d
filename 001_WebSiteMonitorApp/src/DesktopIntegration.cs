using Microsoft.Win32;
using WebSiteMonitor.Core;
using Forms = System.Windows.Forms;

namespace WebSiteMonitor.App;

/// <summary>The tray icon with its menu and notices, and the start with Windows.</summary>
public sealed class DesktopIntegration : IDisposable
{
	const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run";
	readonly Forms.NotifyIcon icon;
	public DesktopIntegration(Action restore,Action exit,Action toggle,Action checkAll,Action background)
	{
		Forms.ContextMenuStrip menu=new();
		menu.Items.Add("ウィンドウを表示".T(),null,(_,_)=>restore());
		menu.Items.Add("監視の開始/停止".T(),null,(_,_)=>toggle());
		menu.Items.Add("すべて即時確認".T(),null,(_,_)=>checkAll());
		menu.Items.Add("バックグラウンドで監視".T(),null,(_,_)=>background());
		menu.Items.Add("終了".T(),null,(_,_)=>exit());
		// A system icon, so the tray needs no art file.
		icon=new(){Icon=System.Drawing.SystemIcons.Application,Text="WebSiteMonitor",ContextMenuStrip=menu,Visible=true};
		icon.DoubleClick+=(_,_)=>restore();
	}
	/// <summary>The tooltip holds at most 127 characters.</summary>
	public void Update(int unhealthy,int pending,bool running)
	{
		string text=TextCatalog.F("WebSiteMonitor — {0} · 異常 {1} · 確認待ち {2}",(running?"監視中":"停止中").T(),unhealthy,pending);
		icon.Text=text.Length>127?text[..127]:text;
	}
	public void Notify(string title,string text) => icon.ShowBalloonTip(10000,title,text,Forms.ToolTipIcon.Info);
	/// <summary>Adds or removes the program under the current user's Run key.</summary>
	public static void SetStartup(bool enabled)
	{
		using RegistryKey key=Registry.CurrentUser.CreateSubKey(RunKey);
		if(enabled) key.SetValue("WebSiteMonitor","\""+Environment.ProcessPath+"\""); else key.DeleteValue("WebSiteMonitor",false);
	}
	public void Dispose() { icon.Visible=false; icon.Dispose(); }
}
