/*
 * Handles the document and the signature placement: loading a picked or downloaded file, rendering
 * its pages for the preview, moving a signature marker by click or through five fields, and
 * signing. The fields hold a 1-based page number and positions and sizes as fractions of the
 * page's width and height. FitPage turns them into canvas pixels, and PlaceSignature turns a click
 * back into them. SignDocumentAsync builds a SignatureRequest from the form, signs it through the
 * provider and hands the result to ShowOutcomeAsync.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using DrataZa.Core.Models;
using DrataZa.Desktop.Services;

namespace DrataZa.Desktop.Views;

public sealed partial class MainWindow
{
    private readonly PdfPreviewRenderer _previewRenderer = new();
    /// <summary>
    /// Paths of the rendered page images, one per page; ShowPage loads them into bitmaps.
    /// </summary>
    private IReadOnlyList<string> _previewPages = [];
    /// <summary>
    /// A 0-based index; the page field and the page counter add 1.
    /// </summary>
    private int _pageIndex;
    /// <summary>
    /// SignDocumentAsync reads this with "!" and expects a loaded document.
    /// </summary>
    private string? _documentPath;
    private string? _signatureImagePath;

    private void InitializeSigning()
    {
        // The signature image is generated once, from the signer name present at start-up and the
        // current time, and is kept as a file path.
        _signatureImagePath = new SignatureImageGenerator().Generate(Get<TextBox>("SignerNameTextBox").Text ?? "", DateTimeOffset.Now);
        Get<Image>("SignatureImagePreview").Source = new Bitmap(_signatureImagePath);

        Get<Button>("SelectPdfButton").Click += async (_, _) => await SelectFileAsync();
        Get<Button>("PreviewPreviousButton").Click += (_, _) => ShowPage(_pageIndex - 1);
        Get<Button>("PreviewNextButton").Click += (_, _) => ShowPage(_pageIndex + 1);
        Get<Canvas>("PreviewCanvas").SizeChanged += (_, _) => FitPage();
        // A click on the preview places the signature there.
        Get<Canvas>("PreviewCanvas").PointerPressed += (_, e) => PlaceSignature(e.GetPosition(Get<Canvas>("PreviewCanvas")));
        Get<Button>("SignPdfButton").Click += async (_, _) => await SignDocumentAsync();
        Get<CheckBox>("VisibleSignatureCheckBox").IsCheckedChanged += (_, _) => FitPage();
        foreach (var field in new[] { "SignPageTextBox", "SignXTextBox", "SignYTextBox", "SignWidthTextBox", "SignHeightTextBox" })
        {
            // Each edit of a placement field refits the marker; text that does not parse leaves it
            // where it was.
            Get<TextBox>(field).TextChanged += (_, _) => FitPage();
        }
    }

    private async Task SelectFileAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Scegli il documento da firmare",
            FileTypeFilter = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }, FilePickerFileTypes.All]
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            // Picking a local file drops any pending portal request, so that request's outcome is
            // never posted.
            _portalRequest = null;
            await LoadDocumentAsync(path);
        }
    }

    /// <summary>
    /// Resets the form for a new document and shows the loading panel, then renders every page. On
    /// failure the preview is hidden and the error shown; in either case the finally hides the
    /// loader. The visible-signature box is unticked on every load, and TakePortalRequestAsync sets
    /// it again afterwards.
    /// </summary>
    internal async Task LoadDocumentAsync(string path, string? title = null)
    {
        _documentPath = path;
        _previewPages = [];
        // Set before rendering, so the panel is visible while the loader shows.
        _previewVisible = true;
        Get<TextBlock>("SelectedPdfText").Text = title ?? path;
        Get<CheckBox>("VisibleSignatureCheckBox").IsChecked = false;
        Get<Button>("SignPdfButton").IsVisible = Get<Button>("SignPdfButton").IsEnabled = true;
        Get<Grid>("VisibleSignatureOptionsPanel").IsVisible = true;
        Get<Border>("SignResultPanel").IsVisible = false;
        Get<Image>("PdfPreviewImage").Source = null;
        Get<Border>("PreviewLoadingPanel").IsVisible = true;
        UpdatePreviewAndDetailsPanel();

        try
        {
            _previewPages = await _previewRenderer.RenderAsync(path, Guid.NewGuid().ToString("N"), CancellationToken.None);
            ShowPage(0);
        }
        catch (Exception ex)
        {
            _previewVisible = false;
            ShowMessage(ex.Message);
        }
        finally
        {
            Get<Border>("PreviewLoadingPanel").IsVisible = false;
            UpdatePreviewAndDetailsPanel();
        }
    }

    private void ShowPage(int index)
    {
        if (_previewPages.Count == 0)
        {
            return;
        }

        // Clamping keeps Previous on the first page and Next on the last from moving; with 3
        // pages, an index of 3 becomes 2.
        _pageIndex = Math.Clamp(index, 0, _previewPages.Count - 1);
        Get<Image>("PdfPreviewImage").Source = new Bitmap(_previewPages[_pageIndex]);
        Get<TextBlock>("PreviewPageText").Text = $"{_pageIndex + 1} / {_previewPages.Count}";
        FitPage();
    }

    // The image fills the canvas; the marker stands where the placement fields put it, on the page they name.
    // A field that is not a number (yet), or a size the marker cannot take, leaves the marker as it is.
    private void FitPage()
    {
        // The image is resized to the canvas on each call, so a resize, a page change or an edit
        // all lay it out again.
        var canvas = Get<Canvas>("PreviewCanvas");
        var image = Get<Image>("PdfPreviewImage");
        (image.Width, image.Height) = (canvas.Bounds.Width, canvas.Bounds.Height);

        var marker = Get<Border>("SignatureMarker");
        try
        {
            // The page field is compared as a float with the 1-based page, so "2" or "2.0" shows
            // the marker while _pageIndex is 1, and "1.5" never shows it. If parsing throws here,
            // the marker keeps its previous visibility.
            marker.IsVisible = image.Source is not null
                && Get<CheckBox>("VisibleSignatureCheckBox").IsChecked == true
                && Field("SignPageTextBox") == _pageIndex + 1;
            if (marker.IsVisible)
            {
                var page = PageRect();
                // Fractions scale to the drawn page, not to the canvas: a page drawn at X 100 and
                // 400 wide, with 0.25 in the field, puts the left edge at 200.
                Canvas.SetLeft(marker, page.X + Field("SignXTextBox") * page.Width);
                Canvas.SetTop(marker, page.Y + Field("SignYTextBox") * page.Height);
                marker.Width = Field("SignWidthTextBox") * page.Width;
                marker.Height = Field("SignHeightTextBox") * page.Height;
            }
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
        }
    }

    /// <summary>
    /// The click point becomes the marker's top-left corner, and the marker keeps its current size,
    /// rewritten as fractions. With the page drawn at (100, 0) at 400×566, a click at (300, 283)
    /// gives X 0.5 and Y 0.5.
    /// </summary>
    private void PlaceSignature(Point point)
    {
        if (Get<Image>("PdfPreviewImage").Source is null)
        {
            return;
        }

        var page = PageRect();
        // Clicks on the empty bands beside or above the drawn page are ignored.
        if (!page.Contains(point))
        {
            return;
        }

        var marker = Get<Border>("SignatureMarker");
        Get<TextBox>("SignPageTextBox").Text = (_pageIndex + 1).ToString(CultureInfo.InvariantCulture);
        Get<TextBox>("SignXTextBox").Text = Fraction((point.X - page.X) / page.Width);
        Get<TextBox>("SignYTextBox").Text = Fraction((point.Y - page.Y) / page.Height);
        Get<TextBox>("SignWidthTextBox").Text = Fraction(marker.Width / page.Width);
        Get<TextBox>("SignHeightTextBox").Text = Fraction(marker.Height / page.Height);
        // Ticked last: ticking fits the marker at once, and the size above must be read from it first.
        Get<CheckBox>("VisibleSignatureCheckBox").IsChecked = true;
        FitPage();
    }

    // Where the page stands in the canvas: the image draws it uniformly scaled and centred.
    private Rect PageRect()
    {
        // The uniform scale is the smaller ratio. A 600×800 page in a 900×800 canvas scales by
        // min(1.5, 1) = 1 and sits at (150, 0). Callers make sure an image is loaded.
        var canvas = Get<Canvas>("PreviewCanvas").Bounds.Size;
        var size = Get<Image>("PdfPreviewImage").Source!.Size;
        var shown = size * Math.Min(canvas.Width / size.Width, canvas.Height / size.Height);
        return new Rect(new Point((canvas.Width - shown.Width) / 2, (canvas.Height - shown.Height) / 2), shown);
    }

    /// <summary>
    /// Invariant culture means the decimal separator is "."; empty or non-numeric text throws
    /// FormatException.
    /// </summary>
    private float Field(string name) => float.Parse(Get<TextBox>(name).Text ?? "", CultureInfo.InvariantCulture);

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 0.5 gives "0.5", and one third gives
    /// "0.333".
    /// </summary>
    private static string Fraction(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private async Task SignDocumentAsync()
    {
        var path = _documentPath!;
        // The button stays off while signing, so a second click cannot start another run; it comes
        // back whatever the outcome.
        Get<Button>("SignPdfButton").IsEnabled = false;
        SignatureResult result;
        try
        {
            var request = await FormRequestAsync(path);
            // The signed output goes to the document's own folder, which for a portal request is
            // its temporary download folder.
            result = await _provider.SignAsync(request, path, Path.GetDirectoryName(path)!, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Any failure, including a placement field that does not parse, becomes a
            // sign_exception result with the portal request's id, or "" for a local file.
            result = new SignatureResult(_portalRequest?.RequestId ?? "", false, ErrorCode: "sign_exception", ErrorMessage: ex.Message);
        }

        Get<Button>("SignPdfButton").IsEnabled = true;
        await ShowOutcomeAsync(result);
    }

    // The request of the portal, or of a file chosen here, with what the form holds.
    private async Task<SignatureRequest> FormRequestAsync(string path)
    {
        // A local file gets a new id, its own path as a file URI, about:blank as callback, its own
        // hash and no expiry. Either request then takes the format, PAN, PIN, placement, image and
        // additional-signature choice from the form. The page is truncated, so "2.9" gives 2, and
        // any combo index other than 1 means PAdES.
        var request = _portalRequest ?? new SignatureRequest(
            Guid.NewGuid().ToString("N"),
            Token: "",
            DocumentUrl: new Uri(path),
            CallbackUrl: new Uri("about:blank"),
            OriginalSha256: await LocalApiService.Sha256Async(path),
            Format: SignatureFormat.PAdES,
            Title: Path.GetFileName(path),
            SignerFiscalCode: "",
            ExpiresAt: DateTimeOffset.MaxValue);

        return request with
        {
            Format = Get<ComboBox>("SignatureFormatComboBox").SelectedIndex == 1 ? SignatureFormat.CAdES : SignatureFormat.PAdES,
            CardPan = Get<TextBox>("CardPanTextBox").Text ?? "",
            Pin = Get<TextBox>("PinTextBox").Text ?? "",
            VisibleSignature = Get<CheckBox>("VisibleSignatureCheckBox").IsChecked == true,
            SignaturePage = (int)Field("SignPageTextBox"),
            SignatureX = Field("SignXTextBox"),
            SignatureY = Field("SignYTextBox"),
            SignatureWidth = Field("SignWidthTextBox"),
            SignatureHeight = Field("SignHeightTextBox"),
            SignatureImagePath = _signatureImagePath,
            AllowAdditionalPdfSignature = Get<CheckBox>("AdditionalPdfSignatureCheckBox").IsChecked == true
        };
    }
}
