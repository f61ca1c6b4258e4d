/*
 * Binds the native CIE library's PAdES signing export, which takes input and output PDF paths,
 * PIN, PAN, a signature box on a page, an image path and an int flag.
 */
using System.Runtime.InteropServices;

namespace DrataZa.Native;

internal static class CieNativeBridge
{
    [DllImport("DrataZa.Cie.Native", EntryPoint = "drataza_pdf_pades", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int SignPdfPades(
        string inputPdf,
        string outputPdf,
        string pin,
        string pan,
        int page,
        float x,
        float y,
        float width,
        float height,
        string imagePath,
        int allowAdditionalSignature);
}
