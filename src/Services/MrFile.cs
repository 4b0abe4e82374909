namespace BeldeMex.Services;

/// <summary>
/// Запись файла из манифеста внутри pack.mrpack.
/// </summary>
public sealed record MrFile(
    string Path, MrHashes Hashes, MrEnv Env,
    List<string> Downloads, long FileSize);

/// <summary>
/// Both digests are taken from the pack manifest for checking downloaded files.
/// </summary>
public sealed record MrHashes(string Sha1, string Sha512);
public sealed record MrEnv(string Client, string Server);
