using System.Net;
using System.Net.Sockets;
using System.Text;

// Every test moves HOME, and the server's ports are fixed: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InvoiceGoReceiver.Tests;

// Points HOME at a fresh temporary folder for one test, so AppPaths lands there.
public abstract class HomeFolderTest : IDisposable
{
    private readonly string? previousHome = Environment.GetEnvironmentVariable("HOME");
    protected readonly string Home = Directory.CreateTempSubdirectory("receiver-").FullName;

    protected HomeFolderTest() => Environment.SetEnvironmentVariable("HOME", Home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", previousHome);
        Directory.Delete(Home, recursive: true);
    }

    // Sends a request as a phone does and returns the whole reply.
    protected static async Task<string> Send(string head, byte[] body)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, TransferServer.Port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(head + "\r\n\r\n"));
        await stream.WriteAsync(body);
        return await new StreamReader(stream).ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }
}
