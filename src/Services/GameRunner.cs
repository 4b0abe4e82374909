/*
 * Installs the modpack's Minecraft with NeoForge through CmlLib and builds the launch process with
 * authlib-injector pointed at Ely.by. PrepareAsync runs InstallAsync, extracts the embedded agent
 * jar, and then builds a Process from the session, RAM and server settings. InstallAsync reads the
 * Minecraft and NeoForge versions from the pack's dependencies. It configures the NeoForgeMirror,
 * which is also the message handler of the launcher's HttpClient. It runs the NeoForge installer
 * only when that version's JSON is missing, then has the launcher check the game files. The
 * file-progress subscription is state shared across installs. IsGameRunning is separate and only
 * scans running Java processes.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installer.NeoForge;
using CmlLib.Core.Installer.NeoForge.Installers;
using CmlLib.Core.Installer.NeoForge.Versions;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;

namespace BeldeMex.Services;

public sealed class GameRunner
{
    /// <summary>
    /// Configured per NeoForge version in InstallAsync, and every launcher download goes through
    /// it.
    /// </summary>
    private readonly NeoForgeMirror mirror;
    private readonly MinecraftLauncher launcher;
    private readonly string gameDirectory;
    /// <summary>
    /// Remembers the subscribed delegate so the next install can remove it; on the first call it is
    /// null and the removal does nothing.
    /// </summary>
    private EventHandler<InstallerProgressChangedEventArgs>? fileHandler;

    public GameRunner() : this(Paths.GameDir) { }

    /// <summary>Все пути игры строятся от переданной папки.</summary>
    public GameRunner(string gameDirectory)
    {
        this.gameDirectory = gameDirectory;
        mirror = new NeoForgeMirror(Path.Combine(gameDirectory, ".launcher"));
        // This 10-minute timeout applies to each HTTP request the launcher makes.
        launcher = new MinecraftLauncher(MinecraftLauncherParameters.CreateDefault(new MinecraftPath(gameDirectory), new HttpClient(mirror)
        {
            Timeout = TimeSpan.FromMinutes(10),
        }));
    }

    /// <summary>Всё, что долго и без пользователя: проверка + докачка + установка NeoForge. Процесса игры ещё нет.</summary>
    public async Task<Process> PrepareAsync(
        MrIndex pack, ElySession session, int ramMb, LauncherConfig cfg,
        IProgress<Progress> progress, CancellationToken ct)
    {
        // Returns the version id to launch; for example, neoforge 21.1.77 gives
        // "neoforge-21.1.77".
        string version = await InstallAsync(pack, progress, ct);
        string agent = ExtractAuthlib();
        (string serverIp, int serverPort) = cfg.ParseServer();

        progress.Report(new Progress("Подготовка запуска…", 1.0));
        // The minimum RAM is capped at the maximum: 4096 MB gives a 2048 MB minimum, while 1024 MB
        // gives 1024 for both.
        var option = new MLaunchOption
        {
            Session = new MSession(session.Username, session.AccessToken, session.Uuid),
            MaximumRamMb = ramMb,
            MinimumRamMb = Math.Min(2048, ramMb),
            ServerIp = string.IsNullOrEmpty(serverIp) ? null : serverIp,
            ServerPort = serverPort,
            // authlib-injector подключается как javaagent с сервером авторизации ely.by.
            ExtraJvmArguments = [new MArgument("-javaagent:" + agent + "=ely.by")],
        };
        // The caller receives the built Process and is responsible for starting it.
        return await launcher.BuildProcessAsync(version, option);
    }

    public async Task<string> InstallAsync(MrIndex pack, IProgress<Progress> progress, CancellationToken ct = default)
    {
        // A missing key throws before any network call or download.
        string mcVersion = pack.Dependencies.GetValueOrDefault("minecraft")
            ?? throw new InvalidDataException("В сборке не указана версия Minecraft");
        string neoForgeVersion = pack.Dependencies.GetValueOrDefault("neoforge")
            ?? throw new InvalidDataException("Сборка не на NeoForge");

        // The guard stops a division by zero: 0 total tasks reports 0, and 3 of 12 reports 0.25.
        IProgress<InstallerProgressChangedEventArgs> fileProgress = new Progress<InstallerProgressChangedEventArgs>(e =>
            progress.Report(new Progress("Minecraft: " + e.Name,
                e.TotalTasks == 0 ? 0 : (double)e.ProgressedTasks / e.TotalTasks)));
        // The previous call's handler is removed, so repeated installs on one GameRunner report
        // progress once, to this call's sink.
        launcher.FileProgressChanged -= fileHandler;
        fileHandler = (_, e) => fileProgress.Report(e);
        launcher.FileProgressChanged += fileHandler;

        // Must come before any installer or launcher download, so they use the mirror for this
        // version.
        await mirror.ConfigureAsync(neoForgeVersion, ct);

        string version = "neoforge-" + neoForgeVersion;
        // Only the version JSON is checked, so a partial install is caught by the file check
        // below, not by the installer.
        bool onDisk = File.Exists(Path.Combine(gameDirectory, "versions", version, version + ".json"));
        if (onDisk)
            Log.Write("NeoForge " + neoForgeVersion + " already installed, installer skipped");
        else
        {
            progress.Report(new Progress("Установка NeoForge " + neoForgeVersion + "…", 0));
            Log.Write("Installing NeoForge " + neoForgeVersion + " for Minecraft " + mcVersion);
            // Установка ограничена 10 минутами: зависшая загрузка не повесит запуск молча.
            using CancellationTokenSource installTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on the caller's token or after 10 minutes, whichever comes
            // first; this covers only the NeoForge installer.
            installTimeout.CancelAfter(TimeSpan.FromMinutes(10));
            // version is replaced by the id the installer reports.
            version = await new NeoForgeInstaller(launcher).Install(
                new NeoForgeVersion(mcVersion, neoForgeVersion),
                new NeoForgeInstallOptions
                {
                    SkipIfAlreadyInstalled = true,
                    FileProgress = fileProgress,
                    CancellationToken = installTimeout.Token,
                });
        }

        progress.Report(new Progress("Проверка файлов игры…", 0));
        Log.Write("Checking game files for " + version);
        // Runs in both branches with the caller's token only, so it has no 10-minute limit.
        await launcher.InstallAsync(version, ct);
        Log.Write("Game files OK");
        return version;
    }

    /// <summary>Игра из этой папки уже запущена: процесс java или javaw, чей исполняемый файл лежит в Paths.GameDir.</summary>
    public static bool IsGameRunning()
    {
        // The trailing separator keeps a sibling such as ".beldemex2" from matching the
        // ".beldemex" prefix.
        string root = Path.GetFullPath(Paths.GameDir) + Path.DirectorySeparatorChar;
        foreach (Process process in Process.GetProcessesByName("java").Concat(Process.GetProcessesByName("javaw")))
            using (process)
            {
                try
                {
                    // A null MainModule compares unequal to true, so it counts as not running.
                    if (process.MainModule?.FileName.StartsWith(root, StringComparison.OrdinalIgnoreCase) == true) return true;
                }
                // The process ended meanwhile or belongs to another user.
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            }
        // Also false when every Java process could not be inspected.
        return false;
    }

    /// <summary>Извлекает встроенный authlib-injector.jar в папку состояния лаунчера.</summary>
    private static string ExtractAuthlib()
    {
        // The jar always lives in the state folder and is rewritten only when its bytes differ
        // from the embedded copy.
        string target = Path.Combine(Paths.StateDir, "authlib-injector.jar");
        Directory.CreateDirectory(Paths.StateDir);
        using Stream res = typeof(GameRunner).Assembly.GetManifestResourceStream("authlib-injector.jar")!;
        // The whole resource is read into memory so it can be hashed and written.
        byte[] bytes = new byte[res.Length];
        res.ReadExactly(bytes);
        // Файл уже совпадает со встроенным — не перезаписываем.
        if (File.Exists(target) && SHA256.HashData(File.ReadAllBytes(target)).SequenceEqual(SHA256.HashData(bytes)))
            return target;
        // Reached when the file is missing or its SHA-256 differs from the embedded jar.
        File.WriteAllBytes(target, bytes);
        return target;
    }
}
