/*
 * Keeps the game folder in step with a Modrinth .mrpack. FetchAsync gets the pack bytes, either
 * from the first version the Modrinth API lists for the project or from a fixed URL, and stores a
 * copy under the state folder; on network failure it falls back to that copy. SyncAsync reads
 * modrinth.index.json from those bytes, then verifies or downloads each client file in parallel
 * and deletes tracked files that left the index. Only when the pack's versionId changes does it
 * extract the overrides and track their jars. A JSON state file records each file's sha1, size and
 * write time plus the bundled jars, so later runs can skip hashing, and ResetState invalidates
 * those records.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BeldeMex.Services;

/// <summary>Синхронизация по Modrinth .mrpack с diff'ом: качается ровно то, чего нет или что изменилось.</summary>
public sealed partial class PackSync(HttpClient http)
{
    static readonly string[] AllowedHosts = { "cdn.modrinth.com", "github.com", "raw.githubusercontent.com", "gitlab.com" };
    /// <summary>
    /// An override at one of these paths is extracted only when the file is missing, so user
    /// settings survive a version change. The comparison is exact and case-sensitive against the
    /// forward-slash path left after the prefix is stripped.
    /// </summary>
    static readonly string[] KeepIfExists = { "options.txt", "config/iris.properties", "config/sodium-options.json",
        "config/sodium-extra-options.json", "config/DistantHorizons.toml", "config/physicsmod/physics_client_config.json",
        "config/particlerain/config.json", "config/dynamic_fps.json", "config/voicechat/voicechat-client.properties",
        "config/voicechat/player-volumes.properties", "config/voicechat/category-volumes.properties", "config/voicechat/username-cache.json" };
    /// <summary>
    /// Used only for the index; the state file is written and read with default options, so its
    /// property names round-trip unchanged.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    static string CachedPack => Path.Combine(Paths.StateDir, "pack.mrpack");

    /// <summary>
    /// FetchAsync sets this to true when it returned the cached copy instead of a fresh download.
    /// </summary>
    public bool UsedOfflinePack { get; private set; }
    static string StateFile => Path.Combine(Paths.StateDir, "pack-state.json");

    public static void ResetState()
    {
        // «Починить» должно реально чинить: сбрасываем и состояние, и отпечатки файлов,
        // чтобы следующий запуск перепроверил всё по хэшам.
        if (!File.Exists(StateFile)) return;
        // With no state file there is nothing to reset; LoadState would return an empty state
        // anyway.
        var state = LoadState();
        // A null VersionId makes the next sync reapply the overrides, unless the index itself has
        // no versionId.
        state.VersionId = null;
        foreach (var key in state.Files.Keys.ToList())
            state.Files[key] = state.Files[key] with { Mtime = -1 };
        File.WriteAllText(StateFile, JsonSerializer.Serialize(state));
    }

    private sealed class PackState
    {
        /// <summary>
        /// VersionId is the last versionId whose overrides were applied. Files is keyed by the
        /// index path. BundledMods maps each override jar's relative path to the sha1 it had after
        /// extraction.
        /// </summary>
        public string? VersionId { get; set; }
        public Dictionary<string, FileState> Files { get; set; } = new();
        public Dictionary<string, string> BundledMods { get; set; } = new();
    }

    /// <summary>
    /// Mtime holds LastWriteTimeUtc.Ticks, the value that is compared against the file on disk.
    /// </summary>
    private sealed record FileState(string Sha1, long Size, long Mtime);

    /// <summary>
    /// The stem is everything before the last "-" that is followed by a digit, e.g.
    /// "example-mod-2.0.1.jar" gives "example-mod". A name with no such suffix has no stem.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex JarStem =
        new(@"^(?<stem>.+)-\d[\w.+]*\.jar$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Maps only the parts of the Modrinth version JSON that are read here: each file's URL and
    /// primary flag.
    /// </summary>
    private sealed record MrVersion(List<MrVersionFile> Files);
    private sealed record MrVersionFile(string Url, bool Primary);

    /// <summary>
    /// Скачивает .mrpack: свежую версию проекта на Modrinth (основной файл, иначе первый), а без проекта — PackUrl.
    /// Без сети отдаёт сохранённую копию.
    /// </summary>
    public async Task<byte[]> FetchAsync(LauncherConfig config, CancellationToken ct = default)
    {
        try
        {
            string url = config.PackUrl;
            if (!string.IsNullOrEmpty(config.ModrinthProject))
            {
                var versions = await http.GetFromJsonAsyncSafe<List<MrVersion>>(
                    $"https://api.modrinth.com/v2/project/{Uri.EscapeDataString(config.ModrinthProject)}/version", ct);
                // Takes the first version in the API's list; when that version has no primary
                // file, its first file is used.
                var files = versions?.FirstOrDefault()?.Files;
                url = (files?.FirstOrDefault(f => f.Primary) ?? files?.FirstOrDefault()
                    ?? throw new InvalidDataException("На Modrinth нет файлов сборки")).Url;
            }
            byte[] pack = await http.GetByteArrayAsync(url, ct);
            Directory.CreateDirectory(Paths.StateDir);
            // Writing to a .tmp file and then moving it means an interrupted download never
            // replaces a good cached pack.
            string tmp = CachedPack + ".tmp";
            await File.WriteAllBytesAsync(tmp, pack, ct);
            File.Move(tmp, CachedPack, overwrite: true);
            UsedOfflinePack = false;
            return pack;
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested
            && File.Exists(CachedPack))
        {
            Log.Error("pack download, using the cached pack", e);
            UsedOfflinePack = true;
            return await File.ReadAllBytesAsync(CachedPack, ct);
        }
    }

    /// <summary>
    /// Удаляет из mods/ старые копии управляемых jar'ов: то же имя без версии (JarStem), что у jar'а сборки,
    /// но сам файл ни в сборке, ни в индексе — иначе мод загрузился бы дважды.
    /// </summary>
    static void RemoveStaleBundled(IEnumerable<string> bundled, ISet<string> wanted)
    {
        static string? Stem(string path) =>
            JarStem.Match(Path.GetFileName(path)) is { Success: true } m ? m.Groups["stem"].Value : null;
        // Stems come from the override jars recorded in the state, compared case-insensitively.
        var stems = bundled.Select(Stem).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        string mods = Path.Combine(Paths.GameDir, "mods");
        if (stems.Count == 0 || !Directory.Exists(mods)) return;
        foreach (string jar in Directory.EnumerateFiles(mods, "*.jar"))
        {
            string rel = "mods/" + Path.GetFileName(jar);
            // Example: with "mods/example-mod-2.0.1.jar" bundled, a leftover
            // "mods/example-mod-1.9.jar" that is neither bundled nor in the index shares the stem
            // and is deleted. Jars with other stems or no stem stay.
            if (bundled.Contains(rel) || wanted.Contains(rel) || Stem(jar) is not { } stem || !stems.Contains(stem))
                continue;
            File.Delete(jar);
            Log.Write("Removed stale copy of a bundled mod: " + rel);
        }
    }

    /// <summary>
    /// Сводит синхронизированные jar'ы к снимку .mrpack ровно:
    /// докачивает недостающее с проверкой sha1, обновляет изменённое, удаляет всё лишнее.
    /// </summary>
    public async Task<MrIndex> SyncAsync(byte[] pack, IProgress<Progress> progress, CancellationToken ct = default)
    {
        using var zip = new ZipArchive(new MemoryStream(pack), ZipArchiveMode.Read);
        var indexEntry = zip.GetEntry("modrinth.index.json") ?? throw new InvalidDataException("Повреждённая сборка");
        await using var stream = indexEntry.Open();
        var index = await JsonSerializer.DeserializeAsync<MrIndex>(stream, Json, ct)
                    ?? throw new InvalidDataException("Пустая сборка");

        var state = LoadState();
        // Files with no env block count as client files; only an explicit "unsupported" skips
        // them.
        var files = index.Files.Where(f => f.Env?.Client != "unsupported").ToList();
        var done = 0;
        // Up to six files are handled at once. The shared state dictionary is only touched under
        // lock(state).
        await Parallel.ForEachAsync(files, new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = ct },
            async (f, t) =>
        {
            var target = SafePath(f.Path);
            var info = new FileInfo(target);
            // Быстрый путь: размер и отпечаток не изменились — файл гарантированно наш и цельный.
            // Полный sha1 считается только там, где отпечаток есть, но не совпал (или первый запуск).
            FileState? had;
            lock (state) state.Files.TryGetValue(f.Path, out had);
            // Fast path: the file exists and its recorded hash, size and write ticks all match the
            // index and the disk, so no hashing is done.
            var upToDate = info.Exists && had is not null
                && had.Sha1 == f.Hashes.Sha1 && had.Size == info.Length && had.Mtime == info.LastWriteTimeUtc.Ticks;
            // Otherwise an existing file is hashed. The index sha1 must be lowercase hex to match.
            if (!upToDate && info.Exists && await Sha1Async(target, t) == f.Hashes.Sha1) upToDate = true;
            if (!upToDate)
            {
                progress.Report(new Progress($"Обновляю: {Path.GetFileName(f.Path)}", (double)done / files.Count));
                // Uses the first https URL on an allowed host. Throwing here fails the whole
                // parallel loop.
                var url = f.Downloads.FirstOrDefault(IsAllowed) ?? throw new InvalidDataException("Недопустимый источник для " + f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Downloads into a .part file so the target is replaced only after both hashes
                // check out.
                var tmp = target + ".part";
                using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, t))
                {
                    resp.EnsureSuccessStatusCode();
                    await using var fs = File.Create(tmp);
                    await resp.Content.CopyToAsync(fs, t);
                }
                if (await Sha1Async(tmp, t) != f.Hashes.Sha1
                    || f.Hashes.Sha512 is { Length: > 0 } sha512 && await Sha512Async(tmp, t) != sha512.ToLowerInvariant())
                {
                    File.Delete(tmp);
                    throw new InvalidDataException("Хэш не совпал: " + f.Path);
                }
                File.Move(tmp, target, overwrite: true);
                // Refreshes the FileInfo so the recorded size and ticks describe the moved file,
                // not the stale snapshot.
                info.Refresh();
            }
            // Files that passed the hash check are also recorded, so the next run can take the
            // fast path.
            lock (state) state.Files[f.Path] = new FileState(f.Hashes.Sha1, info.Length, info.LastWriteTimeUtc.Ticks);
            var d = Interlocked.Increment(ref done);
            progress.Report(new Progress($"Проверка модов: {d}/{files.Count}", (double)d / files.Count));
        });

        // Снимок ровно: всё наше, чего больше нет в индексе, удаляется.
        // Изменённые пользователем ресурспаки сохраняем.
        var wanted = files.Select(f => f.Path).ToHashSet();
        // ToList copies the keys because entries are removed inside the loop.
        foreach (var path in state.Files.Keys.Where(p => !wanted.Contains(p)).ToList())
        {
            var file = SafePath(path);
            if (File.Exists(file))
            {
                var resourcePack = path.StartsWith("resourcepacks/", StringComparison.OrdinalIgnoreCase);
                // A retired resource pack whose hash differs from the recorded one is kept on
                // disk, but it is still dropped from the state and no longer tracked.
                var modifiedPack = resourcePack && await Sha1Async(file, ct) != state.Files[path].Sha1;
                if (!modifiedPack) File.Delete(file); else Log.Write("Preserved modified retired resource pack: " + path);
            }
            state.Files.Remove(path);
        }

        // Файлы и управляемые jar'ы сборки применяются только при смене versionId.
        if (state.VersionId != index.VersionId)
        {
            // Reapplies the overrides only when the versionId stored in the state differs from the
            // index's.
            progress.Report(new Progress("Применяю настройки сборки…", 1));
            var managedMods = new Dictionary<string, string>();
            foreach (var e in zip.Entries)
            {
                var entryPath = e.FullName.Replace('\\', '/');
                // Entries outside overrides/ and client-overrides/ are ignored. When both hold the
                // same path, the later entry in the zip wins.
                var rel = StripPrefix(entryPath, "overrides/") ?? StripPrefix(entryPath, "client-overrides/");
                if (string.IsNullOrEmpty(rel) || entryPath.EndsWith('/')) continue;
                var path = SafePath(rel);
                if (KeepIfExists.Contains(rel) && File.Exists(path)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Identical files are left untouched, which keeps their write times stable.
                if (!await SameContentAsync(e, path, ct))
                    e.ExtractToFile(path, overwrite: true);
                if (rel.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)
                    && rel.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
                    managedMods[rel] = await Sha1Async(path, ct);
            }
            // Jar'ы прошлой версии сборки, которых больше нет, удаляем, если пользователь их не менял.
            foreach (var (jar, sha) in state.BundledMods)
            {
                // A jar from the previous version that is no longer bundled or indexed is deleted
                // only if its hash still matches, so edited copies stay.
                if (managedMods.ContainsKey(jar) || wanted.Contains(jar)) continue;
                var bundled = SafePath(jar);
                if (File.Exists(bundled) && await Sha1Async(bundled, ct) == sha) File.Delete(bundled);
            }
            state.BundledMods = managedMods;
            state.VersionId = index.VersionId;
        }
        // Runs on every sync, using the stored bundled list even when the versionId is unchanged.
        RemoveStaleBundled(state.BundledMods.Keys, wanted);

        Directory.CreateDirectory(Paths.StateDir);
        // Writes to a temporary file and then moves it, so an interrupted save leaves the previous
        // state file whole.
        var tmpState = StateFile + ".tmp";
        await File.WriteAllTextAsync(tmpState, JsonSerializer.Serialize(state), ct);
        File.Move(tmpState, StateFile, overwrite: true);
        return index;
    }

    static string? StripPrefix(string s, string prefix)
        => s.StartsWith(prefix, StringComparison.Ordinal) ? s[prefix.Length..] : null;

    /// <summary>
    /// Resolves a pack-relative path against GameDir and throws if it lands outside GameDir or
    /// inside StateDir. The trailing separator stops a sibling folder such as ".beldemex2" from
    /// passing the prefix test, and ".." segments are resolved before the check.
    /// </summary>
    static string SafePath(string rel)
    {
        var root = Path.GetFullPath(Paths.GameDir) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, rel));
        var state = Path.GetFullPath(Paths.StateDir) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(state, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Недопустимый путь в сборке: " + rel);
        return full;
    }

    static bool IsAllowed(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
        && AllowedHosts.Contains(u.Host);

    static async Task<bool> SameContentAsync(ZipArchiveEntry entry, string file, CancellationToken ct)
    {
        var info = new FileInfo(file);
        // A missing file or a length mismatch returns false at once, without hashing either side.
        if (!info.Exists || info.Length != entry.Length) return false;
        using var zipped = entry.Open();
        var zippedHash = Convert.ToHexString(await SHA1.HashDataAsync(zipped, ct)).ToLowerInvariant();
        return zippedHash == await Sha1Async(file, ct);
    }

    static async Task<string> Sha1Async(string file, CancellationToken ct)
    {
        await using var fs = File.OpenRead(file);
        return Convert.ToHexString(await SHA1.HashDataAsync(fs, ct)).ToLowerInvariant();
    }

    static async Task<string> Sha512Async(string file, CancellationToken ct)
    {
        await using var fs = File.OpenRead(file);
        return Convert.ToHexString(await SHA512.HashDataAsync(fs, ct)).ToLowerInvariant();
    }

    /// <summary>
    /// Missing or unparsable JSON gives a fresh empty state, which makes every file go through a
    /// hash check. I/O errors still propagate.
    /// </summary>
    static PackState LoadState()
    {
        try
        {
            if (!File.Exists(StateFile)) return new PackState();
            return JsonSerializer.Deserialize<PackState>(File.ReadAllText(StateFile)) ?? new PackState();
        }
        catch (JsonException) { return new PackState(); }
    }
}
