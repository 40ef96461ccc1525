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
        string head = $"POST /upload?filename=bill.pdf&category=cmr&deviceName=Galaxy%20%20S21 HTTP/1.1\r\nContent-Length: {bytes.Length}";

        Assert.StartsWith("HTTP/1.1 200 OK", await Send(head, bytes));
        Assert.StartsWith("HTTP/1.1 200 OK", await Send(head, bytes));

        string folder = Path.Combine(AppPaths.RootFolder, "راهنامه‌ها");
        Assert.StartsWith(Home, folder);
        Assert.Equal([Path.Combine(folder, "bill.pdf"), Path.Combine(folder, "bill (2).pdf")], saved);
        Assert.All(saved, path => Assert.Equal(bytes, File.ReadAllBytes(path)));
        Assert.Equal("Galaxy S21", identified);
    }
}
