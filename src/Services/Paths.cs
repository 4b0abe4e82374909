namespace BeldeMex.Services;

public static class Paths
{
    /// <summary>
    /// Папка игры. VIBE_TEST_ROOT переопределяет её целиком для автоматических прогонов.
    /// </summary>
    public static readonly string GameDir =
        Environment.GetEnvironmentVariable("VIBE_TEST_ROOT")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".beldemex");
    /// <summary>
    /// StateDir lies inside GameDir, which is why SafePath must explicitly exclude it.
    /// </summary>
    public static readonly string StateDir = Path.Combine(GameDir, ".launcher");
}

public sealed record Progress(string Text, double Fraction);
