/*
 * Runs a real TransferServer on its fixed ports under a fresh HOME. Uploads go through
 * HomeFolderTest.Send and discovery through a UDP client. The tests check where files land, which
 * events fire with what, and the status each bad request gets.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace InvoiceGoReceiver.Tests;

public sealed class TransferServerTests : HomeFolderTest
{
    [Fact]
    public async Task UploadIsSavedUnderItsCategoryWithoutOverwriting()
    {
        using var server = new TransferServer();
        var saved = new List<string>();
        string? identified = null;
        server.FileReceived += (path, _) => saved.Add(path);
        server.DeviceIdentified += (_, name) => identified = name;
        server.Start();
        byte[] bytes = "%PDF-1.4 bill of lading"u8.ToArray();
        // %20%20 decodes to two spaces, which the reported name folds to one.
        string head = $"POST /upload?filename=bill.pdf&category=cmr&deviceName=Galaxy%20%20S21 HTTP/1.1\r\nContent-Length: {bytes.Length}";

        Assert.StartsWith("HTTP/1.1 200 OK", await Send(head, bytes));
        // The identical second upload is saved beside the first with a " (2)" suffix rather than
        // replacing it.
        Assert.StartsWith("HTTP/1.1 200 OK", await Send(head, bytes));

        string folder = Path.Combine(AppPaths.RootFolder, "راهنامه‌ها");
        // Confirms the temporary HOME really moved the documents root.
        Assert.StartsWith(Home, folder);
        Assert.Equal([Path.Combine(folder, "bill.pdf"), Path.Combine(folder, "bill (2).pdf")], saved);
        Assert.All(saved, path => Assert.Equal(bytes, File.ReadAllBytes(path)));
        Assert.Equal("Galaxy S21", identified);
    }

    /// <summary>
    /// The rows give, in order: a wrong method gives 405, a wrong path 404, no Content-Length 400,
    /// two Content-Length headers 400, and 209715201 bytes (200 MiB plus one) 413.
    /// </summary>
    [Theory]
    [InlineData("GET /upload?filename=a.pdf HTTP/1.1", 405)]
    [InlineData("POST /send?filename=a.pdf HTTP/1.1\r\nContent-Length: 0", 404)]
    [InlineData("POST /upload?filename=a.pdf HTTP/1.1", 400)]
    [InlineData("POST /upload?filename=a.pdf HTTP/1.1\r\nContent-Length: 1\r\nContent-Length: 1", 400)]
    [InlineData("POST /upload?filename=a.pdf HTTP/1.1\r\nContent-Length: 209715201", 413)]
    public async Task RejectedRequestWritesNothing(string head, int status)
    {
        using var server = new TransferServer();
        server.Start();

        Assert.StartsWith($"HTTP/1.1 {status} ", await Send(head, []));
        // A rejected request must not even create the documents root.
        Assert.False(Directory.Exists(AppPaths.RootFolder));
    }

    [Fact]
    public async Task FolderPartsAreDroppedUnknownCategoryGoesToOtherAndHeadersNameTheDevice()
    {
        using var server = new TransferServer();
        string? saved = null, identified = null;
        server.FileReceived += (path, _) => saved = path;
        server.DeviceIdentified += (_, name) => identified = name;
        server.Start();

        // The name decodes to ../../x.pdf and only x.pdf is kept. The unknown category goes to the
        // other-documents folder, and the brand and model headers are joined with a space.
        string head = "POST /upload?filename=..%2F..%2Fx.pdf&category=receipts HTTP/1.1\r\nContent-Length: 1\r\nX-Device-Brand: Xiaomi\r\nX-Device-Model: Redmi 12";
        Assert.StartsWith("HTTP/1.1 200 OK", await Send(head, [7]));

        Assert.Equal(Path.Combine(AppPaths.RootFolder, "سایر", "x.pdf"), saved);
        Assert.Equal("Xiaomi Redmi 12", identified);
    }

    [Fact]
    public async Task DiscoveryIsAnsweredAndLogged()
    {
        using var server = new TransferServer();
        string? seen = null;
        server.DeviceSeen += address => seen = address;
        server.Start();
        using var phone = new UdpClient();

        await phone.SendAsync("INVOICEGO_DISCOVER"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, TransferServer.DiscoveryPort));
        var reply = await phone.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));

        // The reply carries the protocol tag, version 1.0, the TCP port and the machine name,
        // separated by '|'.
        Assert.Equal($"INVOICEGO_RECEIVER|1.0|48721|{Environment.MachineName}", Encoding.UTF8.GetString(reply.Buffer));
        Assert.Equal("127.0.0.1", seen);
        Assert.Contains("UDP discovery from 127.0.0.1", File.ReadAllText(AppPaths.LogFile));
    }
}
