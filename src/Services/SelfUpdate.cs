using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BeldeMex.Services;

/// <summary>
/// Updates the launcher itself. A JSON manifest points at the new executable, which is checked against its
/// digest and signature before it replaces the running one.
/// </summary>
public static class SelfUpdate
{
    /// <summary>
    /// Falls back to 0.0 when the assembly carries no version, so any published release compares as
    /// newer.
    /// </summary>
    public static Version Current { get; } = typeof(SelfUpdate).Assembly.GetName().Version ?? new(0, 0);

    /// <summary>
    /// 300 MiB cap on the downloaded executable, enforced while streaming rather than from
    /// Content-Length.
    /// </summary>
    private const long MaxSize = 300L << 20;

    private static string? ExePath => Environment.ProcessPath;

    public static async Task<LauncherUpdate?> CheckAsync(HttpClient http, string manifestUrl, CancellationToken ct)
    {
        Manifest m = await http.GetFromJsonAsync<Manifest>(manifestUrl, ct) ?? throw new InvalidDataException("Empty update manifest");
        if (!Version.TryParse(m.Version, out Version? v)) throw new InvalidDataException("Bad update version");
        // Both sides are normalized so that missing components compare as 0 instead of -1.
        Version latest = Normalize(v), current = Normalize(Current);
        // Equal or older manifests mean no update, so a manifest can never trigger a downgrade.
        if (latest <= current) return null;
        string notes = string.IsNullOrWhiteSpace(m.Notes) ? "" : Environment.NewLine + m.Notes;
        return new LauncherUpdate(latest, $"BeldeMex {latest.Major}.{latest.Minor}.{latest.Build} is here.{notes}", m.Url, m.Sha256, m.Sig);
    }

    /// <summary>
    /// Downloads and swaps in the new executable, then restarts into it with the given arguments.
    /// </summary>
    public static async Task ApplyAsync(HttpClient http, LauncherUpdate update, IProgress<double> progress, CancellationToken ct, string args = "")
    {
        string exe = ExePath ?? throw new InvalidOperationException("Unknown launcher path");
        string dir = Path.GetDirectoryName(exe)!;
        // The temp file sits beside the executable so the final File.Move stays on one volume.
        string tmp = Path.Combine(dir, $"beldemex-update-{update.Version}");
        string old = exe + ".old";

        try
        {
            using (var response = await http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // Zero means the length is unknown; progress is then never reported.
                long length = response.Content.Headers.ContentLength ?? 0;
                using Stream source = await response.Content.ReadAsStreamAsync(ct);
                using FileStream target = File.Create(tmp);
                using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    total += read;
                    // Checked before hashing or writing, so no more than one buffer beyond the cap
                    // ever reaches disk.
                    if (total > MaxSize) throw new InvalidDataException("Update too large");
                    sha.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    if (length > 0) progress.Report((double)total / length);
                }
                // The digest is taken over exactly the bytes written to the temp file, so the
                // checked bytes are the ones installed.
                string hash = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                if (!string.Equals(hash, update.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Update failed its checksum");
                // The signature covers the digest itself, so a signature we accepted stays good even if the
                // file is served from somewhere else later.
                if (string.IsNullOrEmpty(update.Signature)
                    || !Signature.Verify(Signature.UpdatePayload(update.Version.ToString(), update.Sha256), update.Signature))
                    throw new InvalidDataException("Update is not signed by BeldeMex");
            }

            // A new file is created without the execute bit off Windows; it takes the running one's mode.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, File.GetUnixFileMode(exe));
            // Only one backup is kept; a leftover from the previous update is dropped first.
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old); // the target can be replaced while we still run — we move, not overwrite
            File.Move(tmp, exe);
        }
        catch when (File.Exists(tmp))
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }

        Log.Write("Updated launcher to " + update.Version + ", restarting");
        // The shell is used only for .exe paths, matching how the launcher itself was started on
        // Windows.
        Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = exe.EndsWith(".exe") });
        // Exits at once so the new process is the only launcher left running.
        Environment.Exit(0);
    }

    /// <summary>
    /// Components that are not given read as -1, so "1.11.2" and "1.11.2.0" would not compare as the same release
    /// without this.
    /// </summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    private sealed record Manifest(string Version, string Url, string? Sha256, string? Notes, string? Sig);
}
