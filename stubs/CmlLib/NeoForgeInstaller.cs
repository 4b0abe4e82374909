// Stand-in for CmlLib.Core.Installer.NeoForge's installer, which no registry here serves. It runs no
// installer: it fetches the NeoForge installer jar from the NeoForge Maven through the launcher's
// HttpClient and writes the version's json under the game folder.
using System.Text.Json;
using CmlLib.Core.Installer.NeoForge.Installers;
using CmlLib.Core.Installer.NeoForge.Versions;

namespace CmlLib.Core.Installer.NeoForge;

public sealed class NeoForgeInstaller(MinecraftLauncher launcher)
{
    public async Task<string> Install(NeoForgeVersion version, NeoForgeInstallOptions options)
    {
        string v = version.VersionName, name = "neoforge-" + v;
        string json = launcher.Parameters.MinecraftPath.VersionJson(name);
        if (options.SkipIfAlreadyInstalled && File.Exists(json)) return name;
        string jar = $"neoforge-{v}-installer.jar";
        options.FileProgress?.Report(new(jar, 2, 0));
        byte[] installer = await launcher.Parameters.HttpClient.GetByteArrayAsync(
            $"https://maven.neoforged.net/releases/net/neoforged/neoforge/{v}/{jar}", options.CancellationToken);
        options.FileProgress?.Report(new(jar, 2, 1));
        string dir = Path.GetDirectoryName(json)!;
        Directory.CreateDirectory(dir);
        await File.WriteAllBytesAsync(Path.Combine(dir, jar), installer, options.CancellationToken);
        await File.WriteAllTextAsync(json, JsonSerializer.Serialize(new { id = name, inheritsFrom = version.MinecraftVersion }),
            options.CancellationToken);
        options.FileProgress?.Report(new(name + ".json", 2, 2));
        return name;
    }
}
