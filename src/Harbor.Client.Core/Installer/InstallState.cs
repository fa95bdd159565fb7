/*
 * Records for an install: its outcome counts, and a game's installed state with the signed
 * envelope and each file's size and modified ticks, from which ReadManifest rebuilds the manifest.
 */
using Harbor.Core;

namespace Harbor.Client.Core;

public sealed record InstallResult(
    string Version,
    int FilesWritten,
    int FilesKept,
    int ChunksDownloaded,
    long BytesDownloaded,
    int ChunksReused);

public sealed record FileStamp(long Size, long ModifiedTicks);

public sealed record InstallState(
    string GameId,
    string Version,
    SignedEnvelope Envelope,
    Dictionary<string, FileStamp> Files,
    DateTimeOffset InstalledAt)
{
    public Manifest ReadManifest()
    {
        // The payload is base64-encoded JSON and is decoded first; the manifest is validated
        // before it is returned.
        var manifest = HarborJson.Deserialize<Manifest>(Convert.FromBase64String(Envelope.Payload));
        ManifestValidation.Validate(manifest);
        return manifest;
    }
}

internal sealed record CommitRecord(string GameId, SignedEnvelope Envelope, List<string> Moves, List<string> Deletes);
