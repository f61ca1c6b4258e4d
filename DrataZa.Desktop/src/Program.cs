/*
 * Starts the Avalonia desktop app after registering a per-user Windows URL protocol that launches
 * this executable. With the --register-protocol argument it only registers and exits. Registration
 * first deletes an older protocol key, and any failure is swallowed so startup continues.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Logging;
using Microsoft.Win32;

namespace DrataZa.Desktop;

internal static class Program
{
    private const string LegacyProtocolKey = "Software\\Classes\\drataza";
    private const string ProtocolKey = "Software\\Classes\\belverix-sign";

    [STAThread]
    public static void Main(string[] args)
    {
        // The flag may appear anywhere in args and is matched case-insensitively.
        if (args.Any(arg => string.Equals(arg, "--register-protocol", StringComparison.OrdinalIgnoreCase)))
        {
            RegisterWindowsProtocol();
            return;
        }

        RegisterWindowsProtocol();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace(LogEventLevel.Warning);

    /// <summary>
    /// Returns true only when the keys were written; non-Windows, a missing process path or a
    /// dotnet.exe host return false.
    /// </summary>
    private static bool RegisterWindowsProtocol()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return false;
        }

        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath)
            || !File.Exists(executablePath)
            || string.Equals(Path.GetFileName(executablePath), "dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // Passing false makes the deletion a no-op when the old key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(LegacyProtocolKey, false);

            using var protocolKey = Registry.CurrentUser.CreateSubKey(ProtocolKey, true)
                ?? throw new InvalidOperationException("Impossibile creare la chiave belverix-sign.");
            protocolKey.SetValue("", "URL:CytaBex");
            // The empty URL Protocol value is what marks the key as a URL scheme.
            protocolKey.SetValue("URL Protocol", "");

            using var commandKey = protocolKey.CreateSubKey("shell\\open\\command", true)
                ?? throw new InvalidOperationException("Impossibile creare il comando belverix-sign.");
            // Quoting both parts keeps spaces intact, and Windows replaces %1 with the full URL.
            commandKey.SetValue("", "\"" + executablePath + "\" \"%1\"");
            return true;
        }
        catch
        {
            return false;
        }
    }
}
