/*
 * Connects the window to the local service. It starts the service when the window opens and shows
 * where it listens, disposes it on close, and turns an accepted portal request into a filled-in
 * signing form. _portalRequest holds the request in progress. AcceptPortalRequest claims it
 * atomically on the service's handler thread, TakePortalRequestAsync downloads, checks and loads
 * the document on the UI thread, and ShowOutcomeAsync releases it and posts the result to the
 * request's callback.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using DrataZa.Core.Models;
using DrataZa.Desktop.Services;

namespace DrataZa.Desktop.Views;

public sealed partial class MainWindow
{
    /// <summary>
    /// Assigned in the MainWindow constructor, before InitializeLocalApi subscribes to the window's
    /// events.
    /// </summary>
    private readonly LocalApiService _localApi;
    /// <summary>
    /// Null means the window is free. It is cleared by ShowOutcomeAsync, and also when the user
    /// picks a file in SelectFileAsync.
    /// </summary>
    private SignatureRequest? _portalRequest;

    private void InitializeLocalApi()
    {
        // The service starts on Opened rather than in the constructor, and the text shows either
        // the address or why the start failed.
        Opened += (_, _) => Get<TextBlock>("ApiText").Text = StartLocalApi();
        Closed += (_, _) => _localApi.Dispose();
    }

    private string StartLocalApi()
    {
        try
        {
            _localApi.Start();
            return $"In ascolto su {_localApi.Address}";
        }
        catch (Exception ex)
        {
            // A start failure, for example a port already in use, becomes status text instead of
            // an exception.
            return $"Servizio locale non avviato su {_localApi.Address}: {ex.Message}";
        }
    }

    // Called by the local service: the window takes one request at a time.
    private bool AcceptPortalRequest(SignatureRequest request)
    {
        // CompareExchange stores the request only into an empty slot. Of two concurrent POST /sign
        // calls only one wins, and the other gets false, which the service answers with 409.
        if (Interlocked.CompareExchange(ref _portalRequest, request, null) is not null)
        {
            return false;
        }

        // Controls can only be touched on the UI thread. Post returns at once, so the 202 goes out
        // without waiting for the download.
        Dispatcher.UIThread.Post(async () => await TakePortalRequestAsync(request));
        return true;
    }

    private async Task TakePortalRequestAsync(SignatureRequest request)
    {
        string path;
        try
        {
            // A failed download or a hash mismatch goes through ShowOutcomeAsync, which frees the
            // slot and reports the failure to the portal's callback.
            path = await _localApi.DownloadAsync(request);
        }
        catch (Exception ex)
        {
            await ShowOutcomeAsync(new SignatureResult(request.RequestId, false, ErrorCode: "document_download_failed",
                ErrorMessage: $"Download del documento non riuscito: {ex.Message}"));
            return;
        }

        if (!string.Equals(await LocalApiService.Sha256Async(path), request.OriginalSha256, StringComparison.OrdinalIgnoreCase))
        {
            await ShowOutcomeAsync(new SignatureResult(request.RequestId, false, ErrorCode: "document_hash_mismatch",
                ErrorMessage: "Il documento scaricato non corrisponde all'impronta SHA-256 attesa."));
            return;
        }

        await LoadDocumentAsync(path, request.Title);
        // The enum value is used directly as the combo index, and FormRequestAsync reads index 1
        // back as CAdES, so the combo's items must keep SignatureFormat's order.
        Get<ComboBox>("SignatureFormatComboBox").SelectedIndex = (int)request.Format;
        Get<TextBox>("CardPanTextBox").Text = request.CardPan;
        Get<CheckBox>("VisibleSignatureCheckBox").IsChecked = request.VisibleSignature;
        Get<TextBox>("SignPageTextBox").Text = request.SignaturePage.ToString();
        // Fraction keeps at most three decimals, so a request value of 0.12345 shows as "0.123".
        Get<TextBox>("SignXTextBox").Text = Fraction(request.SignatureX);
        Get<TextBox>("SignYTextBox").Text = Fraction(request.SignatureY);
        Get<TextBox>("SignWidthTextBox").Text = Fraction(request.SignatureWidth);
        Get<TextBox>("SignHeightTextBox").Text = Fraction(request.SignatureHeight);
        Get<CheckBox>("AdditionalPdfSignatureCheckBox").IsChecked = request.AllowAdditionalPdfSignature;
        // The portal's image replaces the generated one only when the request names one.
        _signatureImagePath = request.SignatureImagePath ?? _signatureImagePath;
        // Refits the marker to the placement just written.
        FitPage();
        ShowMessage("Richiesta di firma da BelveRix: inserisci il PIN e premi \"Firma e salva\".");
    }

    // Shows a signature's outcome; the outcome of a portal request also goes to its callback.
    private async Task ShowOutcomeAsync(SignatureResult result)
    {
        var outcome = result.Success ? $"Documento firmato: {result.SignedFilePath}" : result.ErrorMessage ?? "Firma non riuscita.";
        // Exchange empties the slot and returns what was in it, so each portal result is posted at
        // most once and a new request can be accepted afterwards, even if the post fails.
        if (Interlocked.Exchange(ref _portalRequest, null) is not { } request)
        {
            ShowMessage(outcome);
            return;
        }

        try
        {
            await _localApi.PostResultAsync(request, result);
            ShowMessage($"{outcome}\nEsito inviato a BelveRix.");
        }
        catch (Exception ex)
        {
            ShowMessage($"{outcome}\nInvio dell'esito a BelveRix non riuscito: {ex.Message}");
        }
    }
}
