/*
 * Downloads a JSON release log over HTTPS with size and time limits, turns it into ReleaseNote
 * records, and keeps the raw bytes as a cache file on disk. FetchAsync streams the body, calls
 * Parse, and writes the cache only after parsing succeeds, so bytes that fail to parse never
 * replace a good cache. ReadCache sends the cached file through the same Parse and returns an
 * empty list for any expected failure. Errors from FetchAsync reach the caller, which can then
 * fall back to ReadCache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BeldeMex.Services;

/// <summary>
/// Одна запись журнала обновлений. Component = "pack" | "launcher" | "server"
/// (прочие значения отображаются как «Обновление»).
/// </summary>
public sealed record ReleaseNote(
    string Component,
    string Version,
    DateTime Date,
    string[] Changes)
{
    /// <summary>Подпись компонента для отображения.</summary>
    public string Label => Component switch
    {
        "pack" => "Сборка",
        "launcher" => "Лаунчер",
        "server" => "Сервер",
        _ => "Обновление",
    };

    /// <summary>Заголовок записи, напр. "Сборка 1.6.0 · 08.01.2026".</summary>
    public string Heading => $"{Label} {Version} · {Date:dd.MM.yyyy}";
}

/// <summary>
/// Загрузка и локальный кэш журнала обновлений:
/// HTTPS-only, ≤1 МиБ, таймаут 10 c, ≤200 записей → отображаем 50 последних.
/// Сетевая ошибка не фатальна — показываем кэш.
/// </summary>
public static class Changelog
{
    /// <summary>Конечная точка журнала.</summary>
    public const string Url = "https://updates.example/changelog.json";

    /// <summary>Верхняя граница размера ответа/кэша, байт.</summary>
    public const int MaxBytes = 1_048_576;

    private static string CachePath => Path.Combine(Paths.StateDir, "changelog-cache.json");

    /// <summary>
    /// Парсит байты ответа/кэша. Лимит 1 МиБ, ≤200 записей. Журнал без
    /// годных записей считается ошибкой.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> Parse(byte[] bytes)
    {
        // Parse checks the size itself, because it may be given bytes from either the network or
        // the cache.
        if (bytes.Length > MaxBytes)
        {
            throw new InvalidDataException("Changelog too large");
        }
        // Malformed JSON, or nesting deeper than 16 levels, throws a JsonException.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
        // If the root is not an object, TryGetProperty throws InvalidOperationException, which is
        // why ReadCache catches that type too.
        if (!document.RootElement.TryGetProperty("releases", out var releases)
            || releases.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Missing releases");
        }
        var list = new List<ReleaseNote>();
        // The 200-item cap counts every array item, including the ones skipped below.
        foreach (var item in releases.EnumerateArray().Take(200))
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // A missing or non-string field reads as "". An empty component therefore falls back
            // to the generic label.
            string Read(string name) => item.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
            var component = Read("component");
            var version = Read("version");
            // A version must have between 1 and 80 characters.
            if (version.Length == 0 || version.Length > 80)
            {
                continue;
            }
            // Only the exact four-digit-year, two-digit-month, two-digit-day form with hyphens is
            // accepted, so a month written without its leading zero causes the entry to be
            // skipped.
            if (!DateTime.TryParseExact(Read("date"), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                continue;
            }
            if (!item.TryGetProperty("changes", out var changes)
                || changes.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            // Non-string entries and blank strings are dropped, and at most 30 lines are kept.
            // Each line is capped at 2000 characters plus an ellipsis, so a 2500-character line
            // becomes 2001 characters.
            var lines = changes.EnumerateArray()
                .Where(v => v.ValueKind == JsonValueKind.String)
                .Select(v => v.GetString()!.Trim())
                .Where(v => v.Length > 0)
                .Take(30)
                .Select(v => v.Length > 2000 ? v[..2000] + "…" : v)
                .ToArray();
            if (lines.Length == 0)
            {
                continue;
            }
            list.Add(new ReleaseNote(component, version, date, lines));
        }
        // A log with no usable entry is treated as a failure, so an empty result is never cached.
        if (list.Count == 0)
        {
            throw new InvalidDataException("Empty changelog");
        }
        // Entries are sorted newest first, and OrderByDescending is stable, so entries with the
        // same date keep their order from the file.
        return list.OrderByDescending(v => v.Date).Take(50).ToArray();
    }

    /// <summary>Кэш-fallback: последний удачный ответ на диске (≤1 МиБ).</summary>
    public static IReadOnlyList<ReleaseNote> ReadCache()
    {
        try
        {
            // The file size is checked before the file is read, so an oversized cache is never
            // loaded into memory.
            if (!File.Exists(CachePath) || new FileInfo(CachePath).Length > MaxBytes)
            {
                return Array.Empty<ReleaseNote>();
            }
            return Parse(File.ReadAllBytes(CachePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException or InvalidOperationException)
        {
            return Array.Empty<ReleaseNote>();
        }
    }

    /// <summary>
    /// Загружает журнал с раздаточного сервера. Исключения (сеть, таймаут,
    /// не-HTTPS после редиректов, >1 МиБ, битый JSON) пробрасываются как есть:
    /// вызывающий код показывает кэш.
    /// </summary>
    public static async Task<IReadOnlyList<ReleaseNote>> FetchAsync(HttpClient http, CancellationToken cancellation)
    {
        // The linked token cancels when either the caller cancels or 10 s pass, and that
        // cancellation reaches the caller as an exception.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var request = new HttpRequestMessage(HttpMethod.Get, Url);
        // промежуточный кэш не должен отдавать устаревший журнал
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // ResponseHeadersRead returns once the headers arrive, which lets the loop below enforce
        // the size limit while the body is still arriving.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // After redirects, RequestMessage holds the final URI, so a redirect to plain HTTP, or a
        // missing URI, is rejected.
        if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("HTTPS required"); // редирект не на HTTPS → отказ
        }
        // граница <= 1048576: курированный файл равный MaxBytes принимается
        if (response.Content.Headers.ContentLength is > MaxBytes)
        {
            throw new InvalidDataException("Changelog too large");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, timeout.Token)) > 0)
        {
            // The check runs before the write, so the buffer never grows past MaxBytes. For
            // example, 1,045,000 bytes held plus 8,192 more gives 1,053,192, which is over
            // 1,048,576, so the download throws.
            if (buffer.Length + read > MaxBytes)
            {
                throw new InvalidDataException("Changelog too large");
            }
            buffer.Write(chunk, 0, read);
        }
        var bytes = buffer.ToArray();
        var notes = Parse(bytes);
        try
        {
            Directory.CreateDirectory(Paths.StateDir);
            var target = CachePath;
            // A unique temporary name in the cache directory keeps concurrent fetches from
            // overwriting each other's partial files.
            var temporary = $"{target}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(temporary, bytes);
                // The move replaces the old cache in one step, so a reader sees either the old
                // file or the new one. After a successful move the temporary file no longer
                // exists, so the cleanup below only deletes it when the write or the move failed.
                File.Move(temporary, CachePath, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // нет записи на диск — журнал всё равно показываем целиком
        }
        // The parsed notes are returned even when the cache could not be written.
        return notes;
    }
}
