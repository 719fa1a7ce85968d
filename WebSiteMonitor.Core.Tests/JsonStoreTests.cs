using System.Text.Json;

namespace WebSiteMonitor.Core.Tests;

public class JsonStoreTests
{
    [Fact]
    public async Task SettingsAndSiteListSurviveASaveAndALoad()
    {
        using var folder = new TempFolder();
        var store = new JsonStore(folder.Path);
        var sites = new List<MonitorDefinition>
        {
            new() { Name = "A", Url = "https://a.test/", ExpectedText = "ようこそ", Username = "u", ProtectedPassword = "cHc=" },
            new() { Name = "B", Url = "http://b.test/x", Enabled = false, IntervalSeconds = 300, TimeoutSeconds = 30, ExpectedStatus = 204 },
        };
        var settings = new AppSettings
        {
            Language = "en", RecentIncidentHours = 12, DarkMode = true, ColumnWidths = [120, 200],
            Email = new EmailSettings { Enabled = true, Host = "smtp.test", Port = 465, TlsMode = SmtpTlsMode.ImplicitTls, From = "a@b.test", To = "c@d.test; e@f.test" },
        };
        await store.SaveAsync("monitors.json", sites);
        await store.SaveAsync("settings.json", settings);
        await store.SaveAsync("settings.json", settings with { FailureThreshold = 5 });

        Assert.Equal(sites, await JsonStore.ReadFileAsync<List<MonitorDefinition>>(Path.Combine(folder.Path, "monitors.json")));
        var read = await JsonStore.ReadFileAsync<AppSettings>(Path.Combine(folder.Path, "settings.json"));
        Assert.Equal(settings with { FailureThreshold = 5, ColumnWidths = read!.ColumnWidths }, read);
        Assert.Equal([120, 200], read.ColumnWidths);
        Assert.DoesNotContain("Recipients", File.ReadAllText(Path.Combine(folder.Path, "settings.json")));
        Assert.Equal(["monitors.json", "settings.json"], Directory.GetFiles(folder.Path).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task ABadImportFileIsRefusedWithAMessage()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "import.json");
        async Task<List<MonitorDefinition>?> Import(string json)
        {
            await File.WriteAllTextAsync(path, json);
            var items = await JsonStore.ReadFileAsync<List<MonitorDefinition>>(path);
            if (items is not null) JsonStore.ValidateMonitors(items);
            return items;
        }
        var id = Guid.NewGuid();
        var site = $$"""{"Id":"{{id}}","Name":"A","Url":"https://a.test/"}""";

        Assert.Single((await Import($"[{site}]"))!);
        Assert.Null(await Import("null"));
        Assert.Equal("空の監視対象が含まれています。", (await Assert.ThrowsAsync<ArgumentException>(() => Import($"[{site},null]"))).Message);
        Assert.Equal("監視対象のIDが重複しています。", (await Assert.ThrowsAsync<ArgumentException>(() => Import($"[{site},{site}]"))).Message);
        await Assert.ThrowsAsync<ArgumentException>(() => Import("""[{"Name":"A","Url":"file:///etc/passwd"}]"""));
        await Assert.ThrowsAsync<JsonException>(() => Import("[{\"Name\":"));
        await File.WriteAllBytesAsync(path, new byte[16 * 1024 * 1024 + 1]);
        await Assert.ThrowsAsync<ArgumentException>(() => JsonStore.ReadFileAsync<List<MonitorDefinition>>(path));
    }

    [Fact]
    public async Task ReadAppSettingsThatBreakTheirRulesFailValidation()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "settings.json");
        async Task<AppSettings> Read(string json) { await File.WriteAllTextAsync(path, json); return (await JsonStore.ReadFileAsync<AppSettings>(path))!; }

        (await Read("{}")).Validate();
        foreach (var json in new[] { """{"Email":null}""", """{"RecentIncidentHours":-1}""", """{"RecentIncidentDays":3651}""", """{"Language":"fr"}""",
                     """{"MaxResponseBytes":100}""", """{"FailureThreshold":0}""", """{"LogRetentionDays":0}""", """{"Width":100}""", """{"ColumnWidths":null}""" })
            Assert.Throws<ArgumentException>((await Read(json)).Validate);

    }

    [Fact]
    public async Task ReadEmailSettingsThatBreakTheirRulesFailValidation()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "settings.json");
        async Task<AppSettings> Read(string json) { await File.WriteAllTextAsync(path, json); return (await JsonStore.ReadFileAsync<AppSettings>(path))!; }

        // Shape rules hold even while sending is off; the connection rules only when it is on.
        Assert.Throws<ArgumentException>((await Read("""{"Email":{"Port":0}}""")).Validate);
        Assert.Throws<ArgumentException>((await Read("""{"Email":{"Host":"a\u0007b"}}""")).Validate);
        (await Read("""{"Email":{"Enabled":false,"Host":""}}""")).Validate();
        foreach (var email in new[] { """{"Enabled":true,"Host":"","From":"a@b.test","To":"c@d.test"}""", """{"Enabled":true,"Host":"smtp.test","From":"Name <a@b.test>","To":"c@d.test"}""",
                     """{"Enabled":true,"Host":"smtp.test","From":"a@b.test","To":"1@x.test;2@x.test;3@x.test;4@x.test;5@x.test;6@x.test;7@x.test;8@x.test;9@x.test;10@x.test;11@x.test"}""" })
            Assert.Throws<ArgumentException>((await Read("{\"Email\":" + email + "}")).Validate);
        var disabled = (await Read("""{"Email":{"Host":"","From":"a@b.test","To":"c@d.test"}}""")).Email;
        Assert.Throws<ArgumentException>(() => disabled.Validate(requireConnection: true));
    }
}
