/*
 * Immutable records for a release manifest with its file list, and a pointer from a platform
 * channel to one manifest's sequence, version and content id.
 */
using System.Linq;

namespace Obdatra.Launcher.Engine;

public sealed record Manifest(
    string Platform,
    string Channel,
    string Version,
    long Sequence,
    string MinimumLauncherVersion,
    ManifestFile[] Files,
    string Notes,
    string ManifestId)
{
    /// <summary>
    /// Recomputed on every read by summing each file's Size; an empty Files array yields 0.
    /// </summary>
    public long TotalBytes => Files.Sum(f => f.Size);
}

public sealed record ChannelPointer(
    string Platform,
    string Channel,
    long Sequence,
    string Version,
    string ManifestContentId);
