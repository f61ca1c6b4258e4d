/*
 * Exposes the assembly version as a fixed string.
 */
namespace DrataZa.Desktop;

internal static class ThisAssembly
{
    public static string Version => "1.0.35";
}
