/*
 * Translates interface and error text by key, using embedded JSON string tables for English and
 * Japanese. A lookup falls back from English to Japanese and then to the key itself. Error turns
 * Japanese error text into English piece by piece.
 */
using System.Text.Json;

namespace WebSiteMonitor.Core;

public static class TextCatalog
{
    private static Dictionary<string, string> Load(string language)
    {
        using var stream = typeof(TextCatalog).Assembly.GetManifestResourceStream(
            $"WebSiteMonitor.Core.Strings.{language}.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    /// <summary>
    /// Both tables load once, when the class is first used.
    /// </summary>
    private static readonly Dictionary<string, string> English = Load("en");
    private static readonly Dictionary<string, string> Japanese = Load("ja");

    public static string Language { get; set; } = "ja";

    public static string T(this string key) =>
        Language == "en" && English.TryGetValue(key, out var value) ? value :
        Japanese.TryGetValue(key, out var ja) ? ja : key;

    /// <summary>
    /// The culture used for numbers and dates follows the current language.
    /// </summary>
    public static string F(string key, params object[] values) =>
        string.Format(Language == "en" ? System.Globalization.CultureInfo.GetCultureInfo("en-US") : System.Globalization.CultureInfo.GetCultureInfo("ja-JP"), T(key), values);

    public static string Error(this string? text)
    {
        if (string.IsNullOrEmpty(text) || Language != "en") return text ?? "";
        if (English.TryGetValue(text, out var direct)) return direct;
        // The text is split at the first ": " only when the part before it is a known key. The
        // remainder is translated recursively, so "A: B: C" becomes English(A) plus ": " plus
        // Error("B: C").
        var separator = text.IndexOf(": ", StringComparison.Ordinal);
        if (separator > 0 && English.TryGetValue(text[..separator], out var prefix))
            return prefix + ": " + Error(text[(separator + 2)..]);
        // The text between the fixed Japanese prefix and the full-width closing parenthesis
        // becomes argument {0} of the translated template.
        if (text.StartsWith("HTTPステータス不一致（期待値 ") && text.EndsWith('）'))
            return F("HTTPステータス不一致（期待値 {0}）", text["HTTPステータス不一致（期待値 ".Length..^1]);
        // Multi-line text is translated one line at a time.
        return text.Contains('\n') ? string.Join("\n", text.Split('\n').Select(Error)) : text;
    }
}
