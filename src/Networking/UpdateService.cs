using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace GClient.Networking;

/// <summary>
/// What the update service offers for this client's runtime: the package's address (relative to
/// the update URL), its SHA-256 in hex and its size in bytes.
/// </summary>
public sealed record UpdateManifest(string Version, bool Required, string Url, string Sha256, long Size);

/// <summary>The outcome of one check; <see cref="Manifest"/> is set whenever an update is offered.</summary>
public sealed record UpdateCheckResult(bool Required, bool Available, UpdateManifest? Manifest);

/// <summary>
/// HTTP calls to the update service, and the swap that installs a downloaded build.
/// </summary>
public sealed class UpdateService
{
    /// <summary>The running build's version, from its assembly.</summary>
    public static readonly string CurrentVersion =
        typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The runtime identifier the service picks a package for, e.g. linux-x64.</summary>
    public static readonly string Rid = RuntimeInformation.RuntimeIdentifier;

    private static readonly string StagingDir = Path.Join(Path.GetTempPath(), "GClient-update");

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private bool _protocolRejected;

    public bool Enabled { get; }

    /// <summary>The latest check's result; null until a check has finished.</summary>
    public UpdateCheckResult? LastResult { get; private set; }

    public UpdateService(string baseUrl, bool enabled)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        Enabled = enabled;
        // The timeout covers a whole download, so it is generous; the check has its own.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// Asks for the manifest of this runtime. Only a newer version is offered; a failed check
    /// offers nothing and never throws.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var result = new UpdateCheckResult(false, false, null);
        // The login screen waits on the check, so it gets a short timeout of its own.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            var manifest = await _http.GetFromJsonAsync<UpdateManifest>(
                $"{_baseUrl}/api/manifest?rid={Uri.EscapeDataString(Rid)}&version={Uri.EscapeDataString(CurrentVersion)}",
                JsonSerializerOptions.Web, timeout.Token);
            if (manifest is not null
                && Version.TryParse(manifest.Version, out var offered)
                && offered > Version.Parse(CurrentVersion))
            {
                // Once a server refused this client's protocol, any newer version is required.
                result = new UpdateCheckResult(manifest.Required || _protocolRejected, true, manifest);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[update] Check failed at {_baseUrl} " +
                $"({(ex is TaskCanceledException ? "timed out" : ex.Message)})");
        }
        LastResult = result;
        return result;
    }

    /// <summary>
    /// Downloads the package, reporting progress from 0 to 1, checks its SHA-256 and unpacks it
    /// into a staging folder. Returns that folder, or the error to show; never throws.
    /// </summary>
    public async Task<(string? Staged, string? Error)> DownloadAsync(
        UpdateManifest manifest,
        Action<double> progress,
        CancellationToken ct = default)
    {
        var zip = Path.Join(StagingDir, "package.zip");
        var staged = Path.Join(StagingDir, manifest.Version);
        try
        {
            Directory.CreateDirectory(StagingDir);
            using var response = await _http.GetAsync(
                new Uri(new Uri(_baseUrl + "/"), manifest.Url), HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                return (null, $"Update download failed ({(int)response.StatusCode}).");

            var total = manifest.Size > 0 ? manifest.Size : response.Content.Headers.ContentLength ?? 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var file = File.Create(zip))
            await using (var body = await response.Content.ReadAsStreamAsync(ct))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                progress(0);
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    if (total > 0)
                        progress(Math.Min(1.0, (double)done / total));
                }
            }
            progress(1);

            // Nothing is unpacked unless the package is exactly the one the manifest names.
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                return (null, "The downloaded update is corrupted (checksum mismatch). Please try again.");

            if (Directory.Exists(staged))
                Directory.Delete(staged, true);
            ZipFile.ExtractToDirectory(zip, staged);
            return (staged, null);
        }
        catch (Exception ex)
        {
            return (null, $"Update download failed " +
                $"({(ex is TaskCanceledException ? "timed out" : ex.Message)})");
        }
        finally
        {
            try { File.Delete(zip); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Starts a script that waits for this process to exit, copies the staged build over the
    /// files next to the executable and starts the client again. False, with the error to show,
    /// when it cannot be started.
    /// </summary>
    public bool StartSwap(string staged, out string? error)
    {
        try
        {
            var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var exe = Environment.ProcessPath!;
            // Under the dotnet host the client is restarted through its entry assembly.
            var args = Path.GetFileNameWithoutExtension(exe) == "dotnet"
                ? $" \"{Assembly.GetEntryAssembly()!.Location}\""
                : "";
            var pid = Environment.ProcessId;
            var windows = OperatingSystem.IsWindows();
            var script = Path.Join(StagingDir, windows ? "swap.cmd" : "swap.sh");
            // The client restarts even when the copy fails, so a failed swap leaves the old build
            // running and offering the update again.
            File.WriteAllText(script, windows
                ? $"""
                   @echo off
                   :wait
                   tasklist /FI "PID eq {pid}" | find "{pid}" >nul && (timeout /t 1 >nul & goto wait)
                   robocopy "{staged}" "{dir}" /E >nul
                   start "" "{exe}"{args}
                   """
                : $"""
                   while kill -0 {pid} 2>/dev/null; do sleep 0.2; done
                   cp -R "{staged}"/. "{dir}"/ && rm -rf "{staged}"
                   exec "{exe}"{args}
                   """);
            var start = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh") { UseShellExecute = false };
            if (windows)
                start.ArgumentList.Add("/c");
            start.ArgumentList.Add(script);
            Process.Start(start);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = "Could not start the update: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A server refused this client's protocol as too old: the next login screen shows the client
    /// as out of date, from the last check when it offered a version or else from a new one.
    /// </summary>
    public void MarkProtocolRejected()
    {
        _protocolRejected = true;
        LastResult = LastResult?.Manifest is { } manifest ? new UpdateCheckResult(true, true, manifest) : null;
    }
}
