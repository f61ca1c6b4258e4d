/*
 * Renders the pages of a PDF to PNG files in a per-request temp folder for preview. RenderAsync
 * moves the work to the thread pool and serializes it through one static semaphore shared by all
 * instances, so library setup and every load, render and close run one call at a time. RenderPages
 * opens the document, RenderPage rasterizes each page into a native bitmap, and SaveBitmapAsPng
 * copies its pixels into a Skia bitmap and encodes the file. The returned list holds the PNG paths
 * in page order.
 */
using PDFiumCore;
using static PDFiumCore.fpdfview;

namespace DrataZa.Desktop.Services;

internal sealed class PdfPreviewRenderer
{
    /// <summary>
    /// Pixel size is the page size in points times RenderDpi / PdfPointDpi, i.e. 120 / 72 ≈ 1.667
    /// pixels per point, since PDF user space has 72 points per inch.
    /// </summary>
    private const float RenderDpi = 120f;
    private const float PdfPointDpi = 72f;
    private static readonly SemaphoreSlim RenderLock = new(1, 1);
    /// <summary>
    /// Read and set only inside RenderLock, so library initialization runs once per process.
    /// </summary>
    private static bool _libraryInitialized;

    public async Task<IReadOnlyList<string>> RenderAsync(string pdfPath, string requestId, CancellationToken cancellationToken)
    {
        return await Task.Run(async () =>
        {
            // Awaited outside the try, so a cancellation while waiting throws without reaching
            // Release, which would otherwise free a slot never taken.
            await RenderLock.WaitAsync(cancellationToken);

            try
            {
                EnsureLibraryInitialized();
                return RenderPages(pdfPath, requestId, cancellationToken);
            }
            finally
            {
                RenderLock.Release();
            }
        }, cancellationToken);
    }

    private static IReadOnlyList<string> RenderPages(string pdfPath, string requestId, CancellationToken cancellationToken)
    {
        var outputDirectory = Path.Combine(Path.GetTempPath(), "CytaBex", "preview", requestId);

        // Clearing the folder first keeps PNGs from an earlier render with the same requestId,
        // such as a longer document, from mixing with the new pages.
        if (Directory.Exists(outputDirectory))
            Directory.Delete(outputDirectory, true);

        Directory.CreateDirectory(outputDirectory);

        var document = FPDF_LoadDocument(pdfPath, null);

        if (document.__Instance == IntPtr.Zero)
            throw new InvalidOperationException($"Impossibile aprire il PDF per l'anteprima. Codice PDFium: {FPDF_GetLastError()}.");

        var imagePaths = new List<string>();

        try
        {
            var pageCount = FPDF_GetPageCount(document);

            for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                // Checked before each page; cancelling throws OperationCanceledException, still
                // closes the document in the finally, and leaves the PNGs already written on disk.
                cancellationToken.ThrowIfCancellationRequested();

                // Zero-padded so name order matches page order: index 2 gives page-0003.png.
                var imagePath = Path.Combine(outputDirectory, $"page-{pageIndex + 1:D4}.png");
                RenderPage(document, pageIndex, imagePath);
                imagePaths.Add(imagePath);
            }
        }
        finally
        {
            FPDF_CloseDocument(document);
        }

        return imagePaths;
    }

    private static void RenderPage(FpdfDocumentT document, int pageIndex, string imagePath)
    {
        var page = FPDF_LoadPage(document, pageIndex);

        if (page.__Instance == IntPtr.Zero)
            throw new InvalidOperationException($"Impossibile caricare la pagina {pageIndex + 1} del PDF.");

        try
        {
            // Example: an A4 page of 595.28 x 841.89 points becomes ceil(992.13) x ceil(1403.15) =
            // 993 x 1404 pixels; Math.Max keeps a zero-sized page at 1 pixel.
            var width = Math.Max(1, (int)Math.Ceiling(FPDF_GetPageWidthF(page) * RenderDpi / PdfPointDpi));
            var height = Math.Max(1, (int)Math.Ceiling(FPDF_GetPageHeightF(page) * RenderDpi / PdfPointDpi));
            // Format 4 is PDFium's BGRA layout, matching the Bgra8888 Skia bitmap; stride 0 with
            // no external buffer lets PDFium allocate the memory.
            var bitmap = FPDFBitmapCreateEx(width, height, 4, IntPtr.Zero, 0);

            if (bitmap.__Instance == IntPtr.Zero)
                throw new InvalidOperationException($"Impossibile creare l'immagine della pagina {pageIndex + 1}.");

            try
            {
                // Filled opaque white first so areas the page leaves unpainted come out white
                // instead of transparent.
                FPDFBitmapFillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                // No rotation; flag 1 (FPDF_ANNOT) also draws the page's annotations.
                FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, 1);
                SaveBitmapAsPng(bitmap, width, height, imagePath);
            }
            finally
            {
                FPDFBitmapDestroy(bitmap);
            }
        }
        finally
        {
            FPDF_ClosePage(page);
        }
    }

    private static void SaveBitmapAsPng(FpdfBitmapT bitmap, int width, int height, string imagePath)
    {
        var stride = FPDFBitmapGetStride(bitmap);
        var buffer = FPDFBitmapGetBuffer(bitmap);

        if (buffer == IntPtr.Zero || stride <= 0)
            throw new InvalidOperationException("PDFium non ha restituito i dati immagine dell'anteprima.");

        // The pixels are copied while the PDFium bitmap is still alive; RenderPage destroys it
        // only after this method returns.
        var bytes = new byte[stride * height];
        System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, bytes.Length);

        using var skBitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, skBitmap.GetPixels(), bytes.Length);

        using var image = SkiaSharp.SKImage.FromBitmap(skBitmap);
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 92);
        using var output = File.Create(imagePath);
        data.SaveTo(output);
    }

    /// <summary>
    /// Has no locking of its own; RenderAsync calls it only while holding RenderLock.
    /// </summary>
    private static void EnsureLibraryInitialized()
    {
        if (_libraryInitialized)
            return;

        FPDF_InitLibrary();
        _libraryInitialized = true;
    }
}
