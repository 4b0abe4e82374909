namespace BeldeMex.Services;

/// <summary>
/// Полный сброс: скриншоты в Изображения, затем очистка папки игры.
/// </summary>
public static partial class FullReset
{
    public const string DownloadPage = "https://beldemex.example/#start";

    /// <summary>Копирует скриншоты в «Изображения»; null — если копировать нечего.</summary>
    public static string? SaveScreenshots()
    {
        string shotDir = Path.Combine(Paths.GameDir, "screenshots");
        // An empty or missing screenshots folder creates no target folder and returns null.
        if (!Directory.Exists(shotDir) || !Directory.EnumerateFiles(shotDir).Any())
            return null;

        string target = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "VIBE MINECRAFT",
            "Скриншоты " + DateTime.Now.ToString("yyyy-MM-dd HH-mm"));
        Directory.CreateDirectory(target);
        foreach (string file in Directory.EnumerateFiles(shotDir))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        return target;
    }

    public static List<string> WipeGameDir()
    {
        // Сносит пользовательские данные — только наверняка %APPDATA%\.beldemex\, а не что-нибудь другое.
        string dir = Path.GetFullPath(Paths.GameDir);
        string root = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        // Only a folder named .beldemex directly inside the roaming AppData root passes; a nested
        // path or a renamed folder throws before anything is deleted.
        if (Path.GetFileName(dir) != ".beldemex"
            || !string.Equals(Path.GetDirectoryName(dir), root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Неожиданная папка игры: " + dir);
        return Wipe(dir);
    }

    /// <summary>
    /// Стирает корень полностью.
    /// </summary>
    public static List<string> Wipe(string root)
    {
        // Paths that could not be deleted are collected here rather than thrown, so a partial wipe
        // still returns a list for the caller to report.
        List<string> failed = [];
        if (Directory.Exists(root))
            DeleteTree(root, failed);
        return failed;
    }

    /// <summary>
    /// Deletes the folder and everything in it, read-only files too; a path that cannot be deleted goes to
    /// failed. A linked folder is unlinked, never emptied.
    /// </summary>
    private static void DeleteTree(string path, List<string> failed)
    {
        var dir = new DirectoryInfo(path);
        try
        {
            if (!dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                foreach (FileSystemInfo entry in dir.EnumerateFileSystemInfos())
                {
                    if (entry is DirectoryInfo) { DeleteTree(entry.FullName, failed); continue; }
                    try { entry.Attributes = FileAttributes.Normal; entry.Delete(); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { failed.Add(entry.FullName); }
                }
                dir.Attributes = FileAttributes.Normal;
            }
            dir.Delete();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { failed.Add(path); }
    }
}
