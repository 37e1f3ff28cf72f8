/*
 * Loads and saves client settings as JSON in a per-user application data folder. Load starts from
 * the defaults and replaces them with settings.json when that file reads. If release.json sits
 * beside the executable, Load marks the instance as a release build and then copies over the
 * writable properties named as keys in that file. Read and write failures are logged to the
 * console, which leaves the defaults or current values in place.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GClient;

/// <summary>
/// Persisted client settings (appdata settings.json). A release.json next to the executable marks a
/// release build and overrides every property it names.
/// </summary>
public sealed class ClientSettings
{
    /// <summary>
    /// The Create option makes the folder exist when the path is resolved, and DataDir is public so
    /// other code can place files under it.
    /// </summary>
    public static readonly string DataDir = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "GClient");
    private static readonly string FilePath = Path.Join(DataDir, "settings.json");
    private static readonly string ReleasePath = Path.Join(AppContext.BaseDirectory, "release.json");

    public string AuthUrl { get; set; } = "http://127.0.0.1:4000";
    public string ListerUrl { get; set; } = "http://127.0.0.1:4001";
    public string SocialUrl { get; set; } = "ws://127.0.0.1:4002/ws";
    public string UpdateUrl { get; set; } = "http://127.0.0.1:4003";
    public string LoginServerHost { get; set; } = "127.0.0.1";
    public int LoginServerPort { get; set; } = 14901;
    public List<string> LoginServerKeys { get; set; } = new();
    public string Email { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string Token { get; set; } = "";
    public string Nickname { get; set; } = "";

    [JsonIgnore]
    public bool IsRelease { get; private set; }

    public bool RememberMe { get; set; }

    /// <summary>
    /// Unix milliseconds. HasUsableSession requires it to exceed now plus 60000, so a token that
    /// expires in 30 seconds already counts as unusable.
    /// </summary>
    public long TokenExpiresAt { get; set; }

    /// <summary>True when a remembered token exists and is valid for at least another minute.</summary>
    [JsonIgnore]
    public bool HasUsableSession =>
        RememberMe && Token.Length > 0
        && TokenExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000L;

    /// <summary>
    /// Clears only the token fields. RememberMe and the account names stay, and Save must be called
    /// to persist the change.
    /// </summary>
    public void ClearSession()
    {
        Token = "";
        TokenExpiresAt = 0L;
    }

    public static ClientSettings Load()
    {
        var settings = new ClientSettings();
        try
        {
            // A file holding JSON null deserializes to null, so the defaults are kept.
            if (File.Exists(FilePath))
                settings = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath)) ?? settings;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[settings] Could not read {FilePath}: {e.Message}");
        }

        if (File.Exists(ReleasePath))
        {
            settings.IsRelease = true;
            try
            {
                string json = File.ReadAllText(ReleasePath);
                var release = JsonSerializer.Deserialize<ClientSettings>(json);
                // The parsed node records which keys are actually present, which the deserialized
                // object cannot show. A file naming only AuthUrl replaces only AuthUrl.
                var present = JsonNode.Parse(json)?.AsObject();
                if (release != null && present != null)
                {
                    // Only the properties the release file actually names replace the user's values.
                    foreach (PropertyInfo property in typeof(ClientSettings).GetProperties())
                    {
                        // Computed properties without a setter, such as HasUsableSession, are
                        // skipped.
                        if (property.CanWrite && present.ContainsKey(property.Name))
                            property.SetValue(settings, property.GetValue(release));
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[settings] Could not read {ReleasePath}: {e.Message}");
            }
        }
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Save serializes the merged object, so any value taken from release.json is also
            // written into settings.json.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e)
        {
            Console.WriteLine($"[settings] Could not write {FilePath}: {e.Message}");
        }
    }
}
