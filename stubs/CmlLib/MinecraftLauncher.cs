// Stand-in for CmlLib.Core (MinecraftPath, MinecraftLauncherParameters, MinecraftLauncher), which no
// registry here serves. It downloads no Minecraft: InstallAsync checks that the version's json is
// installed and BuildProcessAsync builds, without starting it, the java command line GameRunner runs.
using System.Diagnostics;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core;

public sealed class MinecraftPath(string basePath)
{
    public string BasePath { get; } = basePath;

    internal string VersionJson(string version) => Path.Combine(BasePath, "versions", version, version + ".json");
}

public sealed class MinecraftLauncherParameters
{
    internal MinecraftPath MinecraftPath { get; private init; } = null!;
    internal HttpClient HttpClient { get; private init; } = null!;

    public static MinecraftLauncherParameters CreateDefault(MinecraftPath path, HttpClient httpClient) =>
        new() { MinecraftPath = path, HttpClient = httpClient };
}

public sealed class MinecraftLauncher(MinecraftLauncherParameters parameters)
{
    public event EventHandler<InstallerProgressChangedEventArgs>? FileProgressChanged;

    internal MinecraftLauncherParameters Parameters => parameters;

    public Task InstallAsync(string version, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        FileProgressChanged?.Invoke(this, new(version + ".json", 1, 0));
        string json = parameters.MinecraftPath.VersionJson(version);
        if (!File.Exists(json)) throw new FileNotFoundException("Version " + version + " is not installed", json);
        FileProgressChanged?.Invoke(this, new(version + ".json", 1, 1));
        return Task.CompletedTask;
    }

    public Task<Process> BuildProcessAsync(string version, MLaunchOption option)
    {
        string gameDir = parameters.MinecraftPath.BasePath;
        // Runs a bare java with only memory, extra JVM and game arguments. CmlLib's real builder
        // also adds the classpath and main class from the version json, which this stub never
        // reads.
        var start = new ProcessStartInfo("java") { WorkingDirectory = gameDir, UseShellExecute = false };
        var args = start.ArgumentList;
        args.Add($"-Xmx{option.MaximumRamMb}m");
        args.Add($"-Xms{option.MinimumRamMb}m");
        foreach (MArgument extra in option.ExtraJvmArguments ?? []) args.Add(extra.Value);
        foreach (string? arg in (string?[])["--version", version, "--gameDir", gameDir,
                     "--username", option.Session?.Username, "--uuid", option.Session?.UUID,
                     "--accessToken", option.Session?.AccessToken])
            args.Add(arg ?? "");
        if (option.ServerIp is not null)
        {
            args.Add("--server");
            args.Add(option.ServerIp);
            args.Add("--port");
            args.Add(option.ServerPort.ToString());
        }
        return Task.FromResult(new Process { StartInfo = start });
    }
}
