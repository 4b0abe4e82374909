using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace BeldeMex.Services;

/// <summary>
/// The chosen RAM allocation (in MB) and level of graphics, the last-applied preset's name and pack version,
/// the account name, its UUID, and the access token encrypted with Windows DPAPI (bound to the user, so the
/// file alone is useless elsewhere). Persisted between launches.
/// </summary>
public sealed class UserSettings
{
    public int RamMb { get; set; }
    public string Graphics { get; set; } = "High";
    public string? AppliedPreset { get; set; }
    public string? AppliedPackVersion { get; set; }
    public string? Username { get; set; }
    public string? Uuid { get; set; }

    /// <summary>
    /// A new random id is made for each new instance; a value read from the file replaces it.
    /// </summary>
    public string ClientToken { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The access token encrypted with Windows DPAPI for the current user, as base64.
    /// </summary>
    public string? ProtectedToken { get; set; }

    /// <summary>
    /// Only the encrypted form is written to the file; the plain token is kept out of the JSON.
    /// </summary>
    [JsonIgnore]
    public string? AccessToken
    {
        get
        {
            if (ProtectedToken is null) return null;
            try
            {
                // Decrypting only works for the same Windows user who encrypted it.
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedToken), null,
                    DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch (CryptographicException) { return null; }  // different machine or user: signed out
            catch (FormatException) { return null; }         // a tampered file: signed out rather than a crash at launch
        }
        // Setting null clears the stored token; any other value is encrypted and stored as base64.
        set => ProtectedToken = value is null ? null : Convert.ToBase64String(
            ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), null,
                DataProtectionScope.CurrentUser));
    }

    static string FilePath => Path.Combine(Paths.StateDir, "settings.json");

    /// <summary>Reads settings.json; a missing or unreadable file gives new settings.</summary>
    public static UserSettings Load()
    {
        try { return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Paths.StateDir);
        // an interrupted write would leave a half-file that fails to parse next launch, silently resetting user defaults.
        var temp = FilePath + ".tmp";
        // The whole JSON goes to a temporary file first, so the settings file is never partly
        // written.
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, FilePath, overwrite: true); // Move replaces the settings only when the new file is whole.
    }

    /// <summary>Forgets the account and its token, then saves.</summary>
    public void SignOut()
    {
        // Clearing ProtectedToken also makes AccessToken null; ClientToken, RAM and graphics
        // choices stay.
        ProtectedToken = Uuid = Username = null;
        Save();
    }
}
