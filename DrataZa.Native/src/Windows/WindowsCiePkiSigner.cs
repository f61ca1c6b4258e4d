/*
 * Wraps the CIEPKI.dll exports for signing, pairing and disabling a card behind synchronous static
 * methods. The library is loaded lazily from the path WindowsCiePaths resolves, and each export is
 * bound to a delegate on first use. Progress and completion callbacks are passed as no-ops, except
 * during pairing, where the completion callback captures the paired PAN.
 */
using System.Runtime.InteropServices;

namespace DrataZa.Native.Windows;

internal static class WindowsCiePkiSigner
{
    public static int SignPdfPades(
        string inputPdf,
        string outputPdf,
        string pin,
        string pan,
        int page,
        float x,
        float y,
        float width,
        float height,
        string? imagePath)
    {
        // Both callbacks ignore their arguments and return 0, so the method's result is only the
        // export's integer return code.
        ProgressCallback progress = (_, _) => 0;
        SignCompletedCallback completed = _ => 0;
        return FirmaConCie.Value(
            inputPdf,
            "pdf",
            pin,
            pan,
            page,
            x,
            y,
            width,
            height,
            imagePath,
            outputPdf,
            progress,
            completed);
    }

    public static int SignCades(string inputFile, string outputFile, string pin, string pan)
    {
        ProgressCallback progress = (_, _) => 0;
        SignCompletedCallback completed = _ => 0;
        // Uses the same export as SignPdfPades, but with type "p7m", a zeroed page and rectangle,
        // and no image path.
        return FirmaConCie.Value(
            inputFile,
            "p7m",
            pin,
            pan,
            0,
            0,
            0,
            0,
            0,
            null,
            outputFile,
            progress,
            completed);
    }

    public static PairingResult PairCie(string pin)
    {
        var pairedPan = "";
        // The export receives this one-element array. Whatever is in attempts[0] after the call
        // becomes AttemptsLeft, so it stays 0 if nothing is written.
        var attempts = new[] { 0 };
        var progress = new ProgressCallback((_, _) => 0);
        // Only the PAN argument is kept. If the callback never fires, Pan stays the empty string.
        var completed = new PairingCompletedCallback((pan, _, _) =>
        {
            pairedPan = pan;
            return 0;
        });
        var result = AbbinaCie.Value(null, pin, attempts, progress, completed);
        return new PairingResult(
            result,
            pairedPan,
            attempts[0]);
    }

    public static int DisableCie(string pan)
    {
        return DisabilitaCie.Value(pan);
    }

    public static string GetEnrolledPan() => "";

    public static IReadOnlyList<string> GetCachedPans()
    {
        // For example, a file 1234.cache in %PROGRAMDATA%\CIEPKI yields the PAN 1234, while a file
        // named just .cache yields an empty name and is dropped by the filter.
        var cacheDirectory = Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\CIEPKI");
        if (!Directory.Exists(cacheDirectory))
        {
            return Array.Empty<string>();
        }

        // Subdirectories are not searched. Cast<string> only narrows the nullable element type
        // returned by GetFileNameWithoutExtension.
        return Directory.EnumerateFiles(cacheDirectory, "*.cache", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileNameWithoutExtension)
            .Where(pan => !string.IsNullOrWhiteSpace(pan))
            .Cast<string>()
            .ToArray();
    }

    /// <summary>
    /// The library is loaded at most once. A missing DLL throws DllNotFoundException on first use,
    /// and because Lazy caches factory exceptions, later calls rethrow it instead of retrying.
    /// </summary>
    private static readonly Lazy<nint> CiePkiLibrary = new(
        () => NativeLibrary.Load(
            WindowsCiePaths.ResolveCiePkiDllPath()
            ?? throw new DllNotFoundException("CIEPKI.dll non disponibile.")));

    private static readonly Lazy<FirmaConCieDelegate> FirmaConCie = new(() => GetExport<FirmaConCieDelegate>("firmaConCIE"));
    private static readonly Lazy<AbbinaCieDelegate> AbbinaCie = new(() => GetExport<AbbinaCieDelegate>("AbbinaCIE"));
    private static readonly Lazy<DisabilitaCieDelegate> DisabilitaCie = new(() => GetExport<DisabilitaCieDelegate>("DisabilitaCIE"));

    /// <summary>
    /// Forces the library load through CiePkiLibrary and then looks up the named export. A missing
    /// name makes NativeLibrary.GetExport throw EntryPointNotFoundException.
    /// </summary>
    private static TDelegate GetExport<TDelegate>(string exportName)
        where TDelegate : Delegate
    {
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(NativeLibrary.GetExport(CiePkiLibrary.Value, exportName));
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private delegate int FirmaConCieDelegate(
        string inFilePath,
        string type,
        string pin,
        string pan,
        int page,
        float x,
        float y,
        float w,
        float h,
        string? imagePathFile,
        string outFilePath,
        ProgressCallback progressCallBack,
        SignCompletedCallback signCompletedCallBack);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private delegate int AbbinaCieDelegate(
        string? pan,
        string pin,
        int[] attempts,
        ProgressCallback progressCallBack,
        PairingCompletedCallback completedCallBack);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private delegate int DisabilitaCieDelegate(string pan);

    private delegate long ProgressCallback(int progress, string message);
    private delegate long SignCompletedCallback(int retValue);
    private delegate long PairingCompletedCallback(string pan, string name, string efSeriale);

    public sealed record PairingResult(int Result, string Pan, int AttemptsLeft);
}
