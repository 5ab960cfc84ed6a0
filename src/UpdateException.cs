namespace Obdatra.Launcher.Engine;

/// <summary>
/// The engine's one failure type: <see cref="Code"/> tells failures apart, the message is for the
/// user.
/// </summary>
public sealed class UpdateException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
