// Stand-in for the licence service (POST {LicenseServiceUrl}/ValidateLicense). The real service
// cannot be had here; this one reads the request LicenseClient sends and refuses every key.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServerStandIn;

/// <summary>An HTTP endpoint on 127.0.0.1 that answers every licence check with a refusal.</summary>
public sealed class LicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    public LicenseServer(int port)
    {
        if (port == 0) port = FreePort();
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    /// <summary>The address to put in settings.json as licenseServiceUrl.</summary>
    public string ServiceUrl => $"http://127.0.0.1:{Port}/api";

    /// <summary>How many licence checks have been answered.</summary>
    public int Requests => _requests;

    public LicenseServer Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
        return this;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }

            using var response = context.Response;
            if (context.Request.HttpMethod != "POST" || !context.Request.Url!.AbsolutePath.EndsWith("/ValidateLicense", StringComparison.OrdinalIgnoreCase))
            {
                response.StatusCode = 404;
                continue;
            }

            Interlocked.Increment(ref _requests);
            var key = context.Request.Headers["x-functions-key"];
            if (string.IsNullOrWhiteSpace(key))
            {
                response.StatusCode = 401;
                continue;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            using var body = JsonDocument.Parse(await reader.ReadToEndAsync());
            var product = body.RootElement.TryGetProperty("product", out var p) ? p.GetString() : null;
            var machine = body.RootElement.TryGetProperty("machineName", out var m) ? m.GetString() : null;

            var answer = JsonSerializer.SerializeToUtf8Bytes(new
            {
                license_status = 0,
                license_message = $"License key {key} is not valid for {product} on {machine}",
            });
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(answer);
        }
    }

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
