/*
 * Sets the contract a signing backend fulfils: a provider name, a reader-status query, card
 * pairing and unpairing by card number, and signing a file. Each operation is asynchronous and
 * takes a cancellation token.
 */
using DrataZa.Core.Models;

namespace DrataZa.Core.Services;

public interface ICieSignatureProvider
{
    string ProviderName { get; }

    Task<CieReaderStatus> GetReaderStatusAsync(CancellationToken cancellationToken);

    Task<CiePairingResult> PairAsync(string cardPan, string pin, CancellationToken cancellationToken);

    Task<CiePairingResult> UnpairAsync(string cardPan, CancellationToken cancellationToken);

    /// <summary>
    /// Signing works on a local input file path and an output directory passed in alongside the
    /// request, not on its DocumentUrl.
    /// </summary>
    Task<SignatureResult> SignAsync(
        SignatureRequest request,
        string inputFilePath,
        string outputDirectory,
        CancellationToken cancellationToken);
}
