using System.Text.Json;

namespace WebSiteMonitor.Core;

/// <summary>Saves and reads the program's JSON files with one set of serializer options.</summary>
public sealed class JsonStore(string directory)
{
    /// <summary>
    /// Settings, site list, logs/ and favicons/ all live below this folder of the current user.
    /// </summary>
    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebSiteMonitor");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>No settings or site file comes near this size, so a larger file is refused unread.</summary>
    private const long MaxFileBytes = 16 * 1024 * 1024;

    /// <summary>
    /// The new content goes to a temporary file first and replaces the old file only once it is
    /// complete, so a crash leaves either the old or the new file, never half of one.
    /// </summary>
    public async Task SaveAsync<T>(string fileName, T value)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, fileName);
        var temporary = path + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, value, Options);
        File.Move(temporary, path, true);
    }

    /// <summary>A file holding null gives null; malformed JSON throws JsonException.</summary>
    public static async Task<T?> ReadFileAsync<T>(string path)
    {
        if (new FileInfo(path).Length > MaxFileBytes) throw new ArgumentException("ファイルが大きすぎます。");
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options);
    }

    /// <summary>
    /// Every entry must be present and valid, and no Id may appear twice, because the journal and
    /// the incident badges key on it.
    /// </summary>
    public static void ValidateMonitors(IEnumerable<MonitorDefinition?> items)
    {
        var ids = new HashSet<Guid>();
        foreach (var item in items)
        {
            if (item is null) throw new ArgumentException("空の監視対象が含まれています。");
            item.Validate();
            if (!ids.Add(item.Id)) throw new ArgumentException("監視対象のIDが重複しています。");
        }
    }
}
