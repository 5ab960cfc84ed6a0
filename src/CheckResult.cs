namespace Obdatra.Launcher.Engine;

/// <summary>The check step's findings.</summary>
public sealed record CheckResult(
    Manifest Manifest,
    TrustPolicy Policy,
    string Origin,
    IReadOnlyList<ManifestFile> Needed,
    long NeededBytes,
    bool UpToDate);
