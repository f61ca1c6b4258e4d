namespace DrataZa.Core.Models;

public sealed record SignatureResult(
    string RequestId,
    bool Success,
    string? SignedFilePath,
    string? SignedSha256,
    string? CertificateSubject,
    string? CertificateSerialNumber,
    string? ErrorCode,
    string? ErrorMessage);
