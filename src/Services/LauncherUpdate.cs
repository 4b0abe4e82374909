namespace BeldeMex.Services;

/// <summary>Найденное обновление лаунчера.</summary>
public sealed record LauncherUpdate(System.Version Version, string Notes, string Url, string? Sha256, string? Signature);
