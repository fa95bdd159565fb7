using System.Security.Cryptography;

namespace Harbor.Core;

/// <summary>SHA-256 as lowercase hex, the form of every hash and chunk id in a manifest.</summary>
public static class Hashing
{
    /// <summary>
    /// Lowercase hex, 64 characters, so results compare ordinally with manifest hashes and chunk
    /// ids.
    /// </summary>
    public static string Sha256Hex(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct = default)
    {
        // The file is streamed rather than loaded whole into memory.
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }
}
