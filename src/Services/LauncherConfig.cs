using System.Text.Json;

namespace BeldeMex.Services;

/// <summary>
/// Настройки лаунчера.
/// </summary>
public sealed class LauncherConfig
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    private static string FilePath => Path.Combine(Paths.StateDir, "launcher.json");

    /// <summary>
    /// Читает launcher.json; без файла записывает туда настройки по умолчанию, чтобы их было видно и можно было
    /// править; нечитаемый файл даёт настройки по умолчанию.
    /// </summary>
    public static LauncherConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(FilePath), Json) ?? new();
            var config = new LauncherConfig();
            Directory.CreateDirectory(Paths.StateDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(config, Json));
            return config;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Error("launcher.json", e);
            return new();
        }
    }


    /// <summary>"host[:port]" адрес сервера сборки; по умолчанию порт 25565.</summary>
    public string Server { get; set; } = "modpack.example:25565";

    public (string Host, int Port) ParseServer()
    {
        // Splitting at most once keeps everything after the first ':' as the port text, so "a:1:2"
        // fails the port parse and falls back to 25565.
        var parts = Server.Split(':', 2);
        // The port must be a number from 1 to 65535; otherwise 25565 is used, so "host:abc" gives
        // (host, 25565).
        var port = parts.Length == 2 && int.TryParse(parts[1], out var p) && p is > 0 and < 65536
            ? p : 25565;
        return (parts[0].Trim(), port);
    }

    /// <summary>Manifest обновлений.</summary>
    public string UpdateUrl { get; set; } = "https://modpack.example/launcher/update.json";

    /// <summary>
    /// Проект на Modrinth (slug или id).
    /// </summary>
    public string ModrinthProject { get; set; } = "";

    /// <summary>Свежий pack.mrpack для полной (пере)установки.</summary>
    public string PackUrl { get; set; } = "https://modpack.example/pack/pack.mrpack";
}
