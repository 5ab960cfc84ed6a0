/*
 * Verifies the signed documents of an update chain and turns them into typed records, throwing
 * UpdateException with a short code at the first failed check. A root-signed trust policy supplies
 * release keys, origins and size limits. A channel pointer signed by a channel-pointer key names a
 * version, a sequence and the SHA-256 of the manifest. The manifest, signed by a manifest key,
 * must hash to that value, and its file and chunk lists are checked against the policy limits.
 * Each step takes the last accepted sequence, so the steps run in this order.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace Obdatra.Launcher.Engine;

public static partial class Protocol
{
    public const string Algorithm = "RSA-PSS-SHA256";

    /// <summary>
    /// Lowercase hex only, so digests must be in the form Hex produces; uppercase digests are
    /// rejected.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{64}$")]
    private static partial Regex Sha256Re();

    [GeneratedRegex("^[A-Za-z0-9._-]{1,64}$")]
    private static partial Regex KeyIdRe();

    /// <summary>
    /// Three numeric parts without leading zeros, plus optional pre-release and build suffixes;
    /// groups 1 to 3 are what CompareVersion reads.
    /// </summary>
    [GeneratedRegex(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-([0-9A-Za-z.-]+))?(?:\+([0-9A-Za-z.-]+))?$")]
    private static partial Regex SemverRe();

    /// <summary>
    /// Only UTC text ending in Z with up to three fractional digits passes, so an offset such as
    /// +03:00 is refused before parsing.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(?:\.\d{1,3})?Z$")]
    private static partial Regex DateRe();

    public static bool IsSha256(string? s) => s is not null && Sha256Re().IsMatch(s);

    public static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// Every required name must be present, and every present name must be required or optional. An
    /// extra or misspelt field therefore fails with the caller's code instead of being ignored.
    /// </summary>
    private static void Keys(JsonObject o, string code, string[] required, params string[] optional)
    {
        foreach (var c in required)
        {
            if (!o.ContainsKey(c)) throw new UpdateException(code, "Eksik alan: " + c);
        }

        foreach (var field in o.Select(p => p.Key))
        {
            if (!required.Contains(field) && !optional.Contains(field))
            {
                throw new UpdateException(code, "Bilinmeyen alan: " + field);
            }
        }
    }

    private static JsonObject Obj(JsonNode? n, string code) =>
        n as JsonObject ?? throw new UpdateException(code, "Nesne bekleniyordu.");

    private static string Str(JsonNode? n, string code) =>
        n is JsonValue v && v.GetValue<JsonElement>().ValueKind == JsonValueKind.String
            ? v.GetValue<JsonElement>().GetString()!
            : throw new UpdateException(code, "Metin bekleniyordu.");

    /// <summary>
    /// Returns a JSON number that fits in a 64-bit integer; fractional or out-of-range numbers
    /// raise UpdateException with the given code.
    /// </summary>
    private static long Int(JsonNode? n, string code) =>
        n is JsonValue v && v.GetValue<JsonElement>().TryGetInt64(out var x)
            ? x
            : throw new UpdateException(code, "Tamsayı bekleniyordu.");

    private static bool Bool(JsonNode? n, string code) =>
        n is JsonValue v && v.GetValue<JsonElement>().ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetValue<JsonElement>().GetBoolean()
            : throw new UpdateException(code, "Mantıksal değer bekleniyordu.");

    /// <summary>
    /// The text must match DateRe first, so looser formats that TryParse would take never get
    /// through, and AssumeUniversal keeps the value in UTC. The code is always POLICY_DATE, with
    /// field naming the value in the message.
    /// </summary>
    private static DateTimeOffset Date(JsonNode? n, string field)
    {
        var s = Str(n, "POLICY_DATE");
        if (!DateRe().IsMatch(s) || !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d))
            throw new UpdateException("POLICY_DATE", field + " geçersiz.");
        return d;
    }

    /// <summary>
    /// The envelope must hold exactly algorithm, keyId and signature, and must name the expected
    /// algorithm and key id. Its RSA-PSS SHA-256 signature must then verify over the raw payload
    /// bytes. Nothing is read from the payload here, so callers verify before parsing it.
    /// </summary>
    public static void VerifyDetached(byte[] payload, byte[] envelopeBytes, string keyId, string publicKeyPem)
    {
        var env = Obj(Canonical.Parse(envelopeBytes, 8192), "SIGNATURE_ENVELOPE");
        Keys(env, "SIGNATURE_ENVELOPE", ["algorithm", "keyId", "signature"]);
        if (Str(env["algorithm"], "SIGNATURE_ALGORITHM") != Algorithm)
        {
            throw new UpdateException("SIGNATURE_ALGORITHM", "Desteklenmeyen imza algoritması.");
        }

        if (Str(env["keyId"], "SIGNATURE_KEY_ID") != keyId)
        {
            throw new UpdateException("SIGNATURE_KEY", "İmza beklenen anahtarla eşleşmiyor.");
        }

        byte[] signature;
        try { signature = Convert.FromBase64String(Str(env["signature"], "SIGNATURE_BYTES")); }
        catch { throw new UpdateException("SIGNATURE_BYTES", "İmza kodlaması geçersiz."); }

        // An RSA signature is as long as the key modulus, so 256 to 1024 bytes matches keys of
        // 2048 to 8192 bits. KeySize is checked again below.
        if (signature.Length < 256 || signature.Length > 1024)
        {
            throw new UpdateException("SIGNATURE_BYTES", "İmza uzunluğu geçersiz.");
        }

        using var rsa = RSA.Create();
        try { rsa.ImportFromPem(publicKeyPem); }
        catch { throw new UpdateException("SIGNATURE_KEY", "Güvenilen açık anahtar geçersiz."); }
        if (rsa.KeySize < 2048)
        {
            throw new UpdateException("SIGNATURE_KEY", "RSA anahtarı çok küçük.");
        }

        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new UpdateException("SIGNATURE_VERIFY", "İmza doğrulanamadı.");
        }
    }

    /// <summary>
    /// Reads the claimed keyId before any signature check so the caller can pick the release key.
    /// VerifyDetached then validates the whole envelope against that key.
    /// </summary>
    private static string EnvelopeKeyId(byte[] envelopeBytes)
    {
        var value = Str(Obj(Canonical.Parse(envelopeBytes, 8192), "SIGNATURE_ENVELOPE")["keyId"], "SIGNATURE_KEY_ID");
        if (!KeyIdRe().IsMatch(value))
        {
            throw new UpdateException("SIGNATURE_KEY_ID", "Anahtar kimliği geçersiz.");
        }

        return value;
    }

    /// <summary>
    /// previousSequence is the last accepted policy sequence. An equal sequence is accepted, so the
    /// same policy can be fetched again, while a lower one is a rollback. The root signature is
    /// checked before the payload is parsed.
    /// </summary>
    public static TrustPolicy VerifyTrustPolicy(byte[] bytes, byte[] sig, string rootKeyId,
        string rootPem, long previousSequence, bool allowLoopback, DateTimeOffset now)
    {
        VerifyDetached(bytes, sig, rootKeyId, rootPem);
        var root = Obj(Canonical.Parse(bytes, 65536), "POLICY_FORMAT");
        Keys(root, "POLICY_FORMAT", ["protocolVersion", "sequence", "expiresAt", "releaseKeys", "origins", "limits"]);
        if (Int(root["protocolVersion"], "POLICY_FORMAT") != 1)
        {
            throw new UpdateException("POLICY_FORMAT", "Protokol sürümü desteklenmiyor.");
        }

        var sequence = Int(root["sequence"], "POLICY_FORMAT");
        if (sequence < 1)
        {
            throw new UpdateException("POLICY_FORMAT", "Politika sırası geçersiz.");
        }

        if (sequence < previousSequence)
        {
            throw new UpdateException("POLICY_ROLLBACK", "Güven politikası geri alma girişimi reddedildi.");
        }

        var expires = Date(root["expiresAt"], "expiresAt");
        if (expires <= now)
        {
            throw new UpdateException("POLICY_EXPIRED", "Güven politikasının süresi dolmuş.");
        }

        // Each key needs the protocol algorithm and a non-empty set of roles drawn from manifest
        // and channel-pointer. Its notBefore and notAfter are only stored here; ReleaseKey
        // enforces them later.
        var keys = new List<KeyRecord>();
        foreach (var node in root["releaseKeys"] as JsonArray ?? throw new UpdateException("POLICY_KEYS", "Anahtar listesi yok."))
        {
            var k = Obj(node, "POLICY_KEYS");
            Keys(k, "POLICY_KEYS", ["keyId", "algorithm", "publicKeyPem", "notBefore", "notAfter", "roles"]);
            if (Str(k["algorithm"], "POLICY_KEYS") != Algorithm)
            {
                throw new UpdateException("POLICY_KEYS", "Anahtar algoritması geçersiz.");
            }

            var roles = (k["roles"] as JsonArray ?? throw new UpdateException("POLICY_KEYS", "Rol yok."))
                .Select(r => Str(r, "POLICY_KEYS")).ToArray();
            if (roles.Length == 0 || roles.Any(r => r is not ("manifest" or "channel-pointer")))
            {
                throw new UpdateException("POLICY_KEYS", "Anahtar rolleri geçersiz.");
            }

            keys.Add(new KeyRecord(Str(k["keyId"], "POLICY_KEYS"), Str(k["publicKeyPem"], "POLICY_KEYS"),
                Date(k["notBefore"], "notBefore"), Date(k["notAfter"], "notAfter"), roles));
        }
        if (keys.Count is < 1 or > 16 || keys.Select(k => k.KeyId).Distinct().Count() != keys.Count)
        {
            throw new UpdateException("POLICY_KEYS", "Anahtar listesi geçersiz.");
        }

        // Allows 1 to 8 origins, unique by ordinal comparison, and each must pass ValidateOrigin
        // with the caller's loopback setting.
        var origins = (root["origins"] as JsonArray ?? throw new UpdateException("POLICY_ORIGIN", "Kaynak yok."))
            .Select(o => Str(o, "POLICY_ORIGIN")).ToArray();
        if (origins.Length is < 1 or > 8 || origins.Distinct(StringComparer.Ordinal).Count() != origins.Length)
        {
            throw new UpdateException("POLICY_ORIGIN", "Kaynak listesi geçersiz.");
        }
        foreach (var origin in origins)
        {
            ValidateOrigin(origin, allowLoopback);
        }

        var l = Obj(root["limits"], "POLICY_LIMITS");
        Keys(l, "POLICY_LIMITS", ["maxFiles", "maxFileBytes", "maxTotalBytes", "maxChunkBytes", "minimumFreeBytes"]);
        var limits = new Limits((int)Int(l["maxFiles"], "POLICY_LIMITS"), Int(l["maxFileBytes"], "POLICY_LIMITS"),
            Int(l["maxTotalBytes"], "POLICY_LIMITS"), (int)Int(l["maxChunkBytes"], "POLICY_LIMITS"),
            Int(l["minimumFreeBytes"], "POLICY_LIMITS"));
        // maxFiles must be 1 to 100000 and maxChunkBytes 1 to 4194304 (4 MiB). The other byte
        // limits must be positive, except minimumFreeBytes, which may be zero.
        if (limits.MaxFiles is < 1 or > 100000 || limits.MaxChunkBytes is < 1 or > 4194304
            || limits.MaxFileBytes < 1 || limits.MaxTotalBytes < 1 || limits.MinimumFreeBytes < 0)
        {
            throw new UpdateException("POLICY_LIMITS", "Politika sınırları geçersiz.");
        }

        return new TrustPolicy(sequence, expires, keys.ToArray(), origins, limits);
    }

    /// <summary>
    /// An origin must be only a scheme, a host and an optional port. A bare host URL passes because
    /// Uri reports its AbsolutePath as /. The same URL with a trailing slash fails the EndsWith
    /// check, and any user info, path or query also fails.
    /// </summary>
    public static void ValidateOrigin(string origin, bool allowLoopback)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || uri.Scheme != "https"
            || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.AbsolutePath != "/"
            || !string.IsNullOrEmpty(uri.Query)
            || origin.EndsWith('/'))
        {
            throw new UpdateException("POLICY_ORIGIN", "Kaynak, yolsuz kanonik bir HTTPS adresi olmalı.");
        }

        var host = uri.Host.ToLowerInvariant();
        // Uri.Host keeps the brackets around IPv6 literals, so [::1] is the form that matches the
        // IPv6 loopback here.
        var loopback = host is "localhost" or "127.0.0.1" or "[::1]" or "::1";
        if (loopback && !allowLoopback)
        {
            throw new UpdateException("POLICY_ORIGIN", "Yerel adresler yalnız testte kullanılabilir.");
        }

        if (!loopback && (host.EndsWith(".local") || host.StartsWith("10.")
            || host.StartsWith("192.168.") || host == "0.0.0.0"))
        {
            throw new UpdateException("POLICY_ORIGIN", "Özel ağ adresleri yasak.");
        }
    }

    /// <summary>
    /// The key named by the envelope must carry the role for this document type. It must also be
    /// inside its window, NotBefore &lt;= now &lt; NotAfter. A listed key outside that window fails
    /// with RELEASE_KEY_EXPIRED instead of RELEASE_KEY.
    /// </summary>
    private static KeyRecord ReleaseKey(TrustPolicy policy, string keyId, string role, DateTimeOffset now)
    {
        var key = policy.ReleaseKeys.FirstOrDefault(x => x.KeyId == keyId);
        if (key is null || !key.Roles.Contains(role))
        {
            throw new UpdateException("RELEASE_KEY", "İmzalayan anahtar bu içerik için yetkili değil.");
        }

        if (key.NotBefore > now || key.NotAfter <= now)
        {
            throw new UpdateException("RELEASE_KEY_EXPIRED", "İmzalayan anahtarın süresi geçerli değil.");
        }

        return key;
    }

    /// <summary>
    /// The signer comes from the envelope's keyId among channel-pointer keys, and the signature is
    /// verified before parsing. The pointer must name the caller's platform and channel, a semantic
    /// version and a lowercase SHA-256 manifest id. An equal sequence is accepted, while a lower
    /// one is a rollback.
    /// </summary>
    public static ChannelPointer VerifyPointer(byte[] bytes, byte[] sig, TrustPolicy policy,
        string platform, string channel, long previousSequence, DateTimeOffset now)
    {
        var signerId = EnvelopeKeyId(sig);
        var key = ReleaseKey(policy, signerId, "channel-pointer", now);
        VerifyDetached(bytes, sig, key.KeyId, key.PublicKeyPem);
        var o = Obj(Canonical.Parse(bytes, 16384), "POINTER_FIELDS");
        Keys(o, "POINTER_FIELDS", ["protocolVersion", "platform", "channel", "sequence", "version", "manifestContentId"]);
        var p = new ChannelPointer(Str(o["platform"], "POINTER_FIELDS"), Str(o["channel"], "POINTER_FIELDS"),
            Int(o["sequence"], "POINTER_FIELDS"), Str(o["version"], "POINTER_FIELDS"),
            Str(o["manifestContentId"], "POINTER_FIELDS"));
        if (Int(o["protocolVersion"], "POINTER_FIELDS") != 1 || p.Platform != platform || p.Channel != channel
            || p.Sequence < 1 || !SemverRe().IsMatch(p.Version) || !IsSha256(p.ManifestContentId))
        {
            throw new UpdateException("POINTER_FIELDS", "Kanal işaretçisi geçersiz veya başka bir istemci için.");
        }
        if (p.Sequence < previousSequence)
        {
            throw new UpdateException("POINTER_ROLLBACK", "Eski sürüme geri dönüş reddedildi.");
        }

        return p;
    }

    /// <summary>
    /// Beyond its own signature, the manifest is bound to the verified pointer. The SHA-256 of the
    /// exact signed bytes must equal ptr.ManifestContentId, and platform, channel and sequence must
    /// match the pointer's.
    /// </summary>
    public static Manifest VerifyManifest(byte[] bytes, byte[] sig, TrustPolicy policy,
        ChannelPointer ptr, string launcherVersion, long previousSequence, string? previousManifestId, DateTimeOffset now)
    {
        var signerId = EnvelopeKeyId(sig);
        var key = ReleaseKey(policy, signerId, "manifest", now);
        VerifyDetached(bytes, sig, key.KeyId, key.PublicKeyPem);
        var actualHash = Hex(SHA256.HashData(bytes));
        if (actualHash != ptr.ManifestContentId)
        {
            throw new UpdateException("MANIFEST_POINTER", "Manifest, kanal işaretçisiyle eşleşmiyor.");
        }

        // 16777216 is 16 MiB. rollbackOf and publishedAt are accepted but never read.
        var root = Obj(Canonical.Parse(bytes, 16777216), "MANIFEST_FIELDS");
        Keys(root, "MANIFEST_FIELDS",
            ["protocolVersion", "platform", "channel", "version", "sequence", "minimumLauncherVersion", "files", "notes"],
            ["rollbackOf", "publishedAt"]);
        var platform = Str(root["platform"], "MANIFEST_TARGET");
        var channel = Str(root["channel"], "MANIFEST_TARGET");
        if (Int(root["protocolVersion"], "MANIFEST_TARGET") != 1 || platform != ptr.Platform || channel != ptr.Channel)
        {
            throw new UpdateException("MANIFEST_TARGET", "Manifest bu istemci için değil.");
        }

        var version = Str(root["version"], "MANIFEST_VERSION");
        var minLauncher = Str(root["minimumLauncherVersion"], "MANIFEST_VERSION");
        if (!SemverRe().IsMatch(version) || !SemverRe().IsMatch(minLauncher))
        {
            throw new UpdateException("MANIFEST_VERSION", "Sürüm geçersiz.");
        }

        // Only the numeric parts are compared, so launcher 0.2.0 meets a minimum of 0.2.0-rc but
        // fails a minimum of 0.10.0.
        if (CompareVersion(launcherVersion, minLauncher) < 0)
        {
            throw new UpdateException("LAUNCHER_TOO_OLD", "Bu sürüm için launcher'ın güncellenmesi gerekiyor.");
        }

        var sequence = Int(root["sequence"], "MANIFEST_SEQUENCE");
        if (sequence < 1 || sequence != ptr.Sequence)
        {
            throw new UpdateException("MANIFEST_SEQUENCE", "Manifest sırası geçersiz.");
        }
        if (sequence < previousSequence)
        {
            throw new UpdateException("MANIFEST_ROLLBACK", "Eski sürüme geri dönüş reddedildi.");
        }
        // Seeing the same sequence again is allowed only for the same manifest bytes. When
        // previousManifestId is null, the hash comparison is skipped.
        if (sequence == previousSequence && previousManifestId is not null && previousManifestId != actualHash)
        {
            throw new UpdateException("MANIFEST_SEQUENCE_REUSE", "Aynı sıra iki farklı manifesti gösteremez.");
        }

        var notes = Obj(root["notes"], "MANIFEST_NOTES");
        var files = new List<ManifestFile>();
        // The set ignores letter case, so a/B.txt and A/b.txt collide.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var node in root["files"] as JsonArray ?? throw new UpdateException("MANIFEST_FILES", "Dosya listesi yok."))
        {
            var o = Obj(node, "MANIFEST_FILE");
            Keys(o, "MANIFEST_FILE", ["path", "size", "sha256", "required", "source"], "chunks");
            var path = Str(o["path"], "MANIFEST_PATH");
            if (!IsSafeRelativePath(path))
            {
                throw new UpdateException("MANIFEST_PATH", "Güvensiz dosya yolu: " + path);
            }

            if (!paths.Add(path))
            {
                throw new UpdateException("MANIFEST_PATH_COLLISION", "Yinelenen dosya yolu.");
            }

            var size = Int(o["size"], "MANIFEST_SIZE");
            if (size < 0 || size > policy.Limits.MaxFileBytes)
            {
                throw new UpdateException("MANIFEST_SIZE", "Dosya boyutu sınır dışında.");
            }

            var shaText = Str(o["sha256"], "MANIFEST_FILE");
            if (!IsSha256(shaText))
            {
                throw new UpdateException("MANIFEST_FILE", "Dosya özeti geçersiz.");
            }

            var src = Obj(o["source"], "MANIFEST_SOURCE");
            Keys(src, "MANIFEST_SOURCE", ["contentId"]);
            var contentId = Str(src["contentId"], "MANIFEST_SOURCE");
            if (!IsSha256(contentId))
            {
                throw new UpdateException("MANIFEST_SOURCE", "İçerik kimliği geçersiz.");
            }

            total += size;
            if (total > policy.Limits.MaxTotalBytes)
            {
                throw new UpdateException("MANIFEST_TOTAL_SIZE", "Toplam boyut sınırı aşıldı.");
            }

            // Chunks must run contiguously from offset 0, each 1 to MaxChunkBytes long, with
            // contentId equal to sha256, and they must add up to the file size. For example, a 10
            // MiB file in 4 MiB chunks uses offsets 0, 4194304 and 8388608 with sizes 4194304,
            // 4194304 and 2097152. That leaves expected at 10485760, which equals size.
            Chunk[]? chunks = null;
            if (o.ContainsKey("chunks"))
            {
                var list = new List<Chunk>();
                long expected = 0;
                foreach (var cn in o["chunks"] as JsonArray ?? throw new UpdateException("MANIFEST_CHUNKS", "Parça listesi geçersiz."))
                {
                    var c = Obj(cn, "MANIFEST_CHUNK");
                    Keys(c, "MANIFEST_CHUNK", ["offset", "size", "sha256", "contentId"]);
                    var offset = Int(c["offset"], "MANIFEST_CHUNKS");
                    var chunkSize = Int(c["size"], "MANIFEST_CHUNKS");
                    var hash = Str(c["sha256"], "MANIFEST_CHUNKS");
                    if (offset != expected || chunkSize < 1 || chunkSize > policy.Limits.MaxChunkBytes
                        || !IsSha256(hash) || Str(c["contentId"], "MANIFEST_CHUNKS") != hash)
                    {
                        throw new UpdateException("MANIFEST_CHUNKS", "Parçalar bitişik, sınırlı ve içerik adresli olmalı.");
                    }

                    list.Add(new Chunk(offset, (int)chunkSize, hash));
                    expected += chunkSize;
                }

                // An empty chunk list is refused, so a zero-byte file can only be declared without
                // chunks.
                if (list.Count == 0 || expected != size)
                {
                    throw new UpdateException("MANIFEST_CHUNKS", "Parçalar dosyanın tamamını kapsamıyor.");
                }

                chunks = list.ToArray();
            }
            else
            {
                // Without chunks, the file is a single piece: its content id must be its own
                // digest, and it may not exceed one chunk.
                if (contentId != shaText)
                {
                    throw new UpdateException("MANIFEST_SOURCE", "Parçasız dosyanın içerik kimliği dosya özeti olmalı.");
                }

                if (size > policy.Limits.MaxChunkBytes)
                {
                    throw new UpdateException("MANIFEST_CHUNKS", "Büyük dosya parça listesi bildirmeli.");
                }
            }

            files.Add(new ManifestFile(path, size, shaText, Bool(o["required"], "MANIFEST_FILE"), contentId, chunks));
        }
        // The count is checked only after the loop, so an empty files array fails here.
        if (files.Count < 1 || files.Count > policy.Limits.MaxFiles)
        {
            throw new UpdateException("MANIFEST_FILES", "Dosya sayısı sınır dışında.");
        }

        // Only the tr note is read; other note keys are ignored, and a missing tr gives an empty
        // string. The manifest id stored is the hash computed from the signed bytes.
        var tr = notes.ContainsKey("tr") ? Str(notes["tr"], "MANIFEST_NOTES") : "";
        return new Manifest(platform, channel, version, sequence, minLauncher, files.ToArray(), tr, actualHash);
    }

    /// <summary>
    /// Accepts only relative paths with / separators, 1 to 240 characters long and in NFC. Control
    /// characters and :&lt;&gt;"|?* are refused, as are backslashes and a leading slash.
    /// </summary>
    public static bool IsSafeRelativePath(string p)
    {
        if (p.Length > 240 || p.Length == 0 || !p.IsNormalized(NormalizationForm.FormC))
        {
            return false;
        }

        if (p.StartsWith('/') || p.Contains('\\') || p.Any(c => c < 32 || c == 127)
            || p.IndexOfAny([':', '<', '>', '"', '|', '?', '*']) >= 0)
        {
            return false;
        }

        var parts = p.Split('/');
        // Splitting on / turns a doubled or trailing slash into an empty segment, which fails
        // here. Trailing dots and spaces are refused because Windows drops them from file names.
        if (parts.Any(s => s.Length == 0 || s == "." || s == ".." || s.Length > 120 || s.EndsWith('.') || s.EndsWith(' ')))
        {
            return false;
        }

        // A top-level ".obdatra" directory is never writable by a manifest, in any letter case.
        if (parts[0].Equals(".obdatra", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (var part in parts)
        {
            // Device names are checked on the text before the first dot of each segment. So
            // con.txt gives CON and COM1.log gives COM1, and both are refused, while console and
            // COM0 pass.
            var up = part.Split('.')[0].ToUpperInvariant();
            if (up is "CON" or "PRN" or "AUX" or "NUL")
            {
                return false;
            }

            if (up.Length == 4 && (up.StartsWith("COM") || up.StartsWith("LPT")) && up[3] is >= '1' and <= '9')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns -1, 0 or 1 by comparing major, minor and patch as numbers. Pre-release and build
    /// suffixes are ignored, so 1.0.0-beta equals 1.0.0. A string that is not a semantic version
    /// counts as 0.0.0.
    /// </summary>
    public static int CompareVersion(string a, string b)
    {
        static long[] Parts(string v)
        {
            var m = SemverRe().Match(v);
            return m.Success ? [long.Parse(m.Groups[1].Value), long.Parse(m.Groups[2].Value), long.Parse(m.Groups[3].Value)] : [0, 0, 0];
        }

        var av = Parts(a);
        var bv = Parts(b);
        for (var i = 0; i < 3; i++)
        {
            if (av[i] != bv[i])
            {
                return av[i] < bv[i] ? -1 : 1;
            }
        }

        return 0;
    }
}
