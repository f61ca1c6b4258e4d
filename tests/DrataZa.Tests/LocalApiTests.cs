/*
 * Tests the window's local HTTP signing service end to end against a FakePortal. Open writes a
 * two-page PDF and starts the portal. It passes a free port and the portal's origin to the window
 * through environment variables, and returns a client that sends that origin with every request.
 * One test follows an accepted request through preview, signing and the result callback. The other
 * checks the status endpoint, the CORS preflight, each refusal code, and the hash check made after
 * download.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DrataZa.Core.Models;
using DrataZa.Desktop.Views;
using static DrataZa.Tests.MainWindowTests;

namespace DrataZa.Tests;

// The local service as the portal's pages use it, with the window that takes its requests.
public class LocalApiTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder,
    /// which Close deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    [AvaloniaFact]
    public async Task ARequestIsLoadedIntoTheWindowAndItsResultReachesTheCallback()
    {
        var (window, client, portal, request) = Open();
        var accepted = await client.PostAsJsonAsync("sign", request);
        Assert.Equal(HttpStatusCode.Accepted, accepted.StatusCode);
        Assert.Contains("\"requestId\":\"richiesta-7\"", await accepted.Content.ReadAsStringAsync());

        // The request is processed after the 202 reply, so the test pumps the dispatcher until the
        // preview shows the first of two pages.
        WaitUntil(() => Get<TextBlock>(window, "PreviewPageText").Text == "1 / 2");
        Assert.Equal("Contratto di servizio", Get<TextBlock>(window, "SelectedPdfText").Text);
        Assert.Equal("CA00000AA", Get<TextBox>(window, "CardPanTextBox").Text);
        Assert.Equal("0.25", Get<TextBox>(window, "SignXTextBox").Text);

        Click(window, "SignPdfButton");
        // On the headless platform there is no signing provider, so signing fails. The outcome
        // still goes to the callback URL, and the window reports that it was sent.
        WaitUntil(() => portal.Callbacks.Count == 1 && Get<TextBlock>(window, "SignResultText").Text?.EndsWith("Esito inviato a BelveRix.") == true);
        var (authorization, body) = portal.Callbacks.Single();
        // The callback carries the request's token as a bearer header, the same token the portal
        // requires for downloads.
        Assert.Equal("Bearer segreto", authorization);
        Assert.Contains("name=result", body);
        Assert.Contains("\"requestId\":\"richiesta-7\",\"success\":false", body);
        Assert.Contains("\"errorCode\":\"unsupported_platform\"", body);
        Close(window, client, portal);
    }

    [AvaloniaFact]
    public async Task TheServiceAnswersStatusRefusesBadRequestsAndReportsAChangedDocument()
    {
        var (window, client, portal, request) = Open();
        Assert.StartsWith("In ascolto su http://127.0.0.1:", Get<TextBlock>(window, "ApiText").Text);
        var status = await client.GetAsync("status");
        Assert.Equal(portal.BaseUrl.TrimEnd('/'), status.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("\"provider\":\"Unsupported\"", await status.Content.ReadAsStringAsync());
        var preflight = await client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "sign"));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);

        var expired = await client.PostAsJsonAsync("sign", request with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });
        Assert.Equal(HttpStatusCode.BadRequest, expired.StatusCode);
        Assert.Contains("\"errorCode\":\"request_expired\"", await expired.Content.ReadAsStringAsync());
        var foreign = new HttpRequestMessage(HttpMethod.Post, "sign") { Content = JsonContent.Create(request), Headers = { { "Origin", "http://altro.example" } } };
        Assert.Contains("\"errorCode\":\"origin_not_allowed\"", await (await client.SendAsync(foreign)).Content.ReadAsStringAsync());
        var notARequest = await client.PostAsync("sign", new StringContent("{\"requestId\":\"x\"}"));
        Assert.Contains("\"errorCode\":\"invalid_request\"", await notARequest.Content.ReadAsStringAsync());

        // A wrong hash passes the request checks and is accepted. The mismatch is found only after
        // the download, so it arrives through the callback and the window drops the file.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsJsonAsync("sign", request with { OriginalSha256 = "00" })).StatusCode);
        WaitUntil(() => portal.Callbacks.Count == 1);
        Assert.Contains("\"errorCode\":\"document_hash_mismatch\"", portal.Callbacks.Single().Body);
        WaitUntil(() => Get<TextBlock>(window, "SignResultText").Text?.StartsWith("Il documento scaricato non corrisponde") == true);
        Assert.Equal("Nessun file selezionato", Get<TextBlock>(window, "SelectedPdfText").Text);
        Close(window, client, portal);
    }

    private (MainWindow, HttpClient, FakePortal, SignatureRequest) Open()
    {
        var pdf = File.ReadAllBytes(TestPdf.Write(_folder, 2));
        var portal = new FakePortal(pdf, "segreto");
        var port = FakePortal.FreePort();
        // The variables are set before the window is built and shown, and cleared right after, so
        // they do not carry over into windows created by other tests.
        Environment.SetEnvironmentVariable("DRATAZA_LOCAL_API_PORT", port.ToString());
        var origin = portal.BaseUrl.TrimEnd('/');
        Environment.SetEnvironmentVariable("DRATAZA_PORTAL_ORIGIN", origin);
        var window = new MainWindow();
        window.Show();
        Environment.SetEnvironmentVariable("DRATAZA_LOCAL_API_PORT", null);
        Environment.SetEnvironmentVariable("DRATAZA_PORTAL_ORIGIN", null);

        // The hash is the uppercase hex SHA-256 of the bytes the portal serves, so the download
        // matches unless a test overrides it. The expiry is an hour ahead, so only the
        // deliberately expired case fails that check.
        var request = new SignatureRequest("richiesta-7", "segreto", new Uri(portal.BaseUrl + "documenti/contratto.pdf"),
            new Uri(portal.BaseUrl + "esito"), Convert.ToHexString(SHA256.HashData(pdf)), SignatureFormat.PAdES, "Contratto di servizio",
            "RSSMRA80A01H501U", DateTimeOffset.UtcNow.AddHours(1), CardPan: "CA00000AA", VisibleSignature: true, SignaturePage: 1,
            SignatureX: 0.25f, SignatureY: 0.5f, SignatureWidth: 0.3f, SignatureHeight: 0.1f);
        var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        client.DefaultRequestHeaders.Add("Origin", origin);
        return (window, client, portal, request);
    }

    private void Close(MainWindow window, HttpClient client, FakePortal portal)
    {
        window.Close();
        client.Dispose();
        portal.Dispose();
        Directory.Delete(_folder, true);
    }
}
