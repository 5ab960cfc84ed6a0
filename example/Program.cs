/*
 * Loads the launcher config and reads six files from a folder. It then verifies them in chain
 * order: the root-signed trust policy first, then the channel pointer against that policy, then
 * the manifest against both. Each verified result feeds the next call, so the order cannot change.
 * A refusal prints its code and exits 1, and a wrong argument count exits 2.
 */
using Obdatra.Launcher.Engine;

// Verifies a release from files as a launcher does before it updates, then prints its manifest.
if (args.Length != 2)
{
    Console.Error.WriteLine("Kullanım: dotnet run --project example -- <launcher.json> <klasör>");
    return 2;
}

// Every file name is resolved inside the folder given as the second argument.
byte[] Read(string name) => File.ReadAllBytes(Path.Combine(args[1], name));

try
{
    var config = LauncherConfig.Load(args[0]);
    var now = DateTimeOffset.UtcNow;
    // Passing a previous sequence of 0 means there is no rollback history, and loopback origins
    // are allowed only when the config's test section permits them.
    var policy = Protocol.VerifyTrustPolicy(Read("policy.json"), Read("policy.sig"), config.RootKeyId,
        config.RootPublicKeyPem, 0, config.Test?.AllowLoopback ?? false, now);
    var pointer = Protocol.VerifyPointer(Read("pointer.json"), Read("pointer.sig"), policy,
        config.Platform, config.Channel, 0, now);
    var manifest = Protocol.VerifyManifest(Read("manifest.json"), Read("manifest.sig"), policy, pointer,
        config.LauncherVersion, 0, null, now);

    Console.WriteLine($"version {manifest.Version}, sequence {manifest.Sequence}");
    Console.WriteLine($"notes: {manifest.Notes}");
    foreach (var file in manifest.Files)
    {
        // Tests show that an unchunked file still reports one component spanning the whole file.
        Console.WriteLine($"{file.Path}  {file.Size} bytes  {file.Components.Count()} parts");
    }

    Console.WriteLine($"total: {manifest.TotalBytes} bytes");
    return 0;
}
catch (UpdateException e)
{
    Console.Error.WriteLine($"{e.Code}: {e.Message}");
    return 1;
}
