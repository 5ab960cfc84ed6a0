/*
 * Holds the launcher's settings, read from JSON whose property names match case-insensitively,
 * with the defaults shown for any property the file omits. Load deserializes the file and then
 * runs EnforceProfile, so a config it returns has passed the channel checks. A config built or
 * changed another way is checked only when EnforceProfile is called.
 */
using System.Text.Json;

namespace Obdatra.Launcher.Engine;

public sealed class LauncherConfig
{
    public string Platform { get; set; } = "windows-x64";
    public string Channel { get; set; } = "live";
    public string LauncherVersion { get; set; } = "0.2.0";
    public string RootKeyId { get; set; } = "";
    public string RootPublicKeyPem { get; set; } = "";
    public string[] BootstrapOrigins { get; set; } = [];
    public string LaunchFile { get; set; } = "Metin2ClientRelease.exe";
    public int Connections { get; set; } = 4;
    public string[] PreservePaths { get; set; } = ["metin2.cfg", "config/mouse.cfg", "bgm/lastplay.inf", "locale_list.txt", "channel.inf"];
    public TestOptions? Test { get; set; }

    public static LauncherConfig Load(string path)
    {
        // A file holding only JSON null deserializes to null, which is turned into a CONFIG error
        // here.
        var config = JsonSerializer.Deserialize<LauncherConfig>(
            File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new UpdateException("CONFIG", "Launcher yapılandırması okunamadı.");
        config.EnforceProfile();
        return config;
    }

    /// <summary>
    /// Test options are allowed only on the test channel, which skips every later check. Live and
    /// beta require each bootstrap origin to be an absolute HTTPS URL with a DNS host that is not
    /// loopback, localhost, or under .invalid, .local or .test. An empty origin list passes.
    /// </summary>
    public void EnforceProfile()
    {
        if (Test is not null && Channel != "test")
        {
            throw new UpdateException("CONFIG_TEST_IN_LIVE", "Test ayarları canlı kanalda kullanılamaz.");
        }

        if (Channel == "test")
        {
            return;
        }

        if (Channel is not ("live" or "beta"))
        {
            throw new UpdateException("CONFIG_CHANNEL", "Geçersiz güncelleme kanalı.");
        }

        foreach (var origin in BootstrapOrigins)
        {
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
                || uri.Scheme != "https" || uri.IsLoopback || uri.HostNameType != UriHostNameType.Dns
                || uri.Host.EndsWith(".invalid") || uri.Host.EndsWith(".local") || uri.Host.EndsWith(".test")
                || uri.Host == "localhost")
            {
                throw new UpdateException("CONFIG_ORIGIN", "Canlı kanalda geçersiz güncelleme adresi.");
            }
        }
    }

    public sealed class TestOptions
    {
        public bool AllowLoopback { get; set; }
        public string? TlsPinSha256 { get; set; }
    }
}
