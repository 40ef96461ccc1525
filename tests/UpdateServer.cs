using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace InvoiceGoReceiver.Tests;

// Stand-in for the update host, for the tests only. It is the process's HTTP proxy on a loopback
// port: it takes UpdateChecker's CONNECT to the host, speaks TLS with a self-signed certificate
// for that host (trusted through the CurrentUser Root store while it runs) and answers each GET
// with the bytes published under its path in Files.
public sealed class UpdateServer : IDisposable
{
    public const string Host = "downloads.example";
    public readonly Dictionary<string, byte[]> Files = new();
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly X509Store trusted = new(StoreName.Root, StoreLocation.CurrentUser);
    private readonly X509Certificate2 certificate;

    public UpdateServer()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + Host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Host);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        trusted.Open(OpenFlags.ReadWrite);
        trusted.Add(certificate);
        listener.Start();
        // Read by UpdateChecker's clients at their first request, so this comes first.
        HttpClient.DefaultProxy = new WebProxy("http://" + listener.LocalEndpoint);
        _ = Serve();
    }

    private async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Answer(client);
        }
    }

    private async Task Answer(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            await ReadHead(stream);
            await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            using var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(certificate);
            byte[] body = Files[(await ReadHead(tls)).Split(' ')[1]];
            await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await tls.WriteAsync(body);
        }
    }

    private static async Task<string> ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
        return head.ToString();
    }

    public void Dispose()
    {
        listener.Stop();
        trusted.Remove(certificate);
        trusted.Dispose();
        certificate.Dispose();
    }
}
