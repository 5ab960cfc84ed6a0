/*
 * Drives Protocol's three verifiers with documents signed by Signing. Each test starts from a
 * known-good document, changes one substring and expects one specific UpdateException code, so
 * every code is tied to a single rule. Because every edited document is re-signed, refusals come
 * from the rule under test rather than from the signature. A shared trusted policy and a fixed
 * clock keep the results deterministic.
 */
using System.Text;
using static Obdatra.Launcher.Engine.Tests.Signing;

namespace Obdatra.Launcher.Engine.Tests;

public class TrustPolicyTests
{
    [Fact]
    public void RootSignedPolicyGivesKeysOriginsAndLimits()
    {
        var policy = Policy(PolicyBytes);

        Assert.Equal(5, policy.Sequence);
        // Keys keep their document order, so index 1 is "man".
        Assert.Equal(["rel", "man", "old"], policy.ReleaseKeys.Select(k => k.KeyId));
        Assert.Equal(["manifest"], policy.ReleaseKeys[1].Roles);
        Assert.Equal(["https://cdn.example.com"], policy.Origins);
        // These are exactly the limit values written in PolicyJson.
        Assert.Equal(new Limits(10, 1000000, 3000, 1024, 0), policy.Limits);
    }

    [Fact]
    public void OnlyTheRootKeyOverTheSignedBytesVerifies()
    {
        // The envelope is signed over the original bytes but the changed bytes are verified,
        // giving SIGNATURE_VERIFY. The second call signs the correct bytes but names root-2,
        // giving SIGNATURE_KEY.
        var changed = Encoding.UTF8.GetBytes(PolicyJson.Replace("\"sequence\":5", "\"sequence\":9"));
        Assert.Equal("SIGNATURE_VERIFY", Refused(() => Protocol.VerifyTrustPolicy(
            changed, Envelope(Root, "root-1", PolicyBytes), "root-1", RootPem, 0, false, Now)));
        Assert.Equal("SIGNATURE_KEY", Refused(() => Protocol.VerifyTrustPolicy(
            PolicyBytes, Envelope(Root, "root-2", PolicyBytes), "root-1", RootPem, 0, false, Now)));
    }

    /// <summary>
    /// The previous sequence is 4, so sequence 3 is a rollback. An unknown member gives
    /// POLICY_FORMAT, and a private IP is refused even with loopback allowed. A duplicated member
    /// fails at the document level, not the policy level.
    /// </summary>
    [Theory]
    [InlineData("\"sequence\":5", "\"sequence\":3", false, "POLICY_ROLLBACK")]
    [InlineData("2027-01-01T00:00:00Z", "2026-12-01T12:00:00Z", false, "POLICY_EXPIRED")]
    [InlineData("\"sequence\":5", "\"sequence\":5,\"mirror\":1", false, "POLICY_FORMAT")]
    [InlineData("https://cdn.example.com", "https://localhost", false, "POLICY_ORIGIN")]
    [InlineData("https://cdn.example.com", "https://10.1.2.3", true, "POLICY_ORIGIN")]
    [InlineData("\"sequence\":5", "\"sequence\":5,\"sequence\":5", false, "DOCUMENT_FORMAT")]
    public void BadPolicyIsRefused(string find, string replace, bool allowLoopback, string code)
    {
        var bytes = Encoding.UTF8.GetBytes(PolicyJson.Replace(find, replace));
        Assert.Equal(code, Refused(() => Policy(bytes, previousSequence: 4, allowLoopback)));
    }

    [Fact]
    public void LoopbackOriginPassesWhenAllowed()
    {
        // With a port and allowLoopback true, localhost passes, whereas plain localhost with the
        // flag false is refused above.
        var bytes = Encoding.UTF8.GetBytes(PolicyJson.Replace("https://cdn.example.com", "https://localhost:8443"));
        Assert.Equal(["https://localhost:8443"], Policy(bytes, allowLoopback: true).Origins);
    }

    [Fact]
    public void CanonicalRefusesOversizedAndInvalidUtf8DocumentsEvenWhenSigned()
    {
        // The padded bytes are signed too, so this refusal comes from the size check alone.
        Assert.Equal("DOCUMENT_SIZE", Refused(() => Policy(Encoding.UTF8.GetBytes(PolicyJson + new string(' ', 65536)))));
        // In UTF-8, é encodes as C3 A9, and putting FF in place of C3 leaves a sequence that is
        // not valid UTF-8.
        var invalid = Encoding.UTF8.GetBytes(PolicyJson.Replace("example", "ex\u00e9mple"));
        invalid[Array.IndexOf(invalid, (byte)0xC3)] = 0xFF;
        Assert.Equal("DOCUMENT_FORMAT", Refused(() => Policy(invalid)));
    }
}

public class PointerTests
{
    [Fact]
    public void ChannelPointerKeySignsThePointer()
    {
        // "rel" holds the channel-pointer role and Now lies inside its window.
        var pointer = Pointer("rel", "windows-x64", Hash('c'));

        Assert.Equal(new ChannelPointer("windows-x64", "live", 7, "1.4.0", Hash('c')), pointer);
    }

    /// <summary>
    /// "man" lacks the channel-pointer role, "old" has expired by Now, and linux-x64 differs from
    /// the expected windows-x64. A previous sequence of 8 exceeds the pointer's 7.
    /// </summary>
    [Theory]
    [InlineData("man", "windows-x64", 0, "RELEASE_KEY")]
    [InlineData("old", "windows-x64", 0, "RELEASE_KEY_EXPIRED")]
    [InlineData("rel", "linux-x64", 0, "POINTER_FIELDS")]
    [InlineData("rel", "windows-x64", 8, "POINTER_ROLLBACK")]
    public void BadPointerIsRefused(string signer, string platform, long previousSequence, string code)
    {
        Assert.Equal(code, Refused(() => Pointer(signer, platform, Hash('c'), previousSequence)));
    }
}

public class ManifestTests
{
    [Fact]
    public void SignedManifestListsItsFilesPartsAndNotes()
    {
        var manifest = Manifest(ManifestJson);

        Assert.Equal("1.4.0", manifest.Version);
        Assert.Equal(["pack/big.eix", "data/a.bin"], manifest.Files.Select(f => f.Path));
        // The chunk sizes 1000 + 500 + 700 add up to the declared 2200, and 2200 + 100 = 2300
        // stays under maxTotalBytes 3000.
        Assert.Equal([1000, 500, 700], manifest.Files[0].Components.Select(c => c.Size));
        // An unchunked file becomes one Chunk from offset 0 covering its full size with the file's
        // own hash.
        Assert.Equal([new Chunk(0, 100, Hash('a'))], manifest.Files[1].Components);
        Assert.False(manifest.Files[1].Required);
        Assert.Equal(2300, manifest.TotalBytes);
        Assert.Equal("Yeni sürüm", manifest.Notes);
    }

    [Fact]
    public void ManifestMustBeTheOneThePointerAndHistoryName()
    {
        // The pointer names Hash('c') instead of the manifest's real SHA-256. In the second call,
        // the previous sequence 7 matches the manifest's sequence while a different id is recorded
        // for it.
        Assert.Equal("MANIFEST_POINTER", Refused(() => Manifest(ManifestJson, pointedId: Hash('c'))));
        Assert.Equal("MANIFEST_SEQUENCE_REUSE",
            Refused(() => Manifest(ManifestJson, previousSequence: 7, previousId: Hash('c'))));
    }

    /// <summary>
    /// 0.10.0 compares above the launcher's 0.2.0, "../" escapes the root, and PACK/Big.eix
    /// collides with pack/big.eix ignoring case. Offset 1501 leaves a gap after the chunk ending at
    /// 1500, and size 900 raises the total to 3100, over 3000.
    /// </summary>
    [Theory]
    [InlineData("\"minimumLauncherVersion\":\"0.2.0\"", "\"minimumLauncherVersion\":\"0.10.0\"", "LAUNCHER_TOO_OLD")]
    [InlineData("data/a.bin", "../a.bin", "MANIFEST_PATH")]
    [InlineData("data/a.bin", "PACK/Big.eix", "MANIFEST_PATH_COLLISION")]
    [InlineData("\"offset\":1500", "\"offset\":1501", "MANIFEST_CHUNKS")]
    [InlineData("\"size\":100,", "\"size\":900,", "MANIFEST_TOTAL_SIZE")]
    public void BadManifestIsRefused(string find, string replace, string code)
    {
        Assert.Equal(code, Refused(() => Manifest(ManifestJson.Replace(find, replace))));
    }
}
