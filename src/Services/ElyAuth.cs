/*
 * Signs in to the Ely.by auth server and turns its JSON replies into an ElySession. LoginAsync
 * posts credentials, RefreshAsync posts the token pair, and ValidateAsync posts the access token,
 * all through the injected HttpClient under one base address. ReadSession maps a reply to a
 * session, or to an ElyAuthException whose NeedsTotp flag tells the caller to ask for a code and
 * log in again. Refresh and validate call ThrowIfUnavailable first, so an outage comes out as
 * HttpRequestException rather than null or false.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeldeMex.Services;

/// <summary>
/// Uuid and Username come from the reply's selectedProfile id and name; ClientToken is the value
/// the server returns.
/// </summary>
public sealed record ElySession(string AccessToken, string ClientToken, string Uuid, string Username);

public sealed class ElyAuthException(string message, bool needsTotp = false) : Exception(message)
{
    /// <summary>
    /// Set only when the server's error text mentions two factor; the caller then retries
    /// LoginAsync with a totp.
    /// </summary>
    public bool NeedsTotp { get; } = needsTotp;
}

public sealed class ElyAuth(HttpClient http)
{
    private const string Base = "https://authserver.ely.by/auth/";

    /// <summary>
    /// Login does not call ThrowIfUnavailable, so a 5xx or 429 here becomes an ElyAuthException
    /// carrying the server text or the status.
    /// </summary>
    public async Task<ElySession> LoginAsync(string login, string password, string? totp, string clientToken)
    {
        // Двухфакторка: код приписывается к паролю через двоеточие — это прямой ввод кода Google Authenticator.
        string pwd = string.IsNullOrWhiteSpace(totp) ? password : $"{password}:{totp.Trim()}";
        using HttpResponseMessage resp = await http.PostAsJsonAsync(Base + "authenticate", new
        {
            username = login,
            password = pwd,
            clientToken,
            requestUser = true,
        });
        return await ReadSession(resp);
    }

    /// <summary>
    /// Null means the server rejected the tokens; a success reply can still throw from ReadSession
    /// if the account has no profile.
    /// </summary>
    public async Task<ElySession?> RefreshAsync(string accessToken, string clientToken, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await http.PostAsJsonAsync(Base + "refresh", new { accessToken, clientToken, requestUser = true }, ct);
        // Must run before the success check, or an outage would return null.
        ThrowIfUnavailable(resp);
        return resp.IsSuccessStatusCode ? await ReadSession(resp) : null;
    }

    public async Task<bool> ValidateAsync(string accessToken, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await http.PostAsJsonAsync(Base + "validate", new { accessToken }, ct);
        ThrowIfUnavailable(resp);
        // Any 2xx counts as valid; any other 4xx except 429 returns false.
        return resp.IsSuccessStatusCode;
    }

    /// <summary>Ely.by лежит (5xx / 429): сессию нельзя признать мёртвой — вызывающий оставит её как есть.</summary>
    private static void ThrowIfUnavailable(HttpResponseMessage resp)
    {
        if ((int)resp.StatusCode >= 500 || resp.StatusCode == HttpStatusCode.TooManyRequests)
            throw new HttpRequestException($"Ely.by HTTP {resp.StatusCode}", null, resp.StatusCode);
    }

    private static async Task<ElySession> ReadSession(HttpResponseMessage resp)
    {
        if (!resp.IsSuccessStatusCode)
        {
            // The error body is read as JSON before the message is chosen; if it has no
            // errorMessage or is not JSON at all, the HTTP status becomes the message.
            ErrorDto? err;
            try { err = await resp.Content.ReadFromJsonAsync<ErrorDto>(); }
            catch (JsonException) { err = null; }
            string msg = err?.ErrorMessage ?? $"HTTP {resp.StatusCode}";
            // Checked before the credentials case, so a message containing both phrases asks for a
            // code.
            if (msg.Contains("two factor", StringComparison.OrdinalIgnoreCase))
                throw new ElyAuthException("Введите код двухфакторной аутентификации", needsTotp: true);
            if (msg.Contains("Invalid credentials", StringComparison.OrdinalIgnoreCase))
                throw new ElyAuthException("Неверный логин или пароль");
            throw new ElyAuthException(msg);
        }
        // A success reply with a null JSON body throws instead of returning a session.
        AuthDto dto = await resp.Content.ReadFromJsonAsync<AuthDto>() ?? throw new ElyAuthException("Пустой ответ Ely.by");
        if (dto.SelectedProfile is null)
            throw new ElyAuthException("У аккаунта нет игрового профиля");
        // The profile id is passed through unchanged as the session's Uuid.
        return new ElySession(dto.AccessToken, dto.ClientToken, dto.SelectedProfile.Id, dto.SelectedProfile.Name);
    }

    /// <summary>
    /// These records only map the reply's JSON names; unknown fields are ignored.
    /// </summary>
    private sealed record ErrorDto([property: JsonPropertyName("errorMessage")] string? ErrorMessage);
    private sealed record ProfileDto([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("name")] string Name);
    private sealed record AuthDto(
        [property: JsonPropertyName("accessToken")] string AccessToken,
        [property: JsonPropertyName("clientToken")] string ClientToken,
        [property: JsonPropertyName("selectedProfile")] ProfileDto? SelectedProfile);
}
