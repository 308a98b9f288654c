/*
 * Serves a temporary folder over HTTP on a loopback port for the tests. The constructor picks a
 * free port, starts the listener and leaves a background loop answering one request at a time.
 * Dispose closes the listener, which makes the pending GetContextAsync throw, and the loop then
 * returns.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LvsInstaller.Tests;

/// <summary>A small update server for the tests: serves a temporary folder on loopback,
/// GET and HEAD, 404 for a missing file.</summary>
public sealed class FolderServer : IDisposable
{
    readonly HttpListener _listener = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    public string BaseUrl { get; }

    public FolderServer()
    {
        // Binding port 0 lets the OS choose a free port; the probe is then stopped so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var response = context.Response;
            var file = Path.Combine(Folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                // Disposing the response through using sends the 404 with an empty body.
                continue;
            }
            var bytes = await File.ReadAllBytesAsync(file);
            response.ContentLength64 = bytes.Length;
            if (context.Request.HttpMethod != "HEAD")
                await response.OutputStream.WriteAsync(bytes);
        }
    }

    public void Dispose() => _listener.Close();
}
