/*
 * Runs UpdateChecker against the UpdateServer fixture, which stands in for the download host
 * through the HTTP proxy. Publish sets the JSON manifest and the installer bytes the host serves.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InvoiceGoReceiver.Tests;

public sealed class UpdateCheckerTests(UpdateServer server) : IClassFixture<UpdateServer>
{
    private const string InstallerUrl = "https://" + UpdateServer.Host + "/download/windows/Setup-3.1.0.exe";
    private static readonly byte[] Installer = "MZ installer 3.1.0"u8.ToArray();
    private static readonly string InstallerHash = Convert.ToHexString(SHA256.HashData(Installer));

    private void Publish(string version, string url, string sha256)
    {
        server.Files["/download/windows/latest.json"] = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { version, url, sha256 }));
        server.Files[new Uri(InstallerUrl).AbsolutePath] = Installer;
    }

    [Fact]
    public async Task NewerVersionIsOfferedAndDownloadedAndTheSameVersionIsNot()
    {
        // The leading "v" is dropped, so the offered version reads 3.1.0.
        Publish("v3.1.0", InstallerUrl, InstallerHash);
        var update = await UpdateChecker.CheckAsync();
        Assert.Equal("3.1.0", update?.Version);
        string installer = await UpdateChecker.DownloadInstallerAsync(update!);
        Assert.Equal(Installer, File.ReadAllBytes(installer));
        File.Delete(installer);

        // The assembly's own version in full: "3.0.0" parses as older than 3.0.0.0.
        Publish("3.0.0.0", InstallerUrl, InstallerHash);
        Assert.Null(await UpdateChecker.CheckAsync());
    }

    [Fact]
    public async Task ForeignHostAndWrongChecksumAreRefused()
    {
        // A manifest pointing at another host is refused at check time, before anything is
        // downloaded.
        Publish("v3.1.0", "https://elsewhere.example/download/windows/Setup-3.1.0.exe", InstallerHash);
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateChecker.CheckAsync());

        // The checksum passes the check but does not match the installer bytes.
        Publish("v3.1.0", InstallerUrl, new string('0', 64));
        var update = await UpdateChecker.CheckAsync();
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "InvoiceGoReceiver-Updates")).FullName;
        var before = Directory.GetFiles(folder);
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateChecker.DownloadInstallerAsync(update!));
        // The failed download leaves no new file in the updates folder.
        Assert.Equal(before, Directory.GetFiles(folder));
    }
}
