/*
 * Builds the main window and wires its status and CIE pairing actions; the signing and
 * local-service parts are initialised from the constructor. One provider instance serves status,
 * pairing, signing and the service's /status. The local service is created before
 * InitializeLocalApi subscribes to the window's events, and controls are looked up by name only
 * after BuildLayout. Every action reports through the single result panel that ShowMessage fills.
 */
using Avalonia.Controls;
using Avalonia.Media;
using DrataZa.Core.Models;
using DrataZa.Core.Services;
using DrataZa.Desktop.Services;
using DrataZa.Native;

namespace DrataZa.Desktop.Views;

public sealed partial class MainWindow
{
    private readonly ICieSignatureProvider _provider = CieSignatureProviderFactory.CreateDefault();
    /// <summary>
    /// Whether the document preview should show; UpdatePreviewAndDetailsPanel reads it.
    /// </summary>
    private bool _previewVisible;

    public MainWindow()
    {
        // AcceptPortalRequest becomes the service's accept callback, so POST /sign lands in the
        // window.
        _localApi = new LocalApiService(_provider, AcceptPortalRequest);
        BuildLayout();
        Get<TextBlock>("VersionText").Text = $"v{ThisAssembly.Version}";
        Get<TextBlock>("ProviderText").Text = $"Provider: {_provider.ProviderName}";
        // The technical details start hidden; ToggleDetails shows them.
        Get<Border>("LocalApiPanel").IsVisible = false;
        InitializeSigning();
        InitializeLocalApi();

        Get<Button>("RefreshButton").Click += async (_, _) => await RefreshStatusAsync();
        Get<Button>("TechnicalDetailsButton").Click += (_, _) => ToggleDetails();
        // Pairing sends the PAN and PIN typed in the form, and unpairing sends only the PAN. Both
        // results go through ShowPairing.
        Get<Button>("PairCieButton").Click += async (_, _) => ShowPairing(
            await _provider.PairAsync(Get<TextBox>("CardPanTextBox").Text ?? "", Get<TextBox>("PinTextBox").Text ?? "", CancellationToken.None),
            "CIE abbinata");
        Get<Button>("UnpairCieButton").Click += async (_, _) => ShowPairing(
            await _provider.UnpairAsync(Get<TextBox>("CardPanTextBox").Text ?? "", CancellationToken.None),
            "Abbinamento CIE rimosso");
        // Opened has two handlers, this status check and the local service start.
        Opened += async (_, _) => await RefreshStatusAsync();
    }

    /// <summary>
    /// A name missing from the layout gives null here, despite the "!".
    /// </summary>
    private T Get<T>(string name) where T : Control => this.FindControl<T>(name)!;

    private async Task RefreshStatusAsync()
    {
        try
        {
            var status = await _provider.GetReaderStatusAsync(CancellationToken.None);
            // A missing middleware shows in the "bad" colour, while a missing reader or card shows
            // in the "warn" colour.
            ShowState("MiddlewareStatusText", status.CiePkiAvailable, "Disponibile", "Assente", "BadBrush");
            ShowState("ReaderStatusText", status.ReaderAvailable, "Collegato", "Assente", "WarnBrush");
            ShowState("CardStatusText", status.CardPresent, "Presente", "Assente", "WarnBrush");
            // The device is "ready" only when all three checks are true.
            Get<TextBlock>("OverallStatusText").Text = status is { CiePkiAvailable: true, ReaderAvailable: true, CardPresent: true }
                ? "Pronto per la firma"
                : "Dispositivo non pronto";
            Get<TextBlock>("DetailText").Text = $"{status.PlatformDescription}\n{status.AdapterDetail}";
        }
        catch (Exception ex)
        {
            Get<TextBlock>("OverallStatusText").Text = "Controllo non riuscito";
            ShowMessage($"Controllo del dispositivo non riuscito: {ex.Message}");
        }
    }

    private void ShowState(string name, bool ok, string okText, string missingText, string missingBrush)
    {
        var text = Get<TextBlock>(name);
        text.Text = ok ? okText : missingText;
        // A missing key, or a resource that is not a brush, gives a null foreground.
        text.Foreground = this.FindResource(ok ? "GoodBrush" : missingBrush) as IBrush;
    }

    private void ToggleDetails()
    {
        var details = Get<Border>("LocalApiPanel");
        details.IsVisible = !details.IsVisible;
        UpdatePreviewAndDetailsPanel();
    }

    // The panel holds the preview (its first child), shown with a document, and the details.
    private void UpdatePreviewAndDetailsPanel()
    {
        var panel = Get<Grid>("PreviewAndDetailsPanel");
        // Children[0] is the preview. The panel shows when either the preview or the details are
        // visible, so with no document and the details hidden the whole panel is gone.
        panel.Children[0].IsVisible = _previewVisible;
        panel.IsVisible = _previewVisible || Get<Border>("LocalApiPanel").IsVisible;
    }

    private void ShowPairing(CiePairingResult result, string done)
    {
        if (result.Success)
        {
            // The PAN box takes the PAN the provider reports, which can differ in case from what
            // was typed.
            Get<TextBox>("CardPanTextBox").Text = result.CardPan;
        }

        ShowMessage(result.Success ? $"{done}: {result.CardPan}." : result.ErrorMessage ?? "Operazione CIE non riuscita.");
    }

    private void ShowMessage(string message)
    {
        // Each message replaces the previous one and reopens the panel.
        Get<TextBlock>("SignResultText").Text = message;
        Get<Border>("SignResultPanel").IsVisible = true;
    }
}
