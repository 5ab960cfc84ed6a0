/*
 * Two RSA keys are created once per test run. Root signs policies, while Release's single public
 * key is published under three ids, so only roles and validity windows decide which id may sign. A
 * fixed clock makes windows and expiry deterministic. Trusted is built once from the unedited
 * policy and reused by Pointer and Manifest.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Obdatra.Launcher.Engine.Tests;

/// <summary>
/// Signs documents the way a release publisher does and walks them through the engine's chain:
/// root-signed policy, then pointer, then manifest.
/// </summary>
internal static class Signing
{
    /// <summary>
    /// This instant falls after "old"'s window ends and before the policy expiry and the end of the
    /// "rel" and "man" windows.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    public static readonly RSA Root = RSA.Create(2048);
    public static readonly RSA Release = RSA.Create(2048);
    /// <summary>
    /// Verifiers receive only this public half of Root as the trust anchor.
    /// </summary>
    public static readonly string RootPem = Root.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Gives 64 repeats of one character, the length of a hex SHA-256.
    /// </summary>
    public static string Hash(char c) => new(c, 64);

    /// <summary>
    /// Signs the exact payload bytes with RSA-PSS over SHA-256. keyId is only a label here, so a
    /// test can name a wrong or restricted id while the signature stays valid.
    /// </summary>
    public static byte[] Envelope(RSA key, string keyId, byte[] payload) => Encoding.UTF8.GetBytes(
        $$"""{"algorithm":"RSA-PSS-SHA256","keyId":"{{keyId}}","signature":"{{Convert.ToBase64String(
            key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))}}"}""");

    /// <summary>
    /// Every key entry embeds the same Release public key.
    /// </summary>
    private static string Key(string id, string from, string to, string roles) =>
        $$"""{"keyId":"{{id}}","algorithm":"RSA-PSS-SHA256","publicKeyPem":{{JsonSerializer.Serialize(
            Release.ExportSubjectPublicKeyInfoPem())}},"notBefore":"{{from}}","notAfter":"{{to}}","roles":[{{roles}}]}""";

    /// <summary>"rel" may sign both kinds, "man" only manifests, and "old" is outside its window.</summary>
    public static readonly string PolicyJson =
        $$$"""
        {"protocolVersion":1,"sequence":5,"expiresAt":"2027-01-01T00:00:00Z","releaseKeys":[
        {{{Key("rel", "2026-01-01T00:00:00Z", "2027-06-01T00:00:00Z", "\"manifest\",\"channel-pointer\"")}}},
        {{{Key("man", "2026-01-01T00:00:00Z", "2027-06-01T00:00:00Z", "\"manifest\"")}}},
        {{{Key("old", "2025-01-01T00:00:00Z", "2026-06-01T00:00:00Z", "\"manifest\",\"channel-pointer\"")}}}],
        "origins":["https://cdn.example.com"],
        "limits":{"maxFiles":10,"maxFileBytes":1000000,"maxTotalBytes":3000,"maxChunkBytes":1024,"minimumFreeBytes":0}}
        """;

    /// <summary>
    /// Any Replace in a test produces new bytes, which must be re-signed through Policy.
    /// </summary>
    public static readonly byte[] PolicyBytes = Encoding.UTF8.GetBytes(PolicyJson);

    /// <summary>
    /// Always signs the given bytes with Root as root-1, so edited documents stay validly signed.
    /// </summary>
    public static TrustPolicy Policy(byte[] bytes, long previousSequence = 0, bool allowLoopback = false) =>
        Protocol.VerifyTrustPolicy(bytes, Envelope(Root, "root-1", bytes), "root-1", RootPem, previousSequence, allowLoopback, Now);

    /// <summary>
    /// Static initializers run in textual order, so this line must stay below PolicyJson and
    /// PolicyBytes, or it would read null.
    /// </summary>
    private static readonly TrustPolicy Trusted = Policy(PolicyBytes);

    /// <summary>
    /// Returns the thrown code, and the assertion fails if no exception or a different exception
    /// type is thrown.
    /// </summary>
    public static string Refused(Func<object> verify) => Assert.Throws<UpdateException>(verify).Code;

    public static ChannelPointer Pointer(string signer, string platform, string manifestId, long previousSequence = 0)
    {
        // The document's sequence is fixed at 7. Because verification expects windows-x64 and
        // live, any other platform argument produces a field mismatch.
        var bytes = Encoding.UTF8.GetBytes(
            $$"""{"protocolVersion":1,"platform":"{{platform}}","channel":"live","sequence":7,"version":"1.4.0","manifestContentId":"{{manifestId}}"}""");
        return Protocol.VerifyPointer(bytes, Envelope(Release, signer, bytes),
            Trusted, "windows-x64", "live", previousSequence, Now);
    }

    /// <summary>A 2200-byte file in three chunks, then an unchunked 100-byte file.</summary>
    public static readonly string ManifestJson =
        $$$"""
        {"protocolVersion":1,"platform":"windows-x64","channel":"live","version":"1.4.0","sequence":7,
        "minimumLauncherVersion":"0.2.0","files":[
        {"path":"pack/big.eix","size":2200,"sha256":"{{{Hash('f')}}}","required":true,"source":{"contentId":"{{{Hash('f')}}}"},"chunks":[
        {"offset":0,"size":1000,"sha256":"{{{Hash('1')}}}","contentId":"{{{Hash('1')}}}"},
        {"offset":1000,"size":500,"sha256":"{{{Hash('2')}}}","contentId":"{{{Hash('2')}}}"},
        {"offset":1500,"size":700,"sha256":"{{{Hash('3')}}}","contentId":"{{{Hash('3')}}}"}]},
        {"path":"data/a.bin","size":100,"sha256":"{{{Hash('a')}}}","required":false,"source":{"contentId":"{{{Hash('a')}}}"}}],
        "notes":{"tr":"Yeni sürüm","en":"New version"}}
        """;

    /// <summary>Signs the manifest and a pointer naming <paramref name="pointedId"/>, or the manifest's own hash.</summary>
    public static Manifest Manifest(string json, long previousSequence = 0, string? previousId = null, string? pointedId = null)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        // By default the pointer names the SHA-256 hex of these exact bytes, which makes the pair
        // match.
        var pointer = Pointer("rel", "windows-x64", pointedId ?? Protocol.Hex(SHA256.HashData(bytes)));
        // The launcher version 0.2.0 equals the manifest's minimum, so raising that minimum is
        // enough to refuse.
        return Protocol.VerifyManifest(bytes, Envelope(Release, "rel", bytes), Trusted,
            pointer, "0.2.0", previousSequence, previousId, Now);
    }
}
