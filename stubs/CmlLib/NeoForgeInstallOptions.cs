// Stand-in for CmlLib.Core.Installer.NeoForge's install options, which no registry here serves.
using CmlLib.Core.Installers;

namespace CmlLib.Core.Installer.NeoForge.Installers;

public sealed class NeoForgeInstallOptions
{
    public bool SkipIfAlreadyInstalled { get; set; }
    public IProgress<InstallerProgressChangedEventArgs>? FileProgress { get; set; }
    public CancellationToken CancellationToken { get; set; }
}
