/*
 * Declares the contract for per-channel notification senders, their delivery receipts, and the two
 * SMTP TLS modes.
 */
namespace WebSiteMonitor.Core;

public interface INotificationSender
{
    string Channel { get; }
    Task<NotificationReceipt> SendAsync(NotificationMessage message, CancellationToken cancellationToken);
}

public sealed record NotificationReceipt(bool Accepted, string Outcome);

public enum SmtpTlsMode { StartTls, ImplicitTls }
