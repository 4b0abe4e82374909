using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BeldeMex.Services;

/// <summary>
/// Known NeoForge installer downloads are answered from the signed BeldeMex mirror,
/// while the installer keeps requesting the upstream URLs. Every mirrored file is checked
/// against the signed manifest before the NeoForge installer reads it; requests to the
/// Forge/NeoForge Maven that the manifest does not list fail.
/// </summary>
public sealed class NeoForgeMirror : DelegatingHandler
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed record Entry(string Path, string Sha256, long Size);
    private sealed record Manifest(string Version, Dictionary<string, Entry> Files);

    private Manifest? manifest;
    private string mirrorBase = "";
    private readonly string cacheDirectory;

    public NeoForgeMirror(string? stateDirectory = null) : base(new HttpClientHandler())
    {
        cacheDirectory = Path.Combine(stateDirectory ?? Paths.StateDir, "neoforge-mirror");
    }

    public async Task ConfigureAsync(string version, CancellationToken ct)
    {
        // A repeat call for the already loaded version skips the network and the signature check.
        if (manifest?.Version == version) return;
        if (string.IsNullOrEmpty(version) || !System.Text.RegularExpressions.Regex.IsMatch(version, @"\A[0-9]+\.[0-9]+\.[0-9]+(?:-beta)?\z"))
            throw new InvalidDataException("Недопустимая версия NeoForge");

        string root = "https://launcher.example/mirror/neoforge/" + version + "/";
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60), MaxResponseContentBufferSize = 1 << 20 };
        string cache = Path.Combine(cacheDirectory, version);
        byte[] data;
        string sig;
        try
        {
            // The manifest and its signature come from the same mirror version folder; both must
            // succeed before any cached copy is ignored.
            data = await http.GetByteArrayAsync(root + "manifest.json", ct);
            sig = await http.GetStringAsync(root + "manifest.json.sig", ct);
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Без сети используется ранее сохранённый подписанный манифест;
            // его подпись проверяется так же, как у свежезагруженного.
            if (!File.Exists(cache + ".json") || !File.Exists(cache + ".sig")) throw;
            // The cached pair is re-verified below exactly like a fresh download, so a tampered
            // cache fails the signature check.
            data = await File.ReadAllBytesAsync(cache + ".json", ct);
            sig = await File.ReadAllTextAsync(cache + ".sig", ct);
            Log.Write("NeoForge mirror: using cached signed manifest");
        }
        if (!Signature.Verify(data, sig, Signature.PublicKey))
            throw new InvalidDataException("Не удалось проверить подпись зеркала NeoForge");
        var parsed = JsonSerializer.Deserialize<Manifest>(data, JsonOptions);
        // The signed version must equal the requested one, which stops a validly signed manifest
        // for another version being replayed here.
        if (parsed?.Version != version || parsed.Files == null || parsed.Files.Count == 0)
            throw new InvalidDataException("Неверный список файлов зеркала NeoForge");
        foreach (var (url, entry) in parsed.Files)
        {
            // Each key is the upstream URL the installer asks for, and its mirror path must be
            // host plus path of that URL, e.g. "maven.neoforged.net/a/b.jar".
            if (!Uri.TryCreate(url, UriKind.Absolute, out var source) || source.Scheme != "https"
                || entry.Path != source.Host + source.AbsolutePath || entry.Path.Contains("..")
                || entry.Path.Contains('\\') || entry.Size <= 0 || entry.Size > 128L << 20 || entry.Sha256?.Length != 64)
                throw new InvalidDataException("Неверная запись зеркала NeoForge");
        }
        // The signed copy is persisted only after the complete manifest validates, so a later offline
        // launch can reuse it.
        // Кэш необязателен: ошибка записи (например, нет прав доступа) не должна прерывать
        // установку NeoForge.
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            await File.WriteAllBytesAsync(cache + ".json", data, ct);
            await File.WriteAllTextAsync(cache + ".sig", sig, ct);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error("mirror cache", e);
        }

        // These are assigned only after signature, parse and entry checks all pass, so a failed
        // configure leaves the previous manifest active.
        mirrorBase = root;
        manifest = parsed;
        Log.Write($"NeoForge mirror {version}: {parsed.Files.Count} signed files");
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string url = request.RequestUri!.AbsoluteUri;
        if (manifest != null && manifest.Files.TryGetValue(url, out var entry))
        {
            // Only the request target changes; the installer still sees its upstream URL as the
            // request it made.
            request.RequestUri = new Uri(mirrorBase + entry.Path);
            var response = await base.SendAsync(request, ct);
            try
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                // The size is at most 128 MiB per manifest validation, so the int cast cannot
                // overflow.
                using var copy = new MemoryStream((int)entry.Size);
                var chunk = new byte[81920]; int read;
                // A static mirror should never grow past the signed size, but enforce it while
                // streaming so one corrupted file cannot exhaust memory before hash validation.
                while ((read = await source.ReadAsync(chunk, ct)) > 0)
                {
                    // Checked before writing, so at most the signed size is ever buffered even if
                    // the mirror streams more.
                    if (copy.Length + read > entry.Size) throw new InvalidDataException("Превышен размер файла зеркала NeoForge");
                    copy.Write(chunk, 0, read);
                }
                var data = copy.ToArray();
                // A shorter body passes the streaming check, so the final length is compared again
                // alongside the hash.
                if (data.Length != entry.Size
                    || !Convert.ToHexString(SHA256.HashData(data)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Повреждён файл зеркала NeoForge: " + entry.Path);
                var replacement = new ByteArrayContent(data);
                // Original content headers are carried over so the installer sees the same content
                // type and length metadata.
                foreach (var h in response.Content.Headers) replacement.Headers.TryAddWithoutValidation(h.Key, h.Value);
                response.Content.Dispose();
                response.Content = replacement;
                return response;
            }
            catch { response.Dispose(); throw; }
        }

        // The Forge/NeoForge Maven may only come through the signed BeldeMex mirror.
        // A miss must fail closed.
        if (request.RequestUri.Host is "maven.neoforged.net" or "maven.minecraftforge.net")
            throw new InvalidDataException("Файл NeoForge отсутствует на зеркале SAMPLE SERVER. Обновите лаунчер или сообщите администратору.");
        // Requests to other hosts pass through unchanged, even while no manifest is configured.
        return await base.SendAsync(request, ct);
    }
}
