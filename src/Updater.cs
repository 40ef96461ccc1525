/*
 * Checks a JSON manifest for a newer release and downloads its installer, checking size and
 * SHA-256 before returning the file path. CheckAsync fetches and validates the manifest. It
 * returns null when the published version is not newer than the running assembly, or else an
 * UpdateInfo holding the installer link and a digest prefixed with "sha256:".
 * DownloadInstallerAsync takes that record, strips the prefix and verifies the downloaded file
 * against the digest. Both methods use static clients whose User-Agent is set once in the static
 * constructor.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace InvoiceGoReceiver;

internal static class UpdateChecker
{
    private const string ManifestUrl = "https://downloads.example/download/windows/latest.json";
    public const string ReleasesPage = "https://downloads.example/";
    /// <summary>
    /// 400 MiB, or 419,430,400 bytes, checked against both the declared Content-Length and the
    /// bytes actually streamed.
    /// </summary>
    private const long MaxInstallerBytes = 400L * 1024 * 1024;

    /// <summary>
    /// Separate clients let the small manifest request time out after 25 seconds while an installer
    /// download may run for up to ten minutes.
    /// </summary>
    private static readonly HttpClient ManifestClient = new() { Timeout = TimeSpan.FromSeconds(25) };
    private static readonly HttpClient DownloadClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    static UpdateChecker()
    {
        ManifestClient.DefaultRequestHeaders.UserAgent.ParseAdd("InvoiceGoReceiver-Windows/3.0");
        DownloadClient.DefaultRequestHeaders.UserAgent.ParseAdd("InvoiceGoReceiver-Windows/3.0");
    }

    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        // Asks caches not to serve a stored copy, so a newly published manifest is seen.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await ManifestClient.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The header check rejects oversized metadata before reading; the check after reading
        // covers responses with no declared length, though it counts characters rather than bytes.
        if (response.Content.Headers.ContentLength is { } declaredLength && declaredLength > 32 * 1024)
        {
            throw new InvalidDataException("Update metadata is too large.");
        }
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (body.Length > 32 * 1024)
        {
            throw new InvalidDataException("Update metadata is too large.");
        }
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Invalid update metadata.");
        }
        // A leading v is dropped, so "v2.1.0" parses as 2.1.0; a major version of 0 is rejected.
        var version = RequiredString(root, "version").TrimStart('v', 'V');
        if (!Version.TryParse(version, out var latest) || latest.Major < 1)
        {
            throw new InvalidDataException("Invalid update version.");
        }
        var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        if (latest <= current)
        {
            return null;
        }
        var installerUrl = RequiredString(root, "url");
        // The installer link must be absolute HTTPS on one of two accepted hosts, under the
        // windows download path and ending in .exe; otherwise the method throws.
        if (!Uri.TryCreate(installerUrl, UriKind.Absolute, out var installerUri)
            || installerUri.Scheme != Uri.UriSchemeHttps
            || (!installerUri.Host.Equals("downloads.example", StringComparison.OrdinalIgnoreCase)
                && !installerUri.Host.Equals("www.downloads.example", StringComparison.OrdinalIgnoreCase))
            || !installerUri.AbsolutePath.StartsWith("/download/windows/", StringComparison.OrdinalIgnoreCase)
            || !installerUri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Untrusted update download URL.");
        }
        var digestHex = RequiredString(root, "sha256");
        if (digestHex.Length != 64 || !digestHex.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Invalid SHA-256 checksum.");
        }
        // The "sha256:" prefix is what DownloadInstallerAsync requires and strips.
        return new UpdateInfo(version, ReleasesPage, installerUrl, "sha256:" + digestHex);
    }

    public static async Task<string> DownloadInstallerAsync(UpdateInfo update, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(update.InstallerUrl))
        {
            throw new InvalidDataException("Update download URL is missing.");
        }
        if (string.IsNullOrWhiteSpace(update.Digest) || !update.Digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Update checksum is missing.");
        }
        var expectedHex = update.Digest["sha256:".Length..];
        if (expectedHex.Length != 64 || !expectedHex.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Invalid update checksum.");
        }
        var directory = Path.Combine(Path.GetTempPath(), "InvoiceGoReceiver-Updates");
        Directory.CreateDirectory(directory);
        // A GUID in the file name keeps repeated downloads from colliding in the shared temp
        // folder.
        var output = Path.Combine(directory, "LorviMex-Setup-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            // ResponseHeadersRead allows the size header to be checked and the body streamed
            // without buffering the whole installer.
            using var response = await DownloadClient.GetAsync(
                update.InstallerUrl,
                HttpCompletionOption.ResponseHeadersRead,
                ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength is { } declaredLength && declaredLength > MaxInstallerBytes)
            {
                throw new InvalidDataException("Update installer is too large.");
            }
            // The destination is closed at the end of this block, so all bytes are flushed before
            // the file is reopened for hashing.
            await using (var destination = File.Create(output))
            {
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) != 0)
                {
                    received += read;
                    // Counting streamed bytes enforces the limit even when Content-Length is
                    // absent or understated.
                    if (received > MaxInstallerBytes)
                    {
                        throw new InvalidDataException("Update installer exceeds the size limit.");
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
            }
            await using var check = File.OpenRead(output);
            // ToHexString yields uppercase hex, hence the case-insensitive comparison.
            var actualHex = Convert.ToHexString(await SHA256.HashDataAsync(check, ct).ConfigureAwait(false));
            if (!actualHex.Equals(expectedHex, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Update SHA-256 checksum mismatch.");
            }
            return output;
        }
        catch
        {
            // On any failure, including cancellation or a mismatch, the unverified file is
            // deleted; the hash stream has already been disposed, and delete errors are swallowed
            // so the original exception is rethrown.
            try { File.Delete(output); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Returns the trimmed property, throwing when it is absent, not a JSON string, or blank.
    /// </summary>
    internal static string RequiredString(JsonElement value, string key)
    {
        if (!value.TryGetProperty(key, out var property) || property.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.GetString()))
        {
            throw new InvalidDataException($"Update metadata is missing {key}.");
        }
        return property.GetString()!.Trim();
    }
}

internal sealed record UpdateInfo(string Version, string ReleaseUrl, string? InstallerUrl, string? Digest);
