using System.Windows.Threading;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.Notifications;

/// <summary>Shows an alert as a desktop notice of the tray icon, on the UI thread.</summary>
public sealed class WindowsNotificationSender(Dispatcher dispatcher, Action<string,string> notify) : INotificationSender
{
	public string Channel => "Desktop";
	public async Task<NotificationReceipt> SendAsync(NotificationMessage message, CancellationToken cancellationToken)
	{
		await dispatcher.InvokeAsync(() => notify(message.Subject,message.Body),DispatcherPriority.Normal,cancellationToken);
		return new(true,"Shown");
	}
}
