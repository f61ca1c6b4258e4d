/*
 * Runs a small HTTP server on the loopback address and provides helpers that download a request's
 * document and post the signed result to its callback. Start registers the address and launches a
 * background accept loop, and each connection is handled on its own task, which checks the Origin
 * header, routes by method and path, and writes a JSON body. The accept function given at
 * construction decides whether a valid POST /sign is taken (202) or refused as busy (409). In this
 * class the provider serves only GET /status. Dispose closes the listener, which also ends the
 * loop.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DrataZa.Core.Models;
using DrataZa.Core.Services;

namespace DrataZa.Desktop.Services;

// The local service through which the BelveRix portal hands the program its signature requests:
// GET /status, POST /sign (a SignatureRequest as JSON), on 127.0.0.1 at DRATAZA_LOCAL_API_PORT.
// Browser pages may call it only from the portal's origin, DRATAZA_PORTAL_ORIGIN.
internal sealed class LocalApiService(ICieSignatureProvider provider, Func<SignatureRequest, bool> accept) : IDisposable
{
    private const int DefaultPort = 47321;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. With the two Respect
    /// options, a null in a non-nullable property or a missing required constructor argument throws
    /// JsonException, which ReceiveAsync turns into a 400.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };
    /// <summary>
    /// One client, shared by all instances, carries every download and callback post.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Read once. When it is unset, no CORS origin header is sent, and any request carrying an
    /// Origin header fails the check in HandleAsync and gets 403.
    /// </summary>
    private readonly string? _portalOrigin = Environment.GetEnvironmentVariable("DRATAZA_PORTAL_ORIGIN");

    public string Address { get; } =
        $"http://127.0.0.1:{(int.TryParse(Environment.GetEnvironmentVariable("DRATAZA_LOCAL_API_PORT"), out var port) ? port : DefaultPort)}/";

    /// <summary>
    /// The prefix has to be registered before the listener starts. Start returns as soon as the
    /// accept loop has been queued, and a failure to bind surfaces as an exception here, which
    /// MainWindow.StartLocalApi catches.
    /// </summary>
    public void Start()
    {
        _listener.Prefixes.Add(Address);
        _listener.Start();
        // The loop's task is neither awaited nor stored.
        _ = Task.Run(ListenAsync);
    }

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync throw while IsListening is false, and
    /// ListenAsync returns quietly.
    /// </summary>
    public void Dispose() => _listener.Close();

    /// <summary>
    /// Gives 64 lower-case hex characters. The hash check in TakePortalRequestAsync ignores case,
    /// so an expected hash sent in upper case still matches.
    /// </summary>
    public static async Task<string> Sha256Async(string path)
    {
        await using var file = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(file));
    }

    /// <summary>
    /// Fetches DocumentUrl with the request's bearer token. A non-success status throws before
    /// anything is written.
    /// </summary>
    public async Task<string> DownloadAsync(SignatureRequest request)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, request.DocumentUrl);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.Token);
        using var response = await Http.SendAsync(message);
        response.EnsureSuccessStatusCode();

        // Each download gets a new folder named by a GUID, so two requests for files with the same
        // name do not overwrite each other.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CytaBex", "requests", Guid.NewGuid().ToString("N")));
        // The name is the last segment of the URL path, so ".../docs/atto.pdf" gives "atto.pdf". A
        // path ending in "/" gives an empty name, and "documento" is used instead.
        var name = Path.GetFileName(request.DocumentUrl.LocalPath);
        var path = Path.Combine(folder.FullName, name.Length > 0 ? name : "documento");
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file);
        return path;
    }

    /// <summary>
    /// On success, SignedFilePath must be set: its hash is added to the result and the file is
    /// attached as part "file". The result JSON is always sent as part "result".
    /// </summary>
    public async Task PostResultAsync(SignatureRequest request, SignatureResult result)
    {
        using var form = new MultipartFormDataContent();
        if (result.Success)
        {
            result = result with { SignedSha256 = await Sha256Async(result.SignedFilePath!) };
            form.Add(new StreamContent(File.OpenRead(result.SignedFilePath!)), "file", Path.GetFileName(result.SignedFilePath!));
        }

        form.Add(JsonContent.Create(result, options: Json), "result");
        // The whole form, file included, is read into memory before the send.
        await form.LoadIntoBufferAsync();
        using var message = new HttpRequestMessage(HttpMethod.Post, request.CallbackUrl) { Content = form };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.Token);
        using var response = await Http.SendAsync(message);
        // A non-success callback status throws; ShowOutcomeAsync reports it to the user.
        response.EnsureSuccessStatusCode();
    }

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                // Each context runs on its own task, so a slow request does not hold up the next
                // accept.
                _ = Task.Run(() => HandleAsync(context));
            }
            catch (Exception) when (!_listener.IsListening)
            {
                // The filter catches only exceptions raised after the listener stopped, that is,
                // after Dispose.
                return;
            }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        if (_portalOrigin is not null)
        {
            // The CORS headers go on every response, errors and preflights included.
            response.AddHeader("Access-Control-Allow-Origin", _portalOrigin);
        }

        response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Authorization");

        (int Status, object? Body) answer;
        try
        {
            // The arms are tried in order, so the Origin check comes first and also refuses
            // OPTIONS preflights from other pages. A request without an Origin header skips the
            // check. The comparison is exact and ordinal, so a different case or a trailing slash
            // counts as another origin.
            answer = (request.HttpMethod, request.Url!.AbsolutePath) switch
            {
                _ when request.Headers["Origin"] is { } origin && origin != _portalOrigin =>
                    (403, new Failure("origin_not_allowed", $"La pagina {origin} non è autorizzata a usare il servizio locale.")),
                ("OPTIONS", _) => (204, null),
                ("GET", "/status") => (200, new
                {
                    ThisAssembly.Version,
                    Provider = provider.ProviderName,
                    Status = await provider.GetReaderStatusAsync(CancellationToken.None)
                }),
                ("POST", "/sign") => await ReceiveAsync(request),
                _ => (404, new Failure("not_found", "Risorsa non trovata."))
            };
        }
        catch (Exception ex)
        {
            // Any exception from the provider, the accept callback or the routing becomes a 500
            // carrying its message.
            answer = (500, new Failure("local_api_error", ex.Message));
        }

        // The status is set before any body is written, because writing to the output stream sends
        // the headers.
        response.StatusCode = answer.Status;
        if (answer.Body is not null)
        {
            response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(response.OutputStream, answer.Body, Json);
        }

        // Close finishes the response; 204 and other bodiless answers send headers only.
        response.Close();
    }

    /// <summary>
    /// An empty body or malformed JSON gives 400 invalid_request, and the literal null gives 400
    /// "empty". An ExpiresAt at or before now gives 400 request_expired, so a request expiring this
    /// instant is refused. Otherwise accept decides between 202 with the RequestId and 409.
    /// </summary>
    private async Task<(int, object?)> ReceiveAsync(HttpListenerRequest body)
    {
        SignatureRequest? request;
        try
        {
            request = await JsonSerializer.DeserializeAsync<SignatureRequest>(body.InputStream, Json);
        }
        catch (JsonException ex)
        {
            return (400, new Failure("invalid_request", $"La richiesta di firma non è valida: {ex.Message}"));
        }

        if (request is null)
        {
            return (400, new Failure("invalid_request", "La richiesta di firma è vuota."));
        }

        if (request.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            return (400, new Failure("request_expired", "La richiesta di firma è scaduta."));
        }

        return accept(request)
            ? (202, new { request.RequestId })
            : (409, new Failure("request_busy", "Un'altra richiesta di firma è in corso: completala prima di inviarne una nuova."));
    }

    /// <summary>
    /// Under Web defaults this serialises as errorCode and errorMessage.
    /// </summary>
    private sealed record Failure(string ErrorCode, string ErrorMessage);
}
