using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PmsCollector.Tests;

/// <summary>
/// A fake HTTP service on loopback ports for the clients under test: each request is answered
/// (status, JSON) from a function given the request and its body.
/// </summary>
internal sealed class LoopbackService : IDisposable
{
    /// <summary>
    /// A test hands in the response function and the ports to listen on, and disposing closes the
    /// listener.
    /// </summary>
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, byte[], (int Status, string Json)> _respond;

    public LoopbackService(Func<HttpListenerRequest, byte[], (int Status, string Json)> respond, params int[] ports)
    {
        _respond = respond;
        // With no ports given, it listens on one free port.
        if (ports.Length == 0) ports = [FreePort()];
        // It listens on every port given, and BaseUrl names only the first.
        foreach (var port in ports) _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        BaseUrl = $"http://127.0.0.1:{ports[0]}/";
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused port, which is read back before the probe is
    /// stopped.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // The whole request body is read first, so the function receives it as bytes.
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var (status, json) = _respond(context.Request, body.ToArray());
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            // The length is set before writing, so the response is sent with a fixed
            // Content-Length.
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
