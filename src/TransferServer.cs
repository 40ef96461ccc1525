/*
 * Runs a small local HTTP upload receiver and a UDP discovery responder. Start binds both sockets
 * and launches AcceptLoop and DiscoveryLoop as fire-and-forget tasks that share one cancellation
 * source, which Dispose cancels. Each accepted connection goes to HandleClient, which takes one of
 * four upload slots, parses the headers from ReadHeaders, and streams the body into a temporary
 * file. It then renames that file into a per-category folder without overwriting anything. Callers
 * learn about progress only through the events: a device was seen, a device name was reported, a
 * file was saved, or an error occurred.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace InvoiceGoReceiver;

internal sealed class TransferServer : IDisposable
{
    public const int Port = 48721;
    public const int DiscoveryPort = 48722;
    /// <summary>
    /// Raised with the final saved path and the sender's IP address, after the file has been
    /// renamed into place and before the 200 reply is written.
    /// </summary>
    public event Action<string, string>? FileReceived;
    public event Action<string>? DeviceSeen;
    public event Action<string, string>? DeviceIdentified;
    public event Action<string>? Error;
    private TcpListener? tcp;
    private UdpClient? udp;
    /// <summary>
    /// Created in Start and cancelled in Dispose; the token is passed to both loops and to every
    /// client handler.
    /// </summary>
    private CancellationTokenSource cts = null!;
    /// <summary>
    /// Caps concurrent uploads at four; a fifth client waits up to five seconds for a slot and then
    /// gets a 503.
    /// </summary>
    private readonly SemaphoreSlim uploadSlots = new(4, 4);
    /// <summary>
    /// Used as an idle timeout that is re-armed before each body read, not as a limit on the whole
    /// transfer.
    /// </summary>
    private const int IoTimeoutSeconds = 90;
    private const int MaxFileNameLength = 180;

    public void Start()
    {
        // A fresh source per Start, so Dispose cancels only the loops started here.
        cts = new();
        tcp = new TcpListener(IPAddress.Any, Port);
        tcp.Start();
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort))
            {
                EnableBroadcast = true
            };
        }
        catch
        {
            // If the UDP bind fails, undo the TCP listener so no half-started server is left
            // listening; the exception still reaches the caller.
            tcp.Stop();
            tcp = null;
            cts.Dispose();
            cts = null!;
            throw;
        }
        // Neither task is awaited; their failures surface only through the Error event.
        _ = AcceptLoop(cts.Token);
        _ = DiscoveryLoop(cts.Token);
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // HandleClient is not awaited, so the loop returns to accepting at once and clients
            // are served concurrently.
            try { _ = HandleClient(await tcp!.AcceptTcpClientAsync(ct), ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Error?.Invoke(ex.Message);
                // The ContinueWith swallows the cancellation of the delay itself, so shutdown
                // exits through the loop condition instead of throwing here.
                await Task.Delay(500, ct).ContinueWith(_ => { });
            }
        }
    }

    private async Task HandleClient(TcpClient client, CancellationToken ct)
    {
        // Falls back to a fixed label when the endpoint is not an IPEndPoint.
        string remote = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "گوشی";
        DeviceSeen?.Invoke(remote);
        using (client)
        using (var stream = client.GetStream())
        {
            bool acquired = false;
            try
            {
                // DeviceSeen has already fired above, so even rejected connections are reported.
                acquired = await uploadSlots.WaitAsync(TimeSpan.FromSeconds(5), ct);
                if (!acquired) { await Reply(stream, 503, "BUSY", ct); return; }

                // The linked source cancels on either server shutdown or timeout. A timeout is not
                // matched by the first catch below, because ct itself is not cancelled, so it is
                // reported as an error and answered with a 500.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(IoTimeoutSeconds));
                var headerBytes = await ReadHeaders(stream, timeout.Token);
                if (headerBytes == null) return;
                var lines = Encoding.ASCII.GetString(headerBytes).Split("\r\n");
                // Split always yields at least one element, so this is a guard only; an empty
                // request line fails the POST check below.
                if (lines.Length == 0) return;
                var firstLine = lines[0].Split(' ');
                if (firstLine.Length < 2 || firstLine[0] != "POST")
                {
                    await Reply(stream, 405, "METHOD_NOT_ALLOWED", ct);
                    return;
                }
                string target = firstLine[1];
                // The request target is appended to a dummy base so that Uri can separate the path
                // from the query, e.g. "/upload?filename=a.pdf" gives AbsolutePath "/upload" and
                // Query "?filename=a.pdf".
                Uri uri = new("http://localhost" + target);
                if (uri.AbsolutePath != "/upload")
                {
                    await Reply(stream, 404, "NOT_FOUND", ct);
                    return;
                }
                long length = -1;
                bool invalidLength = false;
                foreach (var line in lines.Skip(1))
                {
                    int i = line.IndexOf(':');
                    if (i > 0 && line[..i].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        // A second Content-Length header, or one that does not parse, marks the
                        // request invalid. A parsed negative value such as "-5" is rejected by the
                        // length < 0 check below.
                        if (length >= 0 || !long.TryParse(line[(i + 1)..].Trim(), out length))
                            invalidLength = true;
                    }
                }
                if (invalidLength || length < 0)
                {
                    await Reply(stream, 400, "INVALID_CONTENT_LENGTH", ct);
                    return;
                }
                // The limit is 200 MiB, i.e. 209,715,200 bytes; exactly that size is accepted.
                if (length > 200L * 1024 * 1024)
                {
                    await Reply(stream, 413, "TOO_LARGE", ct);
                    return;
                }
                var q = ParseQuery(uri.Query);
                string reportedDeviceName = ReportedDeviceName(q, lines);
                if (reportedDeviceName.Length > 0) DeviceIdentified?.Invoke(remote, reportedDeviceName);

                string filename = SafeName(q.GetValueOrDefault("filename", "InvoiceGo-file.bin"));
                // Lower-cased so that "CMR" and "cmr" map to the same folder; unknown categories
                // go to the catch-all folder.
                string category = q.GetValueOrDefault("category", "invoice").ToLowerInvariant();
                string folderName = category switch
                {
                    "invoice" => "فاکتورها",
                    "cmr" => "راهنامه‌ها",
                    "packing" => "لیست‌بندی‌ها",
                    "proforma" => "پیش‌فاکتورها",
                    _ => "سایر"
                };
                string dir = Path.Combine(AppPaths.RootFolder, folderName);
                Directory.CreateDirectory(dir);
                // A leading dot plus a GUID gives each upload its own partial file, and CreateNew
                // fails rather than reusing an existing file.
                string tempPath = Path.Combine(dir, "." + Guid.NewGuid().ToString("N") + ".part");
                string? savedPath = null;
                try
                {
                    await using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[65536];
                        long remaining = length;
                        while (remaining > 0)
                        {
                            // Re-arming the timer before every read makes the 90 seconds an idle
                            // limit, so a slow but steady upload is not cut off.
                            timeout.CancelAfter(TimeSpan.FromSeconds(IoTimeoutSeconds));
                            int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), timeout.Token);
                            // The peer closed the connection before sending Content-Length bytes.
                            if (read <= 0) throw new IOException("ارتباط قبل از تکمیل فایل قطع شد.");
                            await fs.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                            remaining -= read;
                        }
                        await fs.FlushAsync(timeout.Token);
                    }
                    // Try the exact file name first. If two different devices happen to
                    // send the same name simultaneously, atomically fall through to (2), (3)...
                    // instead of first Exists() and overwriting afterwards.
                    for (int nameIndex = 1; ; nameIndex++)
                    {
                        string candidate = nameIndex == 1 ? Path.Combine(dir, filename)
                            : Path.Combine(dir, Path.GetFileNameWithoutExtension(filename) + " (" + nameIndex + ")" + Path.GetExtension(filename));
                        // Only an IOException raised while the candidate exists advances the
                        // index, e.g. "a.pdf" taken moves to "a (2).pdf"; any other failure
                        // propagates and the finally removes the partial file.
                        try { File.Move(tempPath, candidate, overwrite: false); savedPath = candidate; break; }
                        catch (IOException) when (File.Exists(candidate)) { }
                    }
                }
                finally
                {
                    // After a successful move the temporary path no longer exists, so this only
                    // cleans up failed or cancelled transfers.
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                    catch (IOException) { }
                }
                FileReceived?.Invoke(savedPath!, remote);
                // The file is already saved and announced, so a client that disconnected before
                // reading the reply is ignored.
                try { await Reply(stream, 200, "OK", ct); }
                catch (IOException) { }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                Error?.Invoke(ex.Message);
                try { await Reply(stream, 500, "ERROR", ct); } catch { }
            }
            finally
            {
                // Only a slot actually taken is released; a timed-out or cancelled WaitAsync must
                // not increase the semaphore count.
                if (acquired) uploadSlots.Release();
            }
        }
    }

    private async Task DiscoveryLoop(CancellationToken ct)
    {
        try
        {
            var discoverySocket = udp ?? throw new InvalidOperationException("Discovery socket is not initialized.");
            while (!ct.IsCancellationRequested)
            {
                var packet = await discoverySocket.ReceiveAsync(ct);
                string message = Encoding.UTF8.GetString(packet.Buffer).Trim();
                try
                {
                    Directory.CreateDirectory(AppPaths.DataFolder);
                    // Every packet is logged, not only valid ones. The payload is cut to 120
                    // characters and CR/LF are replaced with spaces so each packet stays on one
                    // log line; logging failures are ignored.
                    File.AppendAllText(AppPaths.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " UDP discovery from " + packet.RemoteEndPoint + " payload=" + (message.Length > 120 ? message[..120] : message).Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
                }
                catch { }
                if (message.Equals("INVOICEGO_DISCOVER", StringComparison.OrdinalIgnoreCase))
                {
                    DeviceSeen?.Invoke(packet.RemoteEndPoint.Address.ToString());
                    // The reply is pipe-separated: a fixed tag, "1.0", the TCP upload port and the
                    // machine name, sent back to the sender's endpoint.
                    byte[] response = Encoding.UTF8.GetBytes($"INVOICEGO_RECEIVER|1.0|{Port}|{Environment.MachineName}");
                    await discoverySocket.SendAsync(response, packet.RemoteEndPoint, ct);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Error?.Invoke("Discovery: " + ex.Message); }
    }

    private static async Task<byte[]?> ReadHeaders(NetworkStream stream, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        // Reads one byte at a time so that nothing after the blank line is consumed; the body
        // bytes stay in the stream for HandleClient.
        var one = new byte[1];
        int state = 0;
        while (ms.Length < 64 * 1024)
        {
            int n = await stream.ReadAsync(one, ct);
            if (n == 0) return null;
            byte b = one[0];
            ms.WriteByte(b);
            // State counts progress through CR LF CR LF: "\r\n\r\n" moves through 1, 2, 3, 4. A
            // stray CR restarts at state 1, and any other byte resets to 0.
            state = state switch
            {
                0 => b == 13 ? 1 : 0,
                1 => b == 10 ? 2 : (b == 13 ? 1 : 0),
                2 => b == 13 ? 3 : 0,
                3 => b == 10 ? 4 : (b == 13 ? 1 : 0),
                _ => 0
            };
            // Drops the terminating CR LF CR LF, so the result ends at the last header line.
            if (state == 4) return ms.ToArray()[..^4];
        }
        throw new InvalidDataException("HTTP header too large.");
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys compare case-insensitively and a repeated key keeps its last value.
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            // '+' is turned into a space before unescaping, so a literal plus must arrive as
            // "%2B".
            string key = Uri.UnescapeDataString(kv[0].Replace("+", " "));
            string value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace("+", " ")) : "";
            result[key] = value;
        }
        return result;
    }

    private static string ReportedDeviceName(Dictionary<string, string> query, string[] headers)
    {
        static string FromHeader(string[] lines, string key)
        {
            // Skips the request line, which is passed in as the first element.
            foreach (var line in lines.Skip(1))
            {
                int i = line.IndexOf(':');
                if (i > 0 && line[..i].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return line[(i + 1)..].Trim();
            }
            return "";
        }
        // An explicit name wins, whether from the query or from the header; otherwise brand plus
        // model is used, e.g. brand "X" and model "Y" give "X Y". Without a model the result is
        // empty and no DeviceIdentified event fires.
        string name = Query(query, "deviceName", "device_name", "phoneName", "phone_name");
        if (name.Length == 0) name = FromHeader(headers, "X-Device-Name");
        if (name.Length > 0) return DeviceAliases.Clean(name);
        string model = Query(query, "deviceModel", "device_model", "model");
        if (model.Length == 0) model = FromHeader(headers, "X-Device-Model");
        if (model.Length == 0) return "";
        string brand = Query(query, "deviceBrand", "device_brand", "brand");
        if (brand.Length == 0) brand = FromHeader(headers, "X-Device-Brand");
        return DeviceAliases.Clean(string.IsNullOrWhiteSpace(brand) ? model : brand + " " + model);
    }

    private static string SafeName(string name)
    {
        // Backslashes become slashes first so that GetFileName strips directory parts in either
        // style, e.g. "..\\docs\\a.pdf" becomes "a.pdf".
        name = Path.GetFileName(name.Replace('\\', '/'));
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // Leading and trailing spaces and trailing dots are removed before the length cap, then
        // empty, "." and ".." fall back to the default name.
        name = name.Trim().TrimEnd('.');
        if (name.Length > MaxFileNameLength) name = name[..MaxFileNameLength];
        return string.IsNullOrWhiteSpace(name) || name == "." || name == ".." ? "InvoiceGo-file.bin" : name;
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string folder = Path.GetDirectoryName(path)!;
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            string candidate = Path.Combine(folder, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    private static async Task Reply(NetworkStream stream, int code, string body, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        // Only 200 gets the reason "OK"; every other code uses "Error", and the body carries the
        // specific status word.
        string reason = code switch { 200 => "OK", _ => "Error" };
        // Content-Length counts the UTF-8 bytes of the body, and the connection is always closed
        // after the reply.
        var header = Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {reason}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
    }

    public void Dispose()
    {
        // Each step is guarded separately so that one failure does not skip the rest; the null
        // checks let Dispose run even if Start never succeeded.
        try { cts?.Cancel(); } catch { }
        try { tcp?.Stop(); } catch { }
        try { udp?.Dispose(); } catch { }
        cts?.Dispose();
    }

    /// <summary>
    /// Returns the first key whose value is not blank, so an empty "deviceName=" falls through to
    /// the next alias.
    /// </summary>
    internal static string Query(Dictionary<string, string> query, params string[] keys)
    {
        foreach (var key in keys)
            if (query.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)) return value;
        return "";
    }
}
