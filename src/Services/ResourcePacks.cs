/*
 * Reads a revisioned resource-pack policy from the game config folder and applies it to the
 * resourcePacks and incompatibleResourcePacks lines of options.txt. Apply first validates the
 * policy, then has GeneratePacks rebuild derived packs by patching language JSON entries inside
 * hash-checked source zips. It then removes retired packs from the selection, reorders the
 * selection once per new revision, and archives retired pack files whose SHA-512 still matches the
 * policy. A marker file holding the last applied revision, written at the very end, decides
 * whether the one-time reordering runs. Disabled independently maps a graphics preset to the pack
 * ids the policy lists for it.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BeldeMex.Services;

// Selection-only pack policy. Packs that drop out of the selection are also dropped
// from Minecraft's incompatible list.
public static class ResourcePacks
{
    /// <summary>
    /// Case-insensitive names let lower-case policy keys bind to these properties; relaxed escaping
    /// keeps non-ASCII pack names unescaped when selections are written back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Policy shape after ReadPolicy validation: each id is a "file/" id, Order has no duplicates
    /// and never names a retired pack, and every derived pack appears in Order.
    /// </summary>
    private sealed class Policy
    {
        public string? Revision { get; set; }
        public List<string> Order { get; set; } = new();
        public List<Retired> Retired { get; set; } = new();
        public List<string> DisablePotato { get; set; } = new();
        public List<string> DisableLow { get; set; } = new();
        public List<Derived> DerivedPacks { get; set; } = new();
    }

    private sealed record Retired(string Pack, string Sha512);
    /// <summary>
    /// Source is a zip path relative to the game directory, Sha512 its expected hash, Pack the
    /// output id, Entries the per-file edits.
    /// </summary>
    private sealed record Derived(string Source, string Sha512, string Pack, List<EntryEdit> Entries);
    private sealed record EntryEdit(string Entry, string Sha256, List<ByteEdit> Patches);
    /// <summary>
    /// Removes Remove bytes at Offset and inserts the Base64-decoded bytes there.
    /// </summary>
    private sealed record ByteEdit(int Offset, int Remove, string InsertBase64);
    /// <summary>
    /// Per derived pack: the source SHA-512 it was built from and the lower-case SHA-256 of the
    /// output written.
    /// </summary>
    private sealed record Generated(string SourceHash, string OutputHash);

    private static string PolicyFile =>
        Path.Combine(Paths.GameDir, "config", "beldemex", "resourcepacks-policy.json");

    private static string Marker =>
        Path.Combine(Paths.StateDir, "resourcepacks-policy-applied.txt");

    /// <summary>
    /// Accepts "file/" followed by one non-empty path name with no slash, backslash, colon or NUL
    /// and not "." or "..", so PackPath always stays directly inside resourcepacks.
    /// </summary>
    private static bool ValidId(string id) => id is not null && id.StartsWith("file/", StringComparison.Ordinal) && id.Length > 5 &&
        id[5..].IndexOfAny(new[] { '/', '\\', ':', '\0' }) < 0 && id[5..] is not ".." and not ".";

    private static string PackPath(string id) => Path.Combine(Paths.GameDir, "resourcepacks", id[5..]);

    private static Policy? ReadPolicy()
    {
        if (!File.Exists(PolicyFile)) return null;
        // Files over 256 KiB are rejected before being read.
        if (new FileInfo(PolicyFile).Length > 256 * 1024) throw new InvalidDataException("Resource policy too large");
        var policy = JsonSerializer.Deserialize<Policy>(File.ReadAllText(PolicyFile), Json);
        // Any single bad field rejects the whole policy; regexes use \A and \z so a trailing
        // newline cannot slip through, and the revision pattern keeps it usable as a backup folder
        // name.
        if (policy is null || !Regex.IsMatch(policy.Revision ?? "", @"\A[a-zA-Z0-9._-]{1,80}\z") || policy.Order is null || policy.Retired is null ||
            policy.DisableLow is null || policy.DisablePotato is null || policy.Order.Count > 100 || policy.Retired.Count > 100 ||
            policy.Order.Count != policy.Order.Distinct().Count() || policy.Order.Concat(policy.DisableLow).Concat(policy.DisablePotato).Any(id => !ValidId(id)) ||
            policy.Retired.Any(r => r is null || !ValidId(r.Pack) || !Regex.IsMatch(r.Sha512 ?? "", @"\A[0-9a-fA-F]{128}\z")) || policy.Order.Intersect(policy.Retired.Select(r => r.Pack)).Any() ||
            policy.DerivedPacks == null || policy.DerivedPacks.Count > 10 || policy.DerivedPacks.Any(d =>
                d == null || !ValidId(d.Pack) || !policy.Order.Contains(d.Pack) || !Regex.IsMatch(d.Source ?? "", @"\Aconfig/beldemex/resourcepack-sources/[a-zA-Z0-9._-]+\.zip\z") ||
                !Regex.IsMatch(d.Sha512 ?? "", @"\A[0-9a-fA-F]{128}\z") || d.Entries == null || d.Entries.Count > 100 || d.Entries.Any(e =>
                    e == null || !Regex.IsMatch(e.Entry ?? "", @"\Aassets/[a-z0-9_]+/lang/[a-z0-9_]+\.json\z") ||
                    !Regex.IsMatch(e.Sha256 ?? "", @"\A[0-9a-fA-F]{64}\z") || e.Patches == null || e.Patches.Count > 10000)))
            throw new InvalidDataException("Invalid resource policy");
        return policy;
    }

    /// <summary>
    /// Presets other than Low and Potato, a missing policy, and any read or validation error all
    /// give an empty list; errors are logged, not thrown.
    /// </summary>
    public static IEnumerable<string> Disabled(GraphicsPreset preset)
    {
        try
        {
            var policy = ReadPolicy();
            return policy is null ? Array.Empty<string>() : preset switch
            {
                GraphicsPreset.Low => policy.DisableLow.ToArray(),
                GraphicsPreset.Potato => policy.DisablePotato.ToArray(),
                _ => Array.Empty<string>(),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            Log.Error("Resource pack preset policy", ex);
            return Array.Empty<string>();
        }
    }

    public static void Apply()
    {
        // Unlike Disabled, policy errors here propagate to the caller.
        var policy = ReadPolicy();
        var options = Path.Combine(Paths.GameDir, "options.txt");
        if (policy is null || !File.Exists(options)) return;
        // Runs before options.txt is read, so a source hash mismatch throws before any selection
        // change.
        GeneratePacks(policy);

        var lines = File.ReadAllLines(options, Encoding.UTF8).ToList();
        var resourceIndex = lines.FindIndex(line => line.StartsWith("resourcePacks:", StringComparison.Ordinal));
        if (resourceIndex < 0) return; // first launch still writes its earlier defaults
        // Parses the JSON array after the prefix, for example
        // resourcePacks:["vanilla","file/a.zip"].
        var selected = JsonSerializer.Deserialize<List<string>>(lines[resourceIndex]["resourcePacks:".Length..], Json);
        if (selected is null || selected.Any(item => item is null)) throw new InvalidDataException("Invalid selected resource packs");

        // A missing marker or a different stored revision means this revision has not finished
        // being applied.
        var policyChanged = !File.Exists(Marker) || File.ReadAllText(Marker).Trim() != policy.Revision;
        var retired = policy.Retired.Select(r => r.Pack).ToHashSet(StringComparer.Ordinal);
        // Distinct keeps the first occurrence of each id, so duplicates collapse without
        // reordering.
        var newSelection = selected.Where(id => !retired.Contains(id)).Distinct().ToList();
        if (policyChanged)
        {
            // One full ordering migration per revision: built-in packs first, then the
            // managed packs that exist in configured order, then other user packs.
            var managed = policy.Order.ToHashSet(StringComparer.Ordinal);
            // Non-file ids keep their current relative order.
            var vanilla = newSelection.Where(id => !id.StartsWith("file/", StringComparison.Ordinal)).ToList();
            var external = newSelection.Where(id => id.StartsWith("file/", StringComparison.Ordinal) && !managed.Contains(id)).ToList();
            // Configured packs are added even if the user had not selected them, as long as a zip
            // file or a folder with pack.mcmeta exists; absent ones are dropped. Example: selected
            // ["vanilla","file/u.zip","file/a.zip"], Order ["file/a.zip","file/b.zip"], both
            // present, gives ["vanilla","file/a.zip","file/b.zip","file/u.zip"].
            var present = policy.Order.Where(id => File.Exists(PackPath(id)) || File.Exists(Path.Combine(PackPath(id), "pack.mcmeta"))).ToList();
            newSelection = vanilla.Concat(present).Concat(external).Distinct().ToList();
        }

        Directory.CreateDirectory(Paths.StateDir);
        // One backup folder per revision, shared with GeneratePacks.
        var backup = Path.Combine(Paths.StateDir, "resourcepack-backups", policy.Revision!);
        Directory.CreateDirectory(backup);
        // Only the first copy per revision is kept, so a rerun never overwrites the pre-migration
        // options.
        if (policyChanged && !File.Exists(Path.Combine(backup, "options.txt"))) File.Copy(options, Path.Combine(backup, "options.txt"));

        // options.txt is rewritten only when the selection actually changed.
        if (!newSelection.SequenceEqual(selected))
        {
            lines[resourceIndex] = "resourcePacks:" + JsonSerializer.Serialize(newSelection, Json);
            var incompatibleIndex = lines.FindIndex(line => line.StartsWith("incompatibleResourcePacks:", StringComparison.Ordinal));
            if (incompatibleIndex >= 0)
            {
                var oldIncompatible = JsonSerializer.Deserialize<List<string>>(lines[incompatibleIndex]["incompatibleResourcePacks:".Length..], Json) ?? new();
                // Existing order is kept; ids no longer selected are removed.
                lines[incompatibleIndex] = "incompatibleResourcePacks:" + JsonSerializer.Serialize(oldIncompatible.Where(id => newSelection.Contains(id)).ToList(), Json);
            }
            AtomicWrite(options, string.Join(Environment.NewLine, lines) + Environment.NewLine);
        }

        var droppedFile = Path.Combine(Paths.StateDir, "dropped-packs.json");
        if (File.Exists(droppedFile))
        {
            List<string> dropped;
            // A malformed file is treated as an empty list rather than failing the run.
            try { dropped = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(droppedFile), Json) ?? new(); }
            catch (JsonException) { dropped = new(); }
            if (policyChanged && !File.Exists(Path.Combine(backup, "dropped-packs.json"))) File.Copy(droppedFile, Path.Combine(backup, "dropped-packs.json"));
            // After a revision change the stored list becomes the new selection; otherwise only
            // retired ids are removed from it.
            AtomicWrite(droppedFile, JsonSerializer.Serialize(policyChanged ? newSelection : dropped.Where(id => !retired.Contains(id)).ToList(), Json));
        }

        foreach (var retiredPack in policy.Retired)
        {
            var path = PackPath(retiredPack.Pack);
            if (!File.Exists(path)) continue;
            using var stream = File.OpenRead(path);
            var hash = Convert.ToHexString(SHA512.HashData(stream));
            stream.Close();
            // A retired file whose contents differ from the policy hash is left in place.
            if (!hash.Equals(retiredPack.Sha512, StringComparison.OrdinalIgnoreCase))
            {
                Log.Write("Preserved modified resource pack: " + retiredPack.Pack);
                continue;
            }
            var archived = Path.Combine(backup, Path.GetFileName(path));
            // If an archive of that name already exists, the live file is deleted only when
            // byte-identical to it; otherwise it stays.
            if (!File.Exists(archived)) File.Move(path, archived);
            else if (File.ReadAllBytes(archived).SequenceEqual(File.ReadAllBytes(path))) File.Delete(path);
        }

        // Written last, so any exception above leaves the revision unapplied and the reordering
        // and backups run again on the next call.
        AtomicWrite(Marker, policy.Revision!);
        if (policyChanged) Log.Write("Resource packs ordered: " + policy.Revision);
    }

    // Rebuild a derived pack only when its source hash changes or its output file
    // is missing or no longer matches the recorded hash.
    private static void GeneratePacks(Policy policy)
    {
        // Returns lower-case hex; stored output hashes use SHA-256, source checks SHA-512.
        string HashFile(string path, bool sha512)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(sha512 ? SHA512.HashData(stream) : SHA256.HashData(stream)).ToLowerInvariant();
        }

        if (policy.DerivedPacks.Count == 0) return;
        Directory.CreateDirectory(Paths.StateDir);
        var statePath = Path.Combine(Paths.StateDir, "derived-resourcepacks.json");
        Dictionary<string, Generated> generated;
        try { generated = File.Exists(statePath) ? JsonSerializer.Deserialize<Dictionary<string, Generated>>(File.ReadAllText(statePath), Json) ?? new() : new(); }
        catch (JsonException) { generated = new(); }
        var changedState = false;

        foreach (var derived in policy.DerivedPacks)
        {
            var output = PackPath(derived.Pack);
            // A pack is skipped only when its recorded source hash equals the policy hash exactly
            // and the existing output still hashes to the recorded value.
            if (generated.TryGetValue(derived.Pack, out var previous) && previous.SourceHash == derived.Sha512 && File.Exists(output) && HashFile(output, false) == previous.OutputHash)
                continue;
            var source = Path.Combine(Paths.GameDir, derived.Source.Replace('/', Path.DirectorySeparatorChar));
            // The source must match the policy's SHA-512, in either case of hex. A mismatch throws
            // out of Apply before options.txt is touched.
            if (!File.Exists(source) || !HashFile(source, true).Equals(derived.Sha512, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Original resource pack hash mismatch");
            // Keyed by exact entry path; duplicate entry paths in the policy make ToDictionary
            // throw.
            var edits = derived.Entries.ToDictionary(e => e.Entry, StringComparer.Ordinal);
            var applied = new HashSet<string>();
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // Built beside the output so the finished zip can replace it by a move; the finally
            // block removes it on any failure.
            var temporary = output + ".repair.tmp";
            try
            {
                using (var input = System.IO.Compression.ZipFile.OpenRead(source))
                using (var writer = new System.IO.Compression.ZipArchive(File.Create(temporary), System.IO.Compression.ZipArchiveMode.Create))
                {
                    foreach (var entry in input.Entries)
                    {
                        // Limits the declared uncompressed size to 20 MiB per entry before it is
                        // buffered in memory.
                        if (entry.Length > 20 * 1024 * 1024) throw new InvalidDataException("Resource entry too large");
                        using var ms = new MemoryStream();
                        using (var entryStream = entry.Open()) entryStream.CopyTo(ms);
                        var bytes = ms.ToArray();
                        if (edits.TryGetValue(entry.FullName, out var edit))
                        {
                            // Edits apply only to the exact bytes the policy was written against.
                            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(edit.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Translation entry hash mismatch");
                            var upper = bytes.Length;
                            // Applying from the highest offset down keeps lower offsets valid.
                            // upper forbids overlap: with 100 bytes, a patch at 50 removing 5
                            // passes (50 ≤ 95) and sets upper to 50; a following patch at 48
                            // removing 5 fails since 48 > 45.
                            foreach (var patch in edit.Patches.OrderByDescending(e => e.Offset))
                            {
                                var insert = Convert.FromBase64String(patch.InsertBase64);
                                if (patch.Offset < 0 || patch.Remove < 0 || patch.Offset > upper - patch.Remove || insert.Length > 1024)
                                    throw new InvalidDataException("Invalid byte edit");
                                bytes = bytes.Take(patch.Offset).Concat(insert).Concat(bytes.Skip(patch.Offset + patch.Remove)).ToArray();
                                upper = patch.Offset;
                            }
                            // Parsing only checks that the patched entry is still valid JSON;
                            // invalid JSON throws.
                            using var document = JsonDocument.Parse(bytes);
                            // Every other entry is copied unchanged below, keeping its timestamp.
                            applied.Add(entry.FullName);
                        }
                        var copy = writer.CreateEntry(entry.FullName, System.IO.Compression.CompressionLevel.Optimal);
                        copy.LastWriteTime = entry.LastWriteTime;
                        using var outputStream = copy.Open();
                        outputStream.Write(bytes);
                    }
                }
                // Each policy edit must have matched an entry in the source zip.
                if (applied.Count != edits.Count) throw new InvalidDataException("Translation entry missing");
                if (File.Exists(output))
                {
                    var backup = Path.Combine(Paths.StateDir, "resourcepack-backups", policy.Revision!);
                    Directory.CreateDirectory(backup);
                    // The existing output is copied under a random name before being replaced, so
                    // repeated rebuilds never overwrite earlier copies.
                    File.Copy(output, Path.Combine(backup, "derived-" + Guid.NewGuid().ToString("N") + ".zip"));
                }
                File.Move(temporary, output, true);
                generated[derived.Pack] = new(derived.Sha512, HashFile(output, false));
                changedState = true;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // The state file is rewritten only if at least one pack was rebuilt.
        if (changedState) AtomicWrite(statePath, JsonSerializer.Serialize(generated, Json));
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark to a sibling temporary file, then moves it over the
    /// target, so the target changes only at the final move.
    /// </summary>
    private static void AtomicWrite(string file, string text)
    {
        var temporary = file + ".resources.tmp";
        File.WriteAllText(temporary, text, new UTF8Encoding(false));
        File.Move(temporary, file, true);
    }
}
