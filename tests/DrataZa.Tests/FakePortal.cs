/*
 * Serves a fixed document over HTTP on a loopback port and records what is posted back. The
 * constructor binds the listener and starts a background loop that handles one request at a time.
 * Each POST adds its Authorization header and body to Callbacks. Any other request gets the
 * document if it carries the matching bearer token, and a 401 if it does not. Tests read BaseUrl
 * to build links.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace DrataZa.Tests;

// Plays the BelveRix portal on loopback: serves one document to its token and records the callbacks.
internal sealed class FakePortal : IDisposable
{
    private readonly HttpListener _listener = new();

    public FakePortal(byte[] document, string token)
    {
        BaseUrl = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                if (context.Request.HttpMethod == "POST")
                {
                    Callbacks.Enqueue((context.Request.Headers["Authorization"], await new StreamReader(context.Request.InputStream).ReadToEndAsync()));
                }
                else if (context.Request.Headers["Authorization"] == $"Bearer {token}")
                {
                    await context.Response.OutputStream.WriteAsync(document);
                }
                else
                {
                    context.Response.StatusCode = 401;
                }

                context.Response.Close();
            }
        });
    }

    public string BaseUrl { get; }

    public ConcurrentQueue<(string? Authorization, string Body)> Callbacks { get; } = new();

    /// <summary>
    /// Binds port 0 so the operating system picks a free loopback port, reads the port number, and
    /// then releases it when the socket is disposed, leaving the number for the caller to bind.
    /// </summary>
    public static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    public void Dispose() => _listener.Close();
}
