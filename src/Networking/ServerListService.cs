using System.Net.Http.Json;
using System.Text.Json;

namespace GClient.Networking;

/// <summary>One server the lister offers; <see cref="Ip"/> may also be a host name.</summary>
public sealed record ServerEntry(string Name, string Ip, int Port, int Players);

public sealed record ServerListResult(
    bool Success,
    string Error,
    IReadOnlyList<ServerEntry>? Servers = null);

/// <summary>
/// HTTP call to the server lister.
/// </summary>
public sealed class ServerListService
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public ServerListService(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>The listed servers; never throws, a failure is a result carrying the message to show.</summary>
    public async Task<ServerListResult> GetServersAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.GetAsync(_baseUrl + "/api/servers", ct);
            if (!response.IsSuccessStatusCode)
            {
                // An {"error": "..."} body supplies the message; anything else shows the status.
                string? error = null;
                try
                {
                    using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                    if (body.RootElement.ValueKind == JsonValueKind.Object
                        && body.RootElement.TryGetProperty("error", out var e))
                        error = e.GetString();
                }
                catch (JsonException)
                {
                }
                return new ServerListResult(false,
                    error is { Length: > 0 } ? error : $"Server list error ({(int)response.StatusCode}).");
            }

            // Web defaults match the lister's camelCase names to the entry's properties.
            var servers = await response.Content.ReadFromJsonAsync<List<ServerEntry>>(
                JsonSerializerOptions.Web, ct);
            return new ServerListResult(true, "", servers ?? []);
        }
        catch (Exception ex)
        {
            return new ServerListResult(false,
                $"Server list unreachable at {_baseUrl} " +
                $"({(ex is TaskCanceledException ? "timed out" : ex.Message)})");
        }
    }
}
