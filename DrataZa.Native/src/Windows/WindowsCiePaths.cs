/*
 * Locates CIEPKI.dll. A copy beside the application is preferred over the System32 one, and null
 * is returned when neither file exists.
 */
namespace DrataZa.Native.Windows;

internal static class WindowsCiePaths
{
    public const string DefaultCiePkiDllPath = @"C:\Windows\System32\CIEPKI.dll";

    public static string BundledCiePkiDllPath => Path.Combine(AppContext.BaseDirectory, "CIEPKI.dll");

    public static string? ResolveCiePkiDllPath()
    {
        if (File.Exists(BundledCiePkiDllPath))
        {
            return BundledCiePkiDllPath;
        }

        return File.Exists(DefaultCiePkiDllPath) ? DefaultCiePkiDllPath : null;
    }
}
