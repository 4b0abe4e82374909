// Stand-in for CmlLib.Core's launch options, which no registry here serves.
using CmlLib.Core.Auth;

namespace CmlLib.Core.ProcessBuilder;

public sealed class MLaunchOption
{
    public MSession? Session { get; set; }
    public int MaximumRamMb { get; set; }
    public int MinimumRamMb { get; set; }
    public string? ServerIp { get; set; }
    public int ServerPort { get; set; }
    public IEnumerable<MArgument>? ExtraJvmArguments { get; set; }
}

public sealed class MArgument(string value)
{
    public string Value { get; } = value;
}
