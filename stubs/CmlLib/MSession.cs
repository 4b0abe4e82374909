// Stand-in for CmlLib.Core's game session, which no registry here serves.
namespace CmlLib.Core.Auth;

public sealed class MSession(string username, string accessToken, string uuid)
{
    public string Username { get; } = username;
    public string AccessToken { get; } = accessToken;
    public string UUID { get; } = uuid;
}
