/*
 * Immutable records making up a trust policy: a sequence number, an expiry, release keys with
 * validity windows and roles, allowed origins, and file-count and byte-size limits.
 */
using System;
namespace Obdatra.Launcher.Engine
{
    public sealed record KeyRecord(string KeyId, string PublicKeyPem, DateTimeOffset NotBefore, DateTimeOffset NotAfter, string[] Roles);
    public sealed record Limits(int MaxFiles, long MaxFileBytes, long MaxTotalBytes, int MaxChunkBytes, long MinimumFreeBytes);
    public sealed record TrustPolicy(long Sequence, DateTimeOffset ExpiresAt, KeyRecord[] ReleaseKeys, string[] Origins, Limits Limits);
}
