/*
 * Holds the app's settings, the definition of each monitored site and the result of one check.
 * Each Validate method range-checks values and throws ArgumentException with a Japanese message.
 * JSON can overwrite the init defaults, including with null, so callers should validate after
 * loading. AppSettings derives its incident window from hours or days and caps it at log
 * retention, and CheckResult keeps its raw exchange out of JSON.
 */
namespace WebSiteMonitor.Core;

public sealed record AppSettings
{
    public int RecentIncidentDays { get; init; } = 7;
    public int? RecentIncidentHours { get; init; }
    /// <summary>
    /// Hours, when set, win over days: Hours=12 gives 12 hours even with Days=7, while Hours=null
    /// and Days=7 gives 7 days.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public TimeSpan RecentIncidentWindow => RecentIncidentHours is int h ? TimeSpan.FromHours(h) : TimeSpan.FromDays(RecentIncidentDays);
    /// <summary>
    /// Validate never compares the window with retention, so it is capped here: Hours=1000 (about
    /// 41.7 days) with LogRetentionDays=30 gives 30 days.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public TimeSpan EffectiveRecentIncidentWindow => RecentIncidentWindow <= TimeSpan.FromDays(LogRetentionDays) ? RecentIncidentWindow : TimeSpan.FromDays(LogRetentionDays);
    public string Language { get; init; } = "ja";
    public bool ShowFavicons { get; init; } = true;
    public EmailSettings Email { get; init; } = new();
    /// <summary>
    /// 2 MiB, which is 2,097,152 bytes, inside the 1024 to 16 MiB range Validate accepts.
    /// </summary>
    public int MaxResponseBytes { get; init; } = 2 * 1024 * 1024;
    public int FailureThreshold { get; init; } = 2;
    public int LogRetentionDays { get; init; } = 30;
    public bool NotificationsEnabled { get; init; } = true;
    public bool MinimizeToTray { get; init; } = true;
    public bool StartWithWindows { get; init; }
    public bool StartMonitoringOnLaunch { get; init; }
    public bool CompactMode { get; init; }
    public bool DarkMode { get; init; }
    public double? Left { get; init; }
    public double? Top { get; init; }
    /// <summary>
    /// Empty means no stored widths; Validate allows at most 32 entries, each from 0 to 3000.
    /// </summary>
    public double[] ColumnWidths { get; init; } = [];
    public double Width { get; init; } = 1250;
    public double Height { get; init; } = 700;

    public void Validate()
    {
        // The default does not stop JSON from setting Email to null, so it is checked before use.
        if (Email is null) throw new ArgumentException("メール設定が不正です。");
        Email.Validate(false);
        // A null RecentIncidentHours matches neither bound and passes; 87600 hours equals the
        // 3650-day limit below.
        if (RecentIncidentHours is < 0 or > 87600) throw new ArgumentException("障害ラベルの期間は0～87600時間で指定してください。");
        if (RecentIncidentDays is < 0 or > 3650) throw new ArgumentException("障害ラベルの期間は0～3650日で指定してください。");
        if (Language is not ("ja" or "en")) throw new ArgumentException("言語設定が不正です。");
        if (MaxResponseBytes is < 1024 or > 16 * 1024 * 1024 || FailureThreshold is < 1 or > 100 || LogRetentionDays is < 1 or > 3650)
            throw new ArgumentException("監視上限・失敗回数・ログ保存期間が範囲外です。");
        // Left and Top may be null, but a value that is present must be finite.
        if (!double.IsFinite(Width) || !double.IsFinite(Height) || Width is < 360 or > 20_000 || Height is < 280 or > 20_000 || Left is { } l && !double.IsFinite(l) || Top is { } t && !double.IsFinite(t))
            throw new ArgumentException("ウィンドウ設定が不正です。");
        if (ColumnWidths is null || ColumnWidths.Length > 32 || ColumnWidths.Any(w => !double.IsFinite(w) || w is < 0 or > 3000)) throw new ArgumentException("列幅設定が不正です。");
    }
}

/// <summary>One monitored site; Id keys its journal, history and badge across edits.</summary>
public sealed record MonitorDefinition
{
    /// <summary>
    /// Each new instance gets a fresh Guid; a deserialized Id replaces it.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public int IntervalSeconds { get; init; } = 60;
    public int TimeoutSeconds { get; init; } = 10;
    public int ExpectedStatus { get; init; } = 200;
    /// <summary>Empty means the body is not searched, so ContentMatched stays null.</summary>
    public string ExpectedText { get; init; } = "";
    public string Username { get; init; } = "";
    public string ProtectedPassword { get; init; } = "";

    /// <summary>
    /// Only absolute http(s) URLs without user info are checked or opened; credentials belong in
    /// Username and ProtectedPassword.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("名前を入力してください。");
        if (!Uri.TryCreate(Url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0)
            throw new ArgumentException("URLはhttp://またはhttps://で始まる形式で、ユーザー情報を含めずに入力してください。");
        if (IntervalSeconds is < 10 or > 86400) throw new ArgumentException("確認間隔は10～86400秒で指定してください。");
        if (TimeoutSeconds is < 1 or > 120) throw new ArgumentException("タイムアウトは1～120秒で指定してください。");
        if (ExpectedStatus is < 100 or > 599) throw new ArgumentException("期待するHTTPステータスは100～599で指定してください。");
        // JSON null overrides the empty-string defaults, so the strings are checked here.
        if (ExpectedText is null || Username is null || ProtectedPassword is null) throw new ArgumentException("監視対象の設定が不正です。");
    }
}

public sealed record CheckResult(
    bool Success,
    int? StatusCode,
    bool? ContentMatched,
    long ElapsedMs,
    DateTimeOffset CheckedAt,
    string FinalUrl,
    string? Error)
{
    /// <summary>
    /// Not serialized, so a result read back from JSON has a null Exchange.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public HttpExchange? Exchange { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public string DiagnosticCode { get; init; } = "";
}

public sealed class BasicCredential(string username, string password)
{
    public string Username { get; } = username;
    public string Password { get; } = password;
    /// <summary>
    /// Returns fixed text so neither the username nor the password shows up when the object is
    /// formatted.
    /// </summary>
    public override string ToString() => "BasicCredential (非表示)";
}
