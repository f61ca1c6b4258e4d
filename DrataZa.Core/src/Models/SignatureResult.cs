/*
 * Reports a signing outcome for one RequestId: a success flag plus output path, hash, certificate
 * subject and serial, and error code and message, all null by default.
 */
namespace DrataZa.Core.Models;

public sealed record SignatureResult(
    string RequestId,
    bool Success,
    string? SignedFilePath = null,
    string? SignedSha256 = null,
    string? CertificateSubject = null,
    string? CertificateSerialNumber = null,
    string? ErrorCode = null,
    string? ErrorMessage = null);
