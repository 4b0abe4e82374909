namespace BeldeMex.Services;

/// <summary>Найденное обновление лаунчера.</summary>
public sealed record LauncherUpdate(System.Version Version, Uri Url, string Sha256, string Notes);
