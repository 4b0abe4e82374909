// Stand-in for CmlLib.Core's installer progress event, which no registry here serves.
namespace CmlLib.Core.Installers;

public sealed class InstallerProgressChangedEventArgs(string name, int totalTasks, int progressedTasks) : EventArgs
{
    public string Name { get; } = name;
    public int TotalTasks { get; } = totalTasks;
    public int ProgressedTasks { get; } = progressedTasks;
}
