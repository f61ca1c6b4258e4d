/*
 * Carries the inputs for one signing job: document and callback addresses, the expected SHA-256,
 * format, title, signer fiscal code, expiry, and optional card, PIN and visible-signature
 * placement.
 */
namespace DrataZa.Core.Models;

/// <summary>
/// Being a positional record, it gets value equality across every field; each parameter after
/// ExpiresAt is optional.
/// </summary>
public sealed record SignatureRequest(
    string RequestId,
    string Token,
    Uri DocumentUrl,
    Uri CallbackUrl,
    string OriginalSha256,
    SignatureFormat Format,
    string Title,
    string SignerFiscalCode,
	DateTimeOffset ExpiresAt,
	string CardPan = "",
	string Pin = "",
	bool VisibleSignature = false,
	int SignaturePage = 0,
	float SignatureX = 0f,
	float SignatureY = 0f,
	float SignatureWidth = 0f,
	float SignatureHeight = 0f,
	string? SignatureImagePath = null,
	bool AllowAdditionalPdfSignature = false);
