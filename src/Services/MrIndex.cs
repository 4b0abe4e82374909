/*
 * Positional record pairing a version id and name with its file list and string-to-string
 * dependency map.
 */
namespace BeldeMex.Services;

public sealed record MrIndex(string VersionId, string Name, List<MrFile> Files, Dictionary<string, string> Dependencies);
