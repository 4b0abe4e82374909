namespace BeldeMex.Services;

/// <summary>API самого лаунчера: /skins/{name} отдаёт текстуры игрока.</summary>
public static class LauncherApi
{
    public const string ApiBaseUrl = "https://launcher.example/api";
}
