using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Core;

/// <summary>The platform's single serialized form for Harbor data: camelCase keys, case-insensitive reads,
/// no whitespace in compact mode.</summary>
public static class HarborJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Never writes null and default
    /// members too. New signatures cover exactly these bytes, so changing the options changes what
    /// later signatures cover.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// This copies Options and changes only the indentation, so indented output reads back with the
    /// same rules.
    /// </summary>
    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };

    public static string Serialize<T>(T value, bool indented = false)
        => JsonSerializer.Serialize(value, indented ? Indented : Options);

    /// <summary>
    /// A JSON literal null deserializes to null, so it is turned into InvalidDataException instead
    /// of reaching callers as a null value.
    /// </summary>
    public static T Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options)
        ?? throw new InvalidDataException($"Empty {typeof(T).Name} JSON.");

    public static T Deserialize<T>(ReadOnlySpan<byte> utf8) =>
        JsonSerializer.Deserialize<T>(utf8, Options)
        ?? throw new InvalidDataException($"Empty {typeof(T).Name} JSON.");
}

/// <summary>What to run for a game: the executable, its arguments, and its working directory.</summary>
public sealed record LaunchInfo(string Executable, string Arguments = "", string WorkingDirectory = "");

/// <summary>A game version's full file list and launch instructions.
/// Unknown JSON properties are ignored.</summary>
public sealed record Manifest
{
    public const int CurrentFormat = 1;

    /// <summary>
    /// Validate refuses anything but CurrentFormat, so a manifest read from JSON without this
    /// property counts as the current format.
    /// </summary>
    public int FormatVersion { get; init; } = CurrentFormat;

    /// <summary>Stable game id.</summary>
    public required string GameId { get; init; }

    /// <summary>Version label.</summary>
    public required string Version { get; init; }

    /// <summary>Build timestamp, informational; not compared for ordering. Defaults to an invariant
    /// fixed instant so the default instance (and any JSON omitting it) agree.</summary>
    public DateTimeOffset CreatedAt { get; init; } = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public string Notes { get; init; } = "";

    public required LaunchInfo Launch { get; init; }

    /// <summary>Sum of file sizes in bytes.</summary>
    public long TotalSize { get; init; }

    /// <summary>
    /// Because these members are required, JSON missing any of them fails to deserialize instead of
    /// leaving a null.
    /// </summary>
    public required IReadOnlyList<ManifestFile> Files { get; init; }
}

/// <summary>One file of a manifest: Path relative with '/' separators, Sha256 the lowercase hex of the whole file;
/// its chunks, in order, make up the file.</summary>
public sealed record ManifestFile(string Path, long Size, string Sha256, IReadOnlyList<ChunkRef> Chunks);

/// <summary>A content-addressed piece of a file: Id is the lowercase hex SHA-256 of its bytes.</summary>
public sealed record ChunkRef(string Id, long Size);

/// <summary>An envelope: Payload is base64 of the UTF-8 manifest JSON, Signature base64 of its DER signature.
/// Do not re-serialize Payload to verify.</summary>
public sealed record SignedEnvelope(string KeyId, string Payload, string Signature);

/// <summary>A trusted signing key: KeyId ("pub-" + hex(SHA256(SPKI)[0..8]), lowercase) and the base64 DER SPKI public key.</summary>
public sealed record TrustedKey(string KeyId, string PublicKey, string Name = "");

/// <summary>First-run configuration: where the server is and which keys/pins to trust.</summary>
public sealed record ConnectFile(string ServerUrl, string CertificatePin, IReadOnlyList<TrustedKey> TrustedKeys);

/// <summary>Key ids, public keys, and manifest signing.</summary>
public static class Signing
{
    /// <summary>"pub-" + hex(SHA256(SPKI bytes)[0..8]), lowercase, 20 chars.</summary>
    public static string KeyIdOf(ReadOnlySpan<byte> spki)
        => "pub-" + Convert.ToHexStringLower(SHA256.HashData(spki)[..8]);

    public static TrustedKey PublicKeyOf(ECDsa key, string name = "")
    {
        var spki = key.ExportSubjectPublicKeyInfo();
        return new TrustedKey(KeyIdOf(spki), Convert.ToBase64String(spki), name);
    }

    /// <summary>A P-256 key with private key.</summary>
    public static ECDsa CreateKey()
        => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Validates, then signs the compact UTF-8 manifest JSON with SHA-256 (DER signature); Payload and Signature are base64 bytes.</summary>
    public static SignedEnvelope Sign(Manifest manifest, ECDsa key)
    {
        // Validating before signing means no envelope made here carries a manifest that Verify
        // would later refuse.
        ManifestValidation.Validate(manifest);
        // The payload carries these exact bytes. Verify checks the decoded payload, not a
        // re-serialization, so later changes to HarborJson options cannot break older envelopes.
        var json = Encoding.UTF8.GetBytes(HarborJson.Serialize(manifest));
        var sig = key.SignData(json, HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        return new SignedEnvelope(
            PublicKeyOf(key).KeyId,
            Convert.ToBase64String(json),
            Convert.ToBase64String(sig));
    }

    /// <summary>Verifies the envelope against the trusted keys and returns the manifest. Throws CryptographicException.</summary>
    public static Manifest Verify(SignedEnvelope envelope, IEnumerable<TrustedKey> trusted)
    {
        // Key ids are compared ordinally and case-sensitively. When several trusted keys share an
        // id, only the first is tried.
        var trustedKey = trusted.FirstOrDefault(k => k.KeyId == envelope.KeyId)
            ?? throw new CryptographicException(
                $"Manifest signed by untrusted key {envelope.KeyId}.");
        byte[] payload, sig, spki;
        try
        {
            payload = Convert.FromBase64String(envelope.Payload);
            sig = Convert.FromBase64String(envelope.Signature);
            spki = Convert.FromBase64String(trustedKey.PublicKey);
        }
        catch (FormatException)
        {
            // Bad base64 is mapped to CryptographicException so callers handle every envelope
            // problem with one exception type.
            throw new CryptographicException("Malformed signed envelope.");
        }
        // Recomputing the id from the SPKI ties the configured id to the key actually used. A
        // trusted entry that pairs one key's id with another key is refused.
        if (KeyIdOf(spki) != trustedKey.KeyId)
            throw new CryptographicException(
                "Trusted key id does not match its public key.");
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
        if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence))
            throw new CryptographicException("Manifest signature is invalid.");
        // Only bytes whose signature checked out reach the parser. Parse or validation failures
        // from here on surface as JsonException or InvalidDataException, not
        // CryptographicException.
        var manifest = HarborJson.Deserialize<Manifest>(payload);
        // Validation runs again on this side, so the reader's own rules apply whatever the signer
        // checked.
        ManifestValidation.Validate(manifest);
        return manifest;
    }
}
