/*
 * Shared fixtures for the tests: a per-run temporary game folder, a builder for .mrpack archives,
 * and a fake HTTP handler. A module initializer points VIBE_TEST_ROOT at a new temp path before
 * any test touches Paths. Game.Fresh resets that folder between tests, and Handler lets a test
 * serve fixed bytes per URL and record what was requested.
 */
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BeldeMex.Services;

// Every test shares the one game folder that Paths reads once per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeldeMex.Tests;

internal static class Game
{
    /// <summary>
    /// Module initializers run before other code in the assembly, so the variable is set before
    /// Paths first reads it, and the GUID keeps separate runs apart.
    /// </summary>
    [ModuleInitializer]
    internal static void PointAtTemp() => Environment.SetEnvironmentVariable("VIBE_TEST_ROOT",
        Path.Combine(Path.GetTempPath(), "beldemex-tests-" + Guid.NewGuid().ToString("N")));

    /// <summary>Empties the game folder and returns it.</summary>
    public static string Fresh()
    {
        if (Directory.Exists(Paths.GameDir)) Directory.Delete(Paths.GameDir, true);
        Directory.CreateDirectory(Paths.GameDir);
        return Paths.GameDir;
    }

    public static string File(string rel) => Path.Combine(Paths.GameDir, rel);

    public static void Write(string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File(rel))!);
        System.IO.File.WriteAllText(File(rel), text);
    }

    public static string Read(string rel) => System.IO.File.ReadAllText(File(rel));

    public static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

    /// <summary>A .mrpack: an index of downloads (path, content) and overrides (path, text).</summary>
    public static byte[] Pack(string versionId, (string Path, byte[] Data)[] files, params (string Path, string Text)[] overrides)
    {
        var index = new
        {
            versionId,
            name = "test",
            files = files.Select(f => new
            {
                path = f.Path,
                hashes = new { sha1 = Hex(SHA1.HashData(f.Data)), sha512 = Hex(SHA512.HashData(f.Data)) },
                env = new { client = "required", server = "required" },
                downloads = new[] { "https://cdn.modrinth.com/" + f.Path },
                fileSize = f.Data.Length,
            }),
            dependencies = new Dictionary<string, string> { ["minecraft"] = "1.21.1" },
        };
        var buffer = new MemoryStream();
        // ToArray runs only after the archive is disposed, because ZipArchive writes the central
        // directory on dispose.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            // modrinth.index.json is prepended so it is written before the overrides.
            foreach (var (path, text) in overrides.Prepend(("modrinth.index.json", JsonSerializer.Serialize(index))))
                using (var w = new StreamWriter(zip.CreateEntry(path).Open())) w.Write(text);
        }
        return buffer.ToArray();
    }
}

/// <summary>Answers each request with the function's response, and records the URLs asked for.</summary>
internal sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<string> Urls { get; } = [];

    public static HttpResponseMessage Ok(string json) => new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Ok(byte[] data) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(data) };

    public static HttpResponseMessage Status(HttpStatusCode code, string json = "{}") => new(code) { Content = new StringContent(json) };

    /// <summary>Serves each URL from the map; any other URL is a 404.</summary>
    public static Handler Serve(Dictionary<string, byte[]> files) =>
        new(r => files.TryGetValue(r.RequestUri!.AbsoluteUri, out var data) ? Ok(data) : Status(HttpStatusCode.NotFound));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Urls.Add(request.RequestUri!.AbsoluteUri);
        var response = answer(request);
        // Responses built by answer have no request attached, and setting it matches what a real
        // handler returns for callers that read RequestMessage.
        response.RequestMessage ??= request;
        return Task.FromResult(response);
    }
}
