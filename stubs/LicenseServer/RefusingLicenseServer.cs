// A stand-in for the licence server (the SDK's production service), for the tests and for trying the
// program out: it always refuses. Activation is refused as an invalid key, a trial without marking the trial
// as used ("trial_unavailable"), a check as an unknown token (401); signing out is accepted. So nothing is
// ever stored and nothing unlocks. It reads the SDK's requests as they come (JSON, chunked or not) and
// answers as the SDK reads answers (a JSON body with a boolean "ok" and a string "error").
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

/// <summary>The refusing licence server on 127.0.0.1; plain TCP, so it needs no URL reservation on Windows.</summary>
public sealed class RefusingLicenseServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    private RefusingLicenseServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    /// <summary>Starts listening; port 0 takes a free one.</summary>
    public static RefusingLicenseServer Start(int port = 0) => new(port);

    /// <summary>The base URL to hand the program (MAINTENANCE_MACHINE_LICENSE_URL).</summary>
    public string Url { get; }

    /// <summary>Each request read, its path and JSON body, in the order they came.</summary>
    public ConcurrentQueue<(string Path, JsonElement Body)> Received { get; } = new();

    /// <summary>Called with each request's method and path, and the status answered.</summary>
    public event Action<string>? Served;

    private static (int Status, string Json) Answer(string path) => path switch
    {
        "/v1/activate" => (403, """{"ok":false,"error":"invalid_key"}"""),
        "/v1/trial" => (403, """{"ok":false,"error":"trial_unavailable"}"""),
        "/v1/check" => (401, """{"ok":false,"error":"invalid_token"}"""),
        "/v1/deactivate" => (200, """{"ok":true}"""),
        _ => (404, """{"ok":false,"error":"not_found"}"""),
    };

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = ServeAsync(client);
        }
    }

    /// <summary>One request per connection: read it, answer it, close.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var requestLine = (await ReadLineAsync(stream)).Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var line = await ReadLineAsync(stream); line.Length > 0; line = await ReadLineAsync(stream))
                {
                    var colon = line.IndexOf(':');
                    headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                }

                var body = headers.TryGetValue("Transfer-Encoding", out var coding) && coding.Contains("chunked", StringComparison.OrdinalIgnoreCase)
                    ? await ReadChunkedAsync(stream)
                    : await ReadBytesAsync(stream, headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0);

                var path = requestLine.Length > 1 ? requestLine[1] : "";
                var (status, json) = Answer(path);
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    Received.Enqueue((path, doc.RootElement.Clone()));
                }
                catch (JsonException)
                {
                    (status, json) = (400, """{"ok":false,"error":"bad_request"}""");
                }

                Served?.Invoke($"{requestLine[0]} {path} -> {status}");
                var content = Encoding.UTF8.GetBytes(json);
                var head = $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json\r\n" +
                           $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(content);
            }
            catch (Exception e) when (e is IOException or FormatException or IndexOutOfRangeException or ArgumentException)
            {
                // A broken request is dropped with its connection.
            }
        }
    }

    private static async Task<byte[]> ReadChunkedAsync(Stream stream)
    {
        var body = new MemoryStream();
        while (true)
        {
            var size = Convert.ToInt32((await ReadLineAsync(stream)).Split(';')[0].Trim(), 16);
            if (size == 0)
            {
                while ((await ReadLineAsync(stream)).Length > 0) { } // trailers
                return body.ToArray();
            }
            body.Write(await ReadBytesAsync(stream, size));
            await ReadLineAsync(stream); // the CRLF after each chunk
        }
    }

    private static async Task<byte[]> ReadBytesAsync(Stream stream, int count)
    {
        var bytes = new byte[count];
        await stream.ReadExactlyAsync(bytes);
        return bytes;
    }

    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            await stream.ReadExactlyAsync(one);
            if (one[0] == '\n') return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
            line.Add(one[0]);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
