/*
 * Result of pairing or unpairing a CIE: a success flag, the card's PAN, or an error code and
 * message.
 */
namespace DrataZa.Core.Models;

public sealed record CiePairingResult(
    bool Success,
    string? CardPan = null,
    string? ErrorCode = null,
    string? ErrorMessage = null);
