namespace Harbor.Core;

/// <summary>Refuses manifests that can't be installed safely, and keeps every manifest path under its root.</summary>
public static class ManifestValidation
{
    /// <summary>Largest chunk a manifest may name (4 MiB).</summary>
    public const int MaxChunkSize = 4 * 1024 * 1024;

    public static void Validate(Manifest manifest)
    {
        if (manifest.FormatVersion != Manifest.CurrentFormat)
            Fail($"지원하지 않는 매니페스트 형식입니다: {manifest.FormatVersion}");
        if (string.IsNullOrEmpty(manifest.GameId) || string.IsNullOrEmpty(manifest.Version))
            Fail("매니페스트에 게임 ID나 버전이 없습니다.");
        if (string.IsNullOrEmpty(manifest.Launch?.Executable))
            Fail("매니페스트에 실행 파일이 없습니다.");

        // Paths differing only in case, such as "bin/game.exe" and "BIN/GAME.EXE", would be one
        // file on a case-insensitive file system, so they count as duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in manifest.Files)
        {
            // Splitting on both separators catches ".." segments written with backslashes as well
            // as slashes.
            if (string.IsNullOrEmpty(f.Path) || Path.IsPathRooted(f.Path) ||
                f.Path.Split('/', '\\').Contains(".."))
                Fail($"허용되지 않는 파일 경로입니다: {f.Path}");
            if (!paths.Add(f.Path))
                Fail($"같은 파일 경로가 두 번 있습니다: {f.Path}");
            if (!IsSha256Hex(f.Sha256) || !f.Chunks.All(c => IsSha256Hex(c.Id)))
                Fail($"해시 형식이 잘못되었습니다: {f.Path}");
            if (f.Chunks.Any(c => c.Size > MaxChunkSize))
                Fail($"청크가 너무 큽니다: {f.Path}");
            // A file with no chunks passes only when its Size is 0.
            if (f.Chunks.Sum(c => c.Size) != f.Size)
                Fail($"청크 크기의 합이 파일 크기와 다릅니다: {f.Path}");
        }
        if (manifest.Files.Sum(f => f.Size) != manifest.TotalSize)
            Fail("전체 크기가 파일 크기의 합과 다릅니다.");
    }

    /// <summary>The full path of relativePath under root; InvalidDataException when it would land outside root.</summary>
    public static string ResolveUnder(string root, string relativePath)
    {
        var rootFull = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(rootFull, relativePath));
        // The appended separator stops a sibling folder such as "root-other" from passing as
        // inside "root".
        if (full != rootFull && !full.StartsWith(Path.TrimEndingDirectorySeparator(rootFull) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            Fail($"설치 폴더 밖을 가리키는 경로입니다: {relativePath}");
        return full;
    }

    /// <summary>
    /// Only lowercase hex is accepted, so an uppercase digest is refused even though it names the
    /// same hash.
    /// </summary>
    private static bool IsSha256Hex(string value) =>
        value is { Length: 64 } && value.All(ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static void Fail(string message) => throw new InvalidDataException(message);
}
