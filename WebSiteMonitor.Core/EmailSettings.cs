/*
 * Holds the SMTP notification settings, with defaults of port 587, STARTTLS, recovery mails on and
 * a 20-second timeout. Validate always checks lengths, ranges and control characters. It checks
 * required fields and address syntax only when sending is enabled or a connection is required.
 */
using System.Text.Json.Serialization;

namespace WebSiteMonitor.Core;

public sealed record EmailSettings
{
    public bool Enabled { get; init; }
    public string Host { get; init; } = "";
    public int Port { get; init; } = 587;
    public SmtpTlsMode TlsMode { get; init; } = SmtpTlsMode.StartTls;
    public string Username { get; init; } = "";
    public string ProtectedPassword { get; init; } = "";
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public bool NotifyRecovery { get; init; } = true;
    public int TimeoutSeconds { get; init; } = 20;

    [JsonIgnore]
    public string[] Recipients => To.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public void Validate(bool requireConnection = false)
    {
        if (Host is null || Username is null || ProtectedPassword is null || From is null || To is null ||
            Host.Length > 253 || Username.Length > 256 || ProtectedPassword.Length > 32768 || From.Length > 320 || To.Length > 4000 ||
            Port is < 1 or > 65535 || TimeoutSeconds is < 5 or > 120 || !Enum.IsDefined(TlsMode))
            throw new ArgumentException("メール設定の形式・範囲を確認してください。");
        if (new[] { Host, Username, From, To }.Any(s => s.Any(char.IsControl)))
            throw new ArgumentException("メール設定に制御文字は使えません。");

        // A disabled configuration may be saved incomplete, so only the format checks above apply
        // to it.
        if (!Enabled && !requireConnection) return;

        if (string.IsNullOrWhiteSpace(Host)) throw new ArgumentException("SMTPサーバーを入力してください。");
        if (string.IsNullOrWhiteSpace(From)) throw new ArgumentException("送信元アドレスを入力してください。");
        if (string.IsNullOrWhiteSpace(To)) throw new ArgumentException("宛先を入力してください。");
        if (Uri.CheckHostName(Host) == UriHostNameType.Unknown || Recipients is not { Length: >= 1 and <= 10 })
            throw new ArgumentException("SMTPホストと宛先（最大10件）を指定してください。");
        foreach (var address in Recipients.Append(From))
            if (!System.Net.Mail.MailAddress.TryCreate(address, out var parsed) || parsed.Address != address)
                throw new ArgumentException("送信元・宛先にはメールアドレスだけを指定してください。宛先の区切りは ; です。");
    }
}
