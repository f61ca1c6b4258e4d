/*
 * Chooses the CIE signature provider for the running operating system and supplies a fallback for
 * every other platform. CreateDefault checks Windows first, then macOS, and otherwise returns
 * UnsupportedCieSignatureProvider, whose operations all complete at once with a failure result
 * instead of throwing.
 */
using System.Runtime.InteropServices;
using DrataZa.Core.Models;
using DrataZa.Core.Services;
using DrataZa.Native.Mac;
using DrataZa.Native.Windows;

namespace DrataZa.Native;

public static class CieSignatureProviderFactory
{
    /// <summary>
    /// Builds a new provider on each call and caches nothing, so a caller that wants one shared
    /// instance has to keep it.
    /// </summary>
    public static ICieSignatureProvider CreateDefault()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new WindowsCieSignatureProvider();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return new MacCieSignatureProvider();
        }

        // Any other OS, such as Linux, lands here, and the OS description string is carried into
        // the reader status.
        return new UnsupportedCieSignatureProvider(RuntimeInformation.OSDescription);
    }
}

internal sealed class UnsupportedCieSignatureProvider(string platform) : ICieSignatureProvider
{
    public string ProviderName => "Unsupported";

    public Task<CieReaderStatus> GetReaderStatusAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(new CieReaderStatus(false, false, false, platform, "Sistema operativo non supportato."));
    }

    public Task<CiePairingResult> PairAsync(string cardPan, string pin, CancellationToken cancellationToken)
    {
        return Task.FromResult(new CiePairingResult(false, null, "unsupported_platform", "BelveRixSign supporta Windows e macOS."));
    }

    public Task<CiePairingResult> UnpairAsync(string cardPan, CancellationToken cancellationToken)
    {
        return Task.FromResult(new CiePairingResult(false, null, "unsupported_platform", "BelveRixSign supporta Windows e macOS."));
    }

    public Task<SignatureResult> SignAsync(SignatureRequest request, string inputFilePath, string outputDirectory, CancellationToken cancellationToken)
    {
        // The request id is echoed back so the caller can match the failure to its request.
        return Task.FromResult(new SignatureResult(request.RequestId, false, null, null, null, null, "unsupported_platform", "BelveRixSign supporta Windows e macOS."));
    }
}
