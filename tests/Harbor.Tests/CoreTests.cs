/*
 * Tests for the core library: signing and verifying a manifest envelope, and validating manifests
 * and install paths. Sample builds a one-file manifest that passes validation, and each case
 * derives from it with `with` expressions so that one thing changes at a time. Signing failures
 * are expected as CryptographicException and validation failures as InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text;
using Harbor.Core;

namespace Harbor.Tests;

public class CoreTests
{
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("harbor");

    private static Manifest Sample()
    {
        // The six bytes of "harbor" fit in one chunk, so the chunk's hash and size equal the
        // file's hash and size.
        var file = new ManifestFile("bin/game.exe", Content.Length, Hashing.Sha256Hex(Content),
            [new ChunkRef(Hashing.Sha256Hex(Content), Content.Length)]);
        return new Manifest
        {
            GameId = "game", Version = "1.0", Launch = new LaunchInfo("bin/game.exe"),
            TotalSize = Content.Length, Files = [file],
        };
    }

    [Fact]
    public void Signing_verifies_own_signature_and_refuses_tampering_and_unknown_keys()
    {
        using var key = Signing.CreateKey();
        var trusted = new[] { Signing.PublicKeyOf(key) };
        var envelope = Signing.Sign(Sample(), key);

        Assert.Equal("1.0", Signing.Verify(envelope, trusted).Version);

        var changed = Sample() with { Version = "2.0" };
        // The payload is Base64 of the serialized manifest. Swapping in a changed manifest while
        // keeping the old signature must fail verification on content alone.
        var tampered = envelope with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(HarborJson.Serialize(changed))) };
        Assert.Throws<CryptographicException>(() => Signing.Verify(tampered, trusted));

        using var other = Signing.CreateKey();
        Assert.Throws<CryptographicException>(() => Signing.Verify(envelope, [Signing.PublicKeyOf(other)]));

        // Keeps every other field of the first key entry and swaps only its PublicKey bytes, so a
        // matching entry carrying the wrong key must not verify.
        var mismatched = trusted[0] with { PublicKey = Signing.PublicKeyOf(other).PublicKey };
        Assert.Throws<CryptographicException>(() => Signing.Verify(envelope, [mismatched]));
    }

    [Fact]
    public void Validation_refuses_manifests_that_cannot_be_installed_safely()
    {
        var good = Sample();
        ManifestValidation.Validate(good);
        var file = good.Files[0];
        // One byte over MaxChunkSize.
        var bigChunk = new ChunkRef(file.Sha256, ManifestValidation.MaxChunkSize + 1);

        // Each variant breaks a single rule. Where a file size changes, TotalSize is changed with
        // it, so only the intended rule fails. The cases include paths that differ only by case,
        // an uppercase hash, a malformed chunk hash "abc", and a file size that no longer matches
        // its chunks.
        Manifest[] bad =
        [
            good with { FormatVersion = 2 },
            good with { GameId = "" },
            good with { Version = "" },
            good with { Launch = new LaunchInfo("") },
            good with { Files = [file with { Path = "" }] },
            good with { Files = [file with { Path = "/etc/passwd" }] },
            good with { Files = [file with { Path = "../outside.exe" }] },
            good with { Files = [file, file with { Path = "BIN/GAME.EXE" }], TotalSize = 2 * file.Size },
            good with { Files = [file with { Sha256 = file.Sha256.ToUpperInvariant() }] },
            good with { Files = [file with { Chunks = [new ChunkRef("abc", file.Size)] }] },
            good with { Files = [file with { Size = file.Size + 1 }], TotalSize = file.Size + 1 },
            good with { Files = [file with { Size = bigChunk.Size, Chunks = [bigChunk] }], TotalSize = bigChunk.Size },
            good with { TotalSize = file.Size + 1 },
        ];
        foreach (var manifest in bad)
            Assert.Throws<InvalidDataException>(() => ManifestValidation.Validate(manifest));

        var root = Path.Combine(Path.GetTempPath(), "harbor-root");
        Assert.Equal(Path.Combine(root, "bin", "game.exe"), ManifestValidation.ResolveUnder(root, "bin/game.exe"));
        // "bin/../../outside" climbs one level above root after the "bin" step, so it has to be
        // refused.
        Assert.Throws<InvalidDataException>(() => ManifestValidation.ResolveUnder(root, "bin/../../outside"));
    }
}
