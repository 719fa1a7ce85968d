using System.Windows;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>Routes application-authored dialog text through the complete fixed-message catalog.</summary>
public static class UiMessage
{
	/// <summary>Shows owner-centered text using owner's language and WPF style defaults.</summary>
	public static MessageBoxResult Show(Window owner,string text,string caption="WebSiteMonitor",MessageBoxButton button=MessageBoxButton.OK)
	{
		// The body goes through Error() and the caption through T(), so they use different catalog
		// lookups.
		return MessageBox.Show(owner,text.Error(),caption.T(),button);
	}
	/// <summary>Shows an ownerless dialog only for early or shutdown paths without a usable window.</summary>
	public static MessageBoxResult Show(string text,string caption="WebSiteMonitor",MessageBoxButton button=MessageBoxButton.OK)
	{
		return MessageBox.Show(text.Error(),caption.T(),button);
	}
}
