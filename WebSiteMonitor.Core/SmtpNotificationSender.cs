using System.Net.Sockets;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.Notifications;

/// <summary>
/// Sends one plain-text mail per message over SMTP with STARTTLS or implicit TLS and the default
/// certificate validation. The password delegate is called only when a user name is set, so the
/// protected password is unprotected at send time and never kept.
/// </summary>
public sealed class SmtpNotificationSender(EmailSettings settings, Func<string> password) : INotificationSender
{
    public string Channel => "Email";

    /// <summary>
    /// A failure gives a short code of its cause, never a password or the server's own text. A
    /// cancellation of the caller's token propagates; the settings' time-out gives "Timeout".
    /// </summary>
    public async Task<NotificationReceipt> SendAsync(NotificationMessage message, CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(TimeSpan.FromSeconds(settings.TimeoutSeconds));
        using var client = new SmtpClient { Timeout = settings.TimeoutSeconds * 1000 };
        try
        {
            var mail = new MimeMessage { Subject = message.Subject };
            mail.From.Add(MailboxAddress.Parse(settings.From));
            foreach (var recipient in settings.Recipients) mail.To.Add(MailboxAddress.Parse(recipient));
            var body = new TextPart(MimeKit.Text.TextFormat.Plain);
            body.SetText(System.Text.Encoding.UTF8, message.Body);
            mail.Body = body;
            await client.ConnectAsync(settings.Host, settings.Port,
                settings.TlsMode == SmtpTlsMode.ImplicitTls ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls, limit.Token);
            if (!string.IsNullOrEmpty(settings.Username)) await client.AuthenticateAsync(settings.Username, password(), limit.Token);
            await client.SendAsync(mail, limit.Token);
            await client.DisconnectAsync(true, limit.Token);
            return new(true, "Accepted");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return new(false, "Timeout"); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(false, ex switch
            {
                SslHandshakeException => "Tls",
                AuthenticationException => "Authentication",
                SmtpCommandException { ErrorCode: SmtpErrorCode.RecipientNotAccepted } => "RecipientRejected",
                SmtpCommandException { ErrorCode: SmtpErrorCode.SenderNotAccepted } => "SenderRejected",
                SmtpCommandException => "Rejected",
                SocketException => "Connection",
                TimeoutException => "Timeout",
                _ => "Other",
            });
        }
    }
}
