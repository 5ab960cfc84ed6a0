namespace Obdatra.Launcher.Engine;

/// <summary>
/// Progress handed to the UI while updating. <see cref="Percent"/> and
/// <see cref="Remaining"/> are computed here so the view only binds.
/// </summary>
public sealed record UpdateProgress(
    string Phase,
    long DoneBytes,
    long TotalBytes,
    double BytesPerSecond,
    string CurrentFile)
{
    /// <summary>
    /// Zero total reports 0 instead of dividing; overshoot caps at 100.
    /// </summary>
    public double Percent =>
        TotalBytes > 0 ? Math.Min(100.0, DoneBytes * 100.0 / TotalBytes) : 0;

    /// <summary>
    /// Null until speed exceeds 1 B/s and bytes remain; 10 MB left at 2 MB/s gives 5 seconds.
    /// </summary>
    public TimeSpan? Remaining =>
        BytesPerSecond > 1 && TotalBytes > DoneBytes
            ? TimeSpan.FromSeconds((TotalBytes - DoneBytes) / BytesPerSecond)
            : null;
}
