/*
 * Checks LauncherConfig.Load through real temporary files. A live config with an https DNS origin
 * loads, and each malformed config is refused with its own UpdateException code.
 */
namespace Obdatra.Launcher.Engine.Tests;

public class ConfigTests
{
    /// <summary>
    /// Load takes a path, so the JSON goes to a temp file first, and the finally block deletes it
    /// even when Load throws.
    /// </summary>
    private static LauncherConfig Load(string json)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, json);
            return LauncherConfig.Load(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void LiveConfigWithHttpsDnsOriginsLoads()
    {
        var config = Load("""{"channel":"live","rootKeyId":"root-1","bootstrapOrigins":["https://cdn.example.com"]}""");

        Assert.Equal("root-1", config.RootKeyId);
        Assert.Equal(["https://cdn.example.com"], config.BootstrapOrigins);
    }

    /// <summary>
    /// Origins must use https with a DNS name, so IP addresses, localhost, plain http and the .test
    /// name are refused. Test settings are refused on live, and a bare JSON null gives the general
    /// CONFIG code.
    /// </summary>
    [Theory]
    [InlineData("""{"channel":"live","test":{"allowLoopback":true}}""", "CONFIG_TEST_IN_LIVE")]
    [InlineData("""{"channel":"nightly"}""", "CONFIG_CHANNEL")]
    [InlineData("""{"bootstrapOrigins":["https://203.0.113.5"]}""", "CONFIG_ORIGIN")]
    [InlineData("""{"bootstrapOrigins":["https://localhost"]}""", "CONFIG_ORIGIN")]
    [InlineData("""{"bootstrapOrigins":["http://cdn.example.com"]}""", "CONFIG_ORIGIN")]
    [InlineData("""{"bootstrapOrigins":["https://cdn.example.test"]}""", "CONFIG_ORIGIN")]
    [InlineData("null", "CONFIG")]
    public void BadConfigIsRefused(string json, string code)
    {
        Assert.Equal(code, Signing.Refused(() => Load(json)));
    }
}
