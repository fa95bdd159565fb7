using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Harbor.Core;

namespace Harbor.Client.Core;

/// <summary>
/// Delta install/update. The editor diff is strictly additive (it never lists deleted files), so we
/// diff against the PREVIOUSLY INSTALLED manifest to reconcile (additions, changes, deletions).
///
/// Two-phase, so an interruption can't leave the install half-updated:
///   1. Download + assemble every new/changed file into staging. The install dir isn't touched yet.
///   2. A commit record is written, then the changes are applied (apply is idempotent — it resumes
///      from wherever it was interrupted) and the state is finalized last.
/// Dirty tracking is a (size, mtime-ticks) stamp; full-content re-verification is a separate explicit pass.
/// </summary>
public sealed class Installer
{
    private static readonly StringComparer PathCmp = StringComparer.OrdinalIgnoreCase;
    private const long SpaceMargin = 64L * 1024 * 1024;

    // Chunks are fetched individually, so this is per-chunk concurrency.
    private readonly Func<string, CancellationToken, Task<byte[]>> fetchStoredChunk;
    private readonly int maxParallelDownloads;

    /// <param name="fetchStoredChunk">Returns the STORED bytes of a chunk by content id; null if it's missing.</param>
    public Installer(
        Func<string, CancellationToken, Task<byte[]>> fetchStoredChunk,
        int maxParallelDownloads = 6)
    {
        this.fetchStoredChunk = fetchStoredChunk;
        this.maxParallelDownloads = maxParallelDownloads;
    }

    // ---- on-disk layout ----------------------------------------------------

    public static string ManagedDir(string installDir) => Path.Combine(installDir, ".harbor");
    private static string StatePath(string installDir) => Path.Combine(ManagedDir(installDir), "state.json");
    private static string CommitPath(string installDir) => Path.Combine(ManagedDir(installDir), "commit.json");
    private static string DownloadDir(string installDir) => Path.Combine(ManagedDir(installDir), "dl");
    private static string StagingDir(string installDir) => Path.Combine(ManagedDir(installDir), "staging");

    public static InstallState? LoadState(string installDir)
    {
        string path = StatePath(installDir);
        if (!File.Exists(path)) return null;
        try { return HarborJson.Deserialize<InstallState>(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException) { return null; }
    }

    // ---- update ------------------------------------------------------------

    /// <param name="forceRebuild">
    /// Manifest paths to download and reassemble even when they already look present and intact — a
    /// repair. A write-back that didn't land can leave size and mtime identical to the real asset, so
    /// the (size, mtime) dirty stamp would never see it. Forcing re-download restores hash-checked
    /// content, and the result is committed as usual, so the state is refreshed.
    /// </param>
    public async Task<InstallResult> UpdateAsync(
        string installDir,
        string gameId,
        SignedEnvelope envelope,
        IReadOnlyList<TrustedKey> trustedKeys,
        IProgress<InstallProgress>? progress = null,
        IReadOnlySet<string>? forceRebuild = null,
        CancellationToken ct = default)
    {
        Manifest newManifest = Signing.Verify(envelope, trustedKeys);
        if (newManifest.GameId != gameId)
            throw new InvalidDataException(
                $"매니페스트 게임({newManifest.GameId})이 요청({gameId})과 다릅니다.");

        progress?.Report(new InstallProgress(InstallPhase.Preparing, 0, 0, 0));
        Directory.CreateDirectory(ManagedDir(installDir));
        RecoverCommit(installDir);

        // 1. reconcile: old installed manifest vs new — paths that still match on disk are kept as-is.
        InstallState? old = LoadState(installDir);
        Manifest? oldManifest = null;
        try { oldManifest = old?.ReadManifest(); } catch (InvalidDataException) { old = null; }

        var kept = new Dictionary<string, ManifestFile>(PathCmp);
        if (oldManifest is not null && old is not null)
            foreach (ManifestFile of in oldManifest.Files)
                if ((forceRebuild is null || !forceRebuild.Contains(of.Path)) &&
                    old.Files.TryGetValue(of.Path, out FileStamp stamp) && Matches(installDir, of.Path, stamp))
                    kept[of.Path] = of;

        var unchanged = new List<ManifestFile>();
        var toMaterialize = new List<ManifestFile>();
        foreach (ManifestFile f in newManifest.Files)
        {
            if (kept.TryGetValue(f.Path, out ManifestFile prev) && prev.Sha256 == f.Sha256 && prev.Path == f.Path)
                unchanged.Add(f);
            else
                toMaterialize.Add(f);
        }

        // 2. phase 1 — download + assemble into staging. Nothing here touches the install dir.
        var localChunks = new Dictionary<string, (string Path, long Offset)>(StringComparer.Ordinal);
        foreach (ManifestFile f in kept.Values)
        {
            long offset = 0;
            foreach (ChunkRef c in f.Chunks)
            {
                localChunks.TryAdd(c.Id, (ManifestValidation.ResolveUnder(installDir, f.Path), offset));
                offset += c.Size;
            }
        }

        string dlDir = DownloadDir(installDir);
        Directory.CreateDirectory(dlDir);
        List<ChunkRef> uniqueChunks = toMaterialize.SelectMany(f => f.Chunks).DistinctBy(c => c.Id).ToList();
        var toDownload = new List<ChunkRef>();
        foreach (ChunkRef c in uniqueChunks)
        {
            if (localChunks.ContainsKey(c.Id)) continue;
            if (await CachedChunkValid(dlDir, c, ct)) continue;
            toDownload.Add(c);
        }

        long assembleTotal = toMaterialize.Sum(f => f.Size);
        long downloadTotal = toDownload.Sum(c => c.Size);
        DriveInfo drive = new(Path.GetPathRoot(Path.GetFullPath(installDir))!);
        if (drive.AvailableFreeSpace < assembleTotal + downloadTotal + SpaceMargin)
            throw new IOException(
                $"디스크 공간이 부족합니다. 필요: {(assembleTotal + downloadTotal + SpaceMargin) / (1024 * 1024)} MiB, " +
                $"남음: {drive.AvailableFreeSpace / (1024 * 1024)} MiB");

        await DownloadAsync(dlDir, toDownload, downloadTotal, progress, ct);

        // Assemble each file, streaming chunks one at a time and verifying the result.
        string staging = StagingDir(installDir);
        long assembled = 0;
        int reusedLocal = 0;
        foreach (ManifestFile f in toMaterialize)
        {
            ct.ThrowIfCancellationRequested();
            string dest = ManifestValidation.ResolveUnder(staging, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None,
                             1024 * 1024, FileOptions.Asynchronous))
            {
                output.SetLength(f.Size);
                foreach (ChunkRef c in f.Chunks)
                {
                    (byte[] data, bool wasLocal) = await ReadChunkAsync(dlDir, localChunks, c, ct);
                    if (wasLocal) reusedLocal++;
                    hasher.AppendData(data);
                    await output.WriteAsync(data, ct);
                    assembled += c.Size;
                    progress?.Report(new InstallProgress(InstallPhase.Assembling, assembled, assembleTotal, 0));
                }
            }
            if (Convert.ToHexStringLower(hasher.GetHashAndReset()) != f.Sha256)
                throw new InvalidDataException($"조립한 파일 해시가 맞지 않습니다: {f.Path}");
        }

        // 3. phase 2 — commit: write the commit record first, then apply (idempotent), then finalize.
        progress?.Report(new InstallProgress(InstallPhase.Committing, 0, toMaterialize.Count, 0));
        var newPaths = new HashSet<string>(newManifest.Files.Select(f => f.Path), PathCmp);
        var oldPaths = oldManifest?.Files.Select(f => f.Path).Where(p => !newPaths.Contains(p)).ToList() ?? new();
        var commit = new CommitRecord(
            gameId,
            envelope,
            toMaterialize.Select(f => f.Path).ToList(),
            oldPaths);

        WriteAtomic(CommitPath(installDir), HarborJson.Serialize(commit));
        Commit(installDir, commit);

        return new InstallResult(newManifest.Version, toMaterialize.Count, unchanged.Count,
            toDownload.Count, downloadTotal, reusedLocal);
    }

    /// <summary>
    /// Re-hashes every installed file and returns the paths that have drifted or gone missing.
    /// </summary>
    public static async Task<List<string>> VerifyAsync(
        string installDir,
        IProgress<InstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        InstallState state =
            LoadState(installDir) ?? throw new InvalidOperationException("설치되어 있지 않습니다.");
        Manifest manifest = state.ReadManifest();

        var bad = new ConcurrentBag<string>();
        long done = 0;
        await Parallel.ForEachAsync(
            manifest.Files,
            new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = ct },
            async (f, token) =>
            {
                string path = ManifestValidation.ResolveUnder(installDir, f.Path);
                bool corrupt = !File.Exists(path) || new FileInfo(path).Length != f.Size;
                if (!corrupt)
                    corrupt = await Hashing.Sha256FileAsync(path, token) != f.Sha256;
                if (corrupt) bad.Add(f.Path);
                progress?.Report(new InstallProgress(
                    InstallPhase.Verifying, Interlocked.Add(ref done, f.Size), manifest.TotalSize, 0));
            });
        return bad.Order().ToList();
    }

    /// <summary>
    /// Removes the whole install directory. Only ever targets a directory that carries Harbor's state,
    /// so a stray path can't erase an unrelated folder.
    /// </summary>
    public static void Uninstall(string installDir)
    {
        if (!Directory.Exists(installDir)) return;
        if (!Directory.Exists(ManagedDir(installDir)))
            throw new InvalidOperationException("Harbor 설치 폴더가 아니라서 삭제하지 않습니다.");
        Directory.Delete(installDir, recursive: true);
    }

    private async Task DownloadAsync(
        string dlDir, List<ChunkRef> chunks, long total,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        if (chunks.Count == 0) return;

        long done = 0;
        DateTime started = DateTime.UtcNow;
        progress?.Report(new InstallProgress(InstallPhase.Downloading, 0, total, 0));

        await Parallel.ForEachAsync(
            chunks,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Clamp(maxParallelDownloads, 1, 16),
                CancellationToken = ct,
            },
            async (c, token) =>
            {
                byte[] stored = await FetchVerifiedAsync(c, token);

                string path = Path.Combine(dlDir, c.Id);
                string tmp = path + ".tmp";
                await File.WriteAllBytesAsync(tmp, stored, token);
                File.Move(tmp, path, overwrite: true);

                long cumulative = Interlocked.Add(ref done, c.Size);
                double seconds = Math.Max(0.001, (DateTime.UtcNow - started).TotalSeconds);
                progress?.Report(new InstallProgress(
                    InstallPhase.Downloading, cumulative, total, cumulative / seconds));
            });
    }

    /// <summary>
    /// Fetches a chunk's stored bytes and verifies them against the content id BEFORE they touch the
    /// disk. A network body that arrived corrupted, or a body that arrived truncated, is refetched.
    /// </summary>
    private async Task<byte[]> FetchVerifiedAsync(ChunkRef c, CancellationToken ct)
    {
        Exception? last = null;
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                byte[]? stored = await fetchStoredChunk(c.Id, ct);
                if (stored is null)
                    throw new InvalidDataException($"청크를 내려받지 못했습니다: {c.Id[..12]}");
                if (stored.Length != c.Size || Hashing.Sha256Hex(stored) != c.Id)
                    throw new InvalidDataException($"청크 검증에 실패했습니다: {c.Id[..12]}");
                return stored;
            }
            catch (Exception ex) when (attempt < 3 &&
                (ex is HttpRequestException or IOException or TaskCanceledException or InvalidDataException))
            {
                last = ex;
                ClientLog.Write($"청크 {c.Id[..12]} {attempt}회차 실패, 재시도: {ex.Message}");
                await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
            }
        }
        throw last!;
    }

    /// <summary>
    /// Returns a chunk's stored bytes, preferring a copy already on disk: downloaded this session, or —
    /// the common OTA case — already part of the OLD install. A local copy that fails its content-id
    /// check is treated as bad and re-fetched, so corruption self-heals instead of poisoning the build.
    /// </summary>
    private async Task<(byte[] Bytes, bool FromLocal)> ReadChunkAsync(
        string dlDir, Dictionary<string, (string Path, long Offset)> local, ChunkRef c, CancellationToken ct)
    {
        string dlPath = Path.Combine(dlDir, c.Id);
        if (File.Exists(dlPath))
        {
            byte[] stored = await File.ReadAllBytesAsync(dlPath, ct);
            if (stored.Length == c.Size && Hashing.Sha256Hex(stored) == c.Id) return (stored, false);
        }

        if (local.TryGetValue(c.Id, out (string Path, long Offset) source))
        {
            byte[] buffer = new byte[c.Size];
            try
            {
                await using var s = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                s.Position = source.Offset;
                await s.ReadExactlyAsync(buffer, ct);
                if (Hashing.Sha256Hex(buffer) == c.Id) return (buffer, true);
            }
            catch (IOException) { }
            ClientLog.Write($"로컬 청크 {c.Id[..12]} 손상, 다운로드로 대체");
        }

        return (await FetchVerifiedAsync(c, ct), false);
    }

    // ---- commit ------------------------------------------------------------

    private static async Task<bool> CachedChunkValid(string dlDir, ChunkRef c, CancellationToken ct)
    {
        string path = Path.Combine(dlDir, c.Id);
        if (!File.Exists(path)) return false;
        bool ok = new FileInfo(path).Length == c.Size
                  && Hashing.Sha256Hex(await File.ReadAllBytesAsync(path, ct)) == c.Id;
        if (ok) return true;
        File.Delete(path); // corrupt — refetch
        return false;
    }

    private static bool Matches(string installDir, string relPath, FileStamp stamp)
    {
        string path = ManifestValidation.ResolveUnder(installDir, relPath);
        return new FileInfo(path) is { Exists: true } info
               && info.Length == stamp.Size
               && info.LastWriteTimeUtc.Ticks == stamp.ModifiedTicks;
    }

    /// <summary>If an earlier commit was interrupted, finish it now so the install is never left half-applied.</summary>
    private static void RecoverCommit(string installDir)
    {
        string path = CommitPath(installDir);
        if (!File.Exists(path)) return;
        ClientLog.Write($"중단된 커밋 복구: {installDir}");
        Commit(installDir, HarborJson.Deserialize<CommitRecord>(File.ReadAllText(path)));
    }

    /// <summary>Applies a commit record. Idempotent: safe to re-run after any interruption.</summary>
    private static void Commit(string installDir, CommitRecord record)
    {
        Manifest manifest = HarborJson.Deserialize<Manifest>(Convert.FromBase64String(record.Envelope.Payload));
        ManifestValidation.Validate(manifest);
        string staging = StagingDir(installDir);

        foreach (string rel in record.Deletes)
        {
            string path = ManifestValidation.ResolveUnder(installDir, rel);
            if (File.Exists(path)) File.Delete(path);
            PruneEmptyDirs(installDir, Path.GetDirectoryName(path)!);
        }

        foreach (string rel in record.Moves)
        {
            string source = ManifestValidation.ResolveUnder(staging, rel);
            string dest = ManifestValidation.ResolveUnder(installDir, rel);
            if (File.Exists(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Move(source, dest, overwrite: true);
            }
            else if (!File.Exists(dest))
                throw new IOException($"커밋할 파일이 없습니다: {rel}. 다시 설치해 주세요.");
            // else: already moved in a previous (interrupted) run.
        }

        var stamps = new Dictionary<string, FileStamp>(PathCmp);
        foreach (ManifestFile f in manifest.Files)
        {
            var info = new FileInfo(ManifestValidation.ResolveUnder(installDir, f.Path));
            if (info.Exists) stamps[f.Path] = new FileStamp(info.Length, info.LastWriteTimeUtc.Ticks);
        }

        WriteAtomic(
            StatePath(installDir),
            HarborJson.Serialize(new InstallState(record.GameId, manifest.Version, record.Envelope, stamps, DateTimeOffset.UtcNow)));
        File.Delete(CommitPath(installDir));
        TryDeleteDir(staging);
        TryDeleteDir(DownloadDir(installDir));
    }

    private static void PruneEmptyDirs(string root, string dir)
    {
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        while (dir.Length > rootFull.Length && Directory.Exists(dir) &&
               !Directory.EnumerateFileSystemEntries(dir).Any())
        {
            Directory.Delete(dir);
            dir = Path.GetDirectoryName(dir)!;
        }
    }

    private static void TryDeleteDir(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (IOException ex) { ClientLog.Write($"정리 실패 {dir}: {ex.Message}"); }
    }

    private static void WriteAtomic(string path, string content)
    {
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, content, Encoding.UTF8);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>True when there is an unfinished update to resume: a download cache or a staged set or a commit record.</summary>
    public static bool HasPendingWork(string installDir) =>
        Directory.Exists(DownloadDir(installDir)) ||
        Directory.Exists(StagingDir(installDir)) ||
        File.Exists(CommitPath(installDir));
}
