/*
 * Wraps the login and signup HTTP endpoints, posting JSON and turning every outcome into a result
 * record instead of throwing. Both calls read the response through ParseBodyAsync, then either
 * pull the success fields or hand the body to ErrorFrom for a message to show. Any exception,
 * including a timeout after the client's ten-second limit, becomes an unreachable message built by
 * Unreachable.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace GClient.Networking;

/// <summary>
/// Error is empty on success; on failure the other fields keep their defaults.
/// </summary>
public sealed record AuthLoginResult(
    bool Success,
    string Error,
    string Token = "",
    string AccountName = "",
    long ExpiresAt = 0);

public sealed record AuthSignupResult(
    bool Success,
    string Error,
    string AccountName = "");

/// <summary>
/// HTTP calls to the auth service.
/// </summary>
public sealed class AuthService
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public AuthService(string baseUrl)
    {
        // Trailing slashes are trimmed so appending '/api/login' never gives a double slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<AuthLoginResult> LoginAsync(
        string email,
        string password,
        CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(
                _baseUrl + "/api/login",
                new { email, password },
                ct);

            // The body is parsed before the status check so error responses can supply their own
            // message.
            using var body = await ParseBodyAsync(response, ct);
            if (!response.IsSuccessStatusCode)
            {
                return new AuthLoginResult(false, ErrorFrom(body, response));
            }

            // A success body without these properties throws, and the catch below turns that into
            // an unreachable result.
            var root = body!.RootElement;
            return new AuthLoginResult(
                true, "",
                root.GetProperty("token").GetString() ?? "",
                root.GetProperty("accountName").GetString() ?? "",
                root.GetProperty("expiresAt").GetInt64());
        }
        catch (Exception ex)
        {
            return new AuthLoginResult(false, Unreachable(ex));
        }
    }

    public async Task<AuthSignupResult> SignupAsync(
        string email,
        string accountName,
        string password,
        CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(
                _baseUrl + "/api/signup",
                new { email, accountName, password },
                ct);

            using var body = await ParseBodyAsync(response, ct);
            // Success reads only accountName; any failure status goes to ErrorFrom with the parsed
            // body, which may be null.
            return response.IsSuccessStatusCode
                ? new AuthSignupResult(
                    true, "",
                    body!.RootElement.GetProperty("accountName")
                        .GetString() ?? "")
                : new AuthSignupResult(false, ErrorFrom(body, response));
        }
        catch (Exception ex)
        {
            return new AuthSignupResult(false, Unreachable(ex));
        }
    }

    /// <summary>
    /// Returns null for bodies that are not valid JSON, such as an empty body or an HTML page, so
    /// ErrorFrom falls back to the status code.
    /// </summary>
    private static async Task<JsonDocument?> ParseBodyAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        try
        {
            var stream = await response.Content.ReadAsStreamAsync(ct);
            return await JsonDocument.ParseAsync(stream, default, ct);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ErrorFrom(
        JsonDocument? body,
        HttpResponseMessage response)
    {
        if (body is not null
            && body.RootElement.ValueKind == JsonValueKind.Object)
        {
            var root = body.RootElement;
            // A non-empty details array wins over error; its entries are joined one per line, so
            // ['too short', 'no digit'] becomes two lines.
            if (root.TryGetProperty("details", out var details)
                && details.ValueKind == JsonValueKind.Array
                && details.GetArrayLength() > 0)
            {
                var parts = new string[details.GetArrayLength()];
                for (var i = 0; i < parts.Length; i++)
                {
                    parts[i] = details[i].GetString() ?? "";
                }
                return string.Join("\n", parts);
            }
            if (root.TryGetProperty("error", out var error)
                && error.GetString() is { Length: > 0 } message)
            {
                return message;
            }
        }
        // Without a usable message, status 429 gets a retry hint and any other status shows its
        // numeric code, such as 'Login service error (500).'.
        return response.StatusCode == HttpStatusCode.TooManyRequests
            ? "Too many attempts. Please wait a minute and try again."
            : $"Login service error ({(int)response.StatusCode}).";
    }

    /// <summary>
    /// A timeout surfaces as TaskCanceledException and is shown as 'timed out' rather than its
    /// message.
    /// </summary>
    private string Unreachable(Exception ex)
        => $"Auth server unreachable at {_baseUrl} " +
            $"({(ex is TaskCanceledException ? "timed out" : ex.Message)})";
}
