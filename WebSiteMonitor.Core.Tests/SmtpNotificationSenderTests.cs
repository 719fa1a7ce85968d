using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using WebSiteMonitor.Notifications;

namespace WebSiteMonitor.Core.Tests;

public class SmtpNotificationSenderTests
{
    /// <summary>Keeps every mail that the local SMTP server accepts, with its envelope recipients.</summary>
    private sealed class Inbox : MessageStore
    {
        public List<(MimeMessage Mail, string[] To)> Mails { get; } = [];
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            lock (Mails) Mails.Add((MimeMessage.Load(new MemoryStream(buffer.ToArray())), transaction.To.Select(m => m.User + "@" + m.Host).ToArray()));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    /// <summary>A sender that gives up through its own time-out, while the queue goes on.</summary>
    private sealed class TimingOutSender : INotificationSender
    {
        public string Channel => "Desktop";
        public async Task<NotificationReceipt> SendAsync(NotificationMessage message, CancellationToken cancellationToken)
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromMilliseconds(10));
            await Task.Delay(Timeout.Infinite, limit.Token);
            return new(true, "Shown");
        }
    }

    /// <summary>The certificate that the test command made and trusted through SSL_CERT_FILE.</summary>
    private static X509Certificate2 TrustedCertificate()
    {
        var pem = Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? throw new InvalidOperationException("Run the tests with the README's test command: SSL_CERT_FILE is not set.");
        return X509Certificate2.CreateFromPemFile(pem, Path.ChangeExtension(pem, ".key"));
    }

    private static X509Certificate2 UntrustedCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder(); names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    /// <summary>A STARTTLS server on 127.0.0.1 that takes the login alert/secret only after TLS.</summary>
    private static (int Port, Inbox Inbox, CancellationTokenSource Stop) StartServer(X509Certificate2 certificate)
    {
        var port = LocalHttpServer.FreePort();
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).Certificate(certificate).AllowUnsecureAuthentication(false).AuthenticationRequired(true)).Build();
        var inbox = new Inbox();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(inbox);
        services.Add(new DelegatingUserAuthenticator((user, password) => user == "alert" && password == "secret"));
        var stop = new CancellationTokenSource();
        _ = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);
        return (port, inbox, stop);
    }

    private static EmailSettings Settings(int port) => new()
    {
        Enabled = true, Host = "127.0.0.1", Port = port, Username = "alert", ProtectedPassword = "stored",
        From = "monitor@example.test", To = "ops@example.test; boss@example.test", TimeoutSeconds = 5,
    };

    [Fact]
    public async Task TestAndTransitionMailsArriveOverStartTlsWithLogin()
    {
        var (port, inbox, stop) = StartServer(TrustedCertificate());
        using var _ = stop;
        using var folder = new TempFolder();
        var errors = new List<string>();
        await using var queue = new NotificationQueue(folder.Path, () => 30, errors.Add);
        var email = Settings(port);
        var asked = 0;

        email.Validate(requireConnection: true);
        var test = new NotificationMessage(Guid.NewGuid(), null, "テスト", "[WebSiteMonitor] メール通知テスト", "本文です。", false, true);
        var receipts = await queue.EnqueueAsync(test, new SmtpNotificationSender(email, () => { asked++; return "secret"; }));
        var site = new MonitorDefinition { Name = "Shop", Url = "https://shop.test/" };
        var down = NotificationMessage.FromTransition(site, new HealthTransition(true, false, new CheckResult(false, 503, null, 12, DateTimeOffset.Now, site.Url, "x")));
        receipts = [.. receipts, .. await queue.EnqueueAsync(down, new SmtpNotificationSender(email, () => "secret"))];

        Assert.All(receipts, r => Assert.True(r.Accepted, r.Outcome));
        Assert.Equal(1, asked);
        Assert.Equal(2, inbox.Mails.Count);
        var (mail, to) = inbox.Mails[0];
        Assert.Equal(("[WebSiteMonitor] メール通知テスト", "本文です。"), (mail.Subject, mail.TextBody.TrimEnd()));
        Assert.Equal(["ops@example.test", "boss@example.test"], to);
        Assert.Equal("monitor@example.test", mail.From.Mailboxes.Single().Address);
        Assert.Equal("[WebSiteMonitor] 異常: Shop", inbox.Mails[1].Mail.Subject);
        Assert.Contains("HTTPステータス 503", inbox.Mails[1].Mail.TextBody);
        var log = File.ReadAllLines(Directory.GetFiles(Path.Combine(folder.Path, "logs", "notifications")).Single());
        Assert.All(log, line => Assert.Contains("\"Channel\":\"Email\",\"Accepted\":true", line));
        Assert.Empty(errors);
    }

    [Fact]
    public async Task RefusedConnectionRejectedLoginAndUntrustedCertificateAreReported()
    {
        var (trustedPort, _, stopTrusted) = StartServer(TrustedCertificate());
        var (untrustedPort, untrustedInbox, stopUntrusted) = StartServer(UntrustedCertificate());
        using var a = stopTrusted; using var b = stopUntrusted;
        using var folder = new TempFolder();
        var cases = new (EmailSettings Settings, string Password, string Outcome)[]
        {
            (Settings(LocalHttpServer.FreePort()), "secret", "Connection"),
            (Settings(trustedPort), "wrong", "Authentication"),
            (Settings(untrustedPort), "secret", "Tls"),
        };
        foreach (var (settings, password, outcome) in cases)
        {
            var errors = new List<string>();
            await using (var queue = new NotificationQueue(folder.Path, () => 30, errors.Add))
            {
                var receipt = Assert.Single(await queue.EnqueueAsync(NotificationMessage.TestMessage(), new SmtpNotificationSender(settings, () => password)));
                Assert.Equal(new NotificationReceipt(false, outcome), receipt);
            }
            Assert.Equal(TextCatalog.F("Notification.Failed", "Email", outcome), Assert.Single(errors));
        }
        Assert.Empty(untrustedInbox.Mails);
        var log = File.ReadAllLines(Directory.GetFiles(Path.Combine(folder.Path, "logs", "notifications")).Single());
        Assert.Equal(3, log.Count(line => line.Contains("\"Accepted\":false")));

        var failures = new List<string>();
        await using (var queue = new NotificationQueue(folder.Path, () => 30, failures.Add))
            Assert.Equal(new NotificationReceipt(false, "SenderError"), Assert.Single(await queue.EnqueueAsync(NotificationMessage.TestMessage(), new TimingOutSender())));
        Assert.Equal(TextCatalog.F("Notification.Failed", "Desktop", "SenderError"), Assert.Single(failures));
    }
}
