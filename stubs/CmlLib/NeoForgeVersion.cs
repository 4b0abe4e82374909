// Stand-in for CmlLib.Core.Installer.NeoForge's version type, which no registry here serves.
namespace CmlLib.Core.Installer.NeoForge.Versions;

public sealed class NeoForgeVersion(string minecraftVersion, string neoForgeVersion)
{
    public string MinecraftVersion { get; } = minecraftVersion;
    public string VersionName { get; } = neoForgeVersion;
}
