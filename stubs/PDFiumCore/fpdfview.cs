// Stand-in for the PDFiumCore package, which the package registry does not serve: only the members that
// PdfPreviewRenderer calls, bound straight to the real pdfium library of the bblanchon.PDFium.* packages.
using System.Runtime.InteropServices;

namespace PDFiumCore;

public readonly record struct FpdfDocumentT(IntPtr __Instance);

public readonly record struct FpdfPageT(IntPtr __Instance);

public readonly record struct FpdfBitmapT(IntPtr __Instance);

public static class fpdfview
{
    private const string Pdfium = "pdfium";

    [DllImport(Pdfium)]
    public static extern void FPDF_InitLibrary();

    [DllImport(Pdfium)]
    public static extern FpdfDocumentT FPDF_LoadDocument(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    [DllImport(Pdfium)]
    public static extern uint FPDF_GetLastError();

    [DllImport(Pdfium)]
    public static extern int FPDF_GetPageCount(FpdfDocumentT document);

    [DllImport(Pdfium)]
    public static extern void FPDF_CloseDocument(FpdfDocumentT document);

    [DllImport(Pdfium)]
    public static extern FpdfPageT FPDF_LoadPage(FpdfDocumentT document, int pageIndex);

    [DllImport(Pdfium)]
    public static extern float FPDF_GetPageWidthF(FpdfPageT page);

    [DllImport(Pdfium)]
    public static extern float FPDF_GetPageHeightF(FpdfPageT page);

    [DllImport(Pdfium)]
    public static extern void FPDF_ClosePage(FpdfPageT page);

    [DllImport(Pdfium)]
    public static extern void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_CreateEx")]
    public static extern FpdfBitmapT FPDFBitmapCreateEx(int width, int height, int format, IntPtr firstScan, int stride);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_FillRect")]
    public static extern int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_GetBuffer")]
    public static extern IntPtr FPDFBitmapGetBuffer(FpdfBitmapT bitmap);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_GetStride")]
    public static extern int FPDFBitmapGetStride(FpdfBitmapT bitmap);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_Destroy")]
    public static extern void FPDFBitmapDestroy(FpdfBitmapT bitmap);
}
