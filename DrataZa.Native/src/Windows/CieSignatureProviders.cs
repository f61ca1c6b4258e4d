/*
 * Implements the CIE signing provider interface twice, once for Windows and once for macOS; each
 * reports reader status, handles pairing and signs files. On Windows, pairing and signing go
 * through WindowsCiePkiSigner. An 8-digit PIN first pairs the card, then the last four digits and
 * a PAN are handed to a CAdES or PAdES signing call. That PAN comes from the pairing result or
 * from the signer's cache of paired PANs, and native integer results are turned into error codes
 * and Italian messages. Both platforms read reader status from one PC/SC pass: open a context,
 * list readers in two calls, poll their current state once, then release the context. macOS hands
 * signing to an external PAdES signer and reports pairing as not ready.
 */
using System.Runtime.InteropServices;
using System.Text;
using DrataZa.Core.Models;
using DrataZa.Core.Services;
using DrataZa.Native.External;

namespace DrataZa.Native.Windows
{
    /// <summary>
    /// Windows provider. Most failures, including missing native libraries or entry points, come
    /// back as unsuccessful result records instead of exceptions. All results are returned through
    /// completed tasks, so nothing here runs asynchronously.
    /// </summary>
    internal sealed class WindowsCieSignatureProvider : ICieSignatureProvider
    {
        public string ProviderName => "CIEPKI Windows";

        /// <summary>
        /// Combines two independent checks: whether WindowsCiePaths can resolve the signing DLL
        /// path, and what PC/SC reports about readers and cards. The PC/SC detail text is appended
        /// to the DLL message, so the caller gets one combined description string.
        /// </summary>
        public Task<CieReaderStatus> GetReaderStatusAsync(CancellationToken cancellationToken)
        {
            var ciepkiDll = WindowsCiePaths.ResolveCiePkiDllPath();
            var ciepkiExists = ciepkiDll != null;
            var smartCardStatus = ReadSmartCardStatus();
            var adapterDetail = ciepkiExists
                ? $"CIEPKI.dll disponibile: {ciepkiDll}."
                : "CIEPKI.dll non disponibile.";
            // The detail is empty only if a status record is built with an empty string. Every
            // branch of ReadSmartCardStatus sets text, so in practice the reader summary is always
            // appended.
            if (!string.IsNullOrWhiteSpace(smartCardStatus.Detail))
            {
                adapterDetail += $" {smartCardStatus.Detail}";
            }

            return Task.FromResult(new CieReaderStatus(
                CiePkiAvailable: ciepkiExists,
                ReaderAvailable: smartCardStatus.ReaderAvailable,
                CardPresent: smartCardStatus.CardPresent,
                PlatformDescription: RuntimeInformation.OSDescription,
                AdapterDetail: adapterDetail));
        }

        /// <summary>
        /// Pairing needs the full 8-digit PIN. The PAN is checked for presence only, and then used
        /// afterwards to pick a cached PAN when the middleware reports result 240.
        /// </summary>
        public Task<CiePairingResult> PairAsync(
            string cardPan,
            string pin,
            CancellationToken cancellationToken)
        {
            // Normalising strips spaces and dashes, so a PIN typed as "1234 5678" counts as 8
            // characters. Non-digit characters are not rejected here.
            var normalizedCardPan = NormalizePan(cardPan);
            var normalizedPin = NormalizePin(pin);

            if (string.IsNullOrWhiteSpace(normalizedCardPan))
            {
                return Task.FromResult(FailedPair("cie_pan_missing", "Inserisci l'IdServizi stampato sulla CIE."));
            }

            if (normalizedPin.Length != 8)
            {
                return Task.FromResult(FailedPair("cie_pin_invalid_length", "Per abbinare la CIE serve il PIN completo da 8 cifre."));
            }

            try
            {
                // Only the PIN is passed to the pairing call. The PAN that results comes from the
                // native result, not from the caller's input.
                var result = WindowsCiePkiSigner.PairCie(normalizedPin);
                // The code treats 240 as "already paired" (see the cie_already_paired code below).
                // That counts as success only if ResolveCachedPan finds a matching cached PAN, or
                // exactly one cached PAN.
                if (result.Result == 240)
                {
                    var cachedPanAfterLegacyError = ResolveCachedPan(normalizedCardPan);
                    if (!string.IsNullOrWhiteSpace(cachedPanAfterLegacyError))
                    {
                        return Task.FromResult(new CiePairingResult(
                            Success: true,
                            CardPan: cachedPanAfterLegacyError));
                    }

                    return Task.FromResult(FailedPair(
                        "cie_already_paired",
                        "La CIE risulta gia' abbinata nel middleware, ma non riesco a identificare la cache corretta."));
                }

                // Any other non-zero result goes through the shared maps. For 160 the remaining
                // attempts are included, so the message can read for example "Tentativi rimasti:
                // 2."
                if (result.Result != 0)
                {
                    return Task.FromResult(FailedPair(MapErrorCode(result.Result), MapErrorMessage(result.Result, result.AttemptsLeft)));
                }

                return Task.FromResult(new CiePairingResult(
                    Success: true,
                    CardPan: result.Pan));
            }
            catch (DllNotFoundException)
            {
                // A missing DLL or a missing export becomes its own error code, so the caller can
                // tell an installation problem apart from a card or PIN error.
                return Task.FromResult(FailedPair(
                    "ciepki_missing",
                    "Componente CIE integrato non disponibile. Reinstalla GestEduSign."));
            }
            catch (EntryPointNotFoundException)
            {
                return Task.FromResult(FailedPair(
                    "ciepki_pair_entry_missing",
                    "CIEPKI.dll non espone la funzione di abbinamento richiesta."));
            }
            catch (Exception ex)
            {
                return Task.FromResult(FailedPair("cie_pair_exception", ex.Message));
            }
        }

        /// <summary>
        /// Tries to disable pairings found in the signer's cache first, then falls back to the PAN
        /// as given. An empty or whitespace PAN means "remove the first cached pairing that can be
        /// disabled".
        /// </summary>
        public Task<CiePairingResult> UnpairAsync(string cardPan, CancellationToken cancellationToken)
        {
            // NormalizePan calls Trim on its argument, so cardPan must not be null here.
            var normalizedCardPan = NormalizePan(cardPan);

            try
            {
                // Starts at -1 so that a failure message still has a code when no cached PAN
                // matched and the fallback calls below overwrite it.
                var lastResult = -1;
                // Cached PANs are compared in normalised, case-insensitive form. "ab-12" matches a
                // cached "AB12", but the cached spelling is the one passed to DisableCie. The loop
                // stops at the first successful disable.
                foreach (var cachedPan in WindowsCiePkiSigner.GetCachedPans()
                    .Where(pan => normalizedCardPan.Length == 0 || string.Equals(NormalizePan(pan), normalizedCardPan, StringComparison.OrdinalIgnoreCase)))
                {
                    lastResult = WindowsCiePkiSigner.DisableCie(cachedPan);
                    if (lastResult == 0)
                    {
                        return Task.FromResult(new CiePairingResult(Success: true, CardPan: cachedPan));
                    }
                }

                // With no PAN given there is nothing to retry outside the cache, so an empty
                // cache, or one where every disable failed, ends here.
                if (string.IsNullOrWhiteSpace(normalizedCardPan))
                {
                    return Task.FromResult(FailedPair("cie_pairing_not_found", "Nessun abbinamento CIE trovato nella cache locale."));
                }

                // First retries with the trimmed original spelling, and only if that fails with
                // the normalised form. This covers both formats the middleware might have stored.
                lastResult = WindowsCiePkiSigner.DisableCie(cardPan.Trim());
                if (lastResult != 0)
                {
                    lastResult = WindowsCiePkiSigner.DisableCie(normalizedCardPan);
                }

                if (lastResult == 0)
                {
                    // On success the trimmed input is reported back, even when the normalised form
                    // was the one that worked.
                    return Task.FromResult(new CiePairingResult(Success: true, CardPan: cardPan.Trim()));
                }

                return Task.FromResult(FailedPair(
                    MapErrorCode(lastResult),
                    $"Rimozione abbinamento non completata. Codice: {lastResult}."));
            }
            catch (DllNotFoundException)
            {
                return Task.FromResult(FailedPair(
                    "ciepki_missing",
                    "Componente CIE integrato non disponibile. Reinstalla GestEduSign."));
            }
            catch (EntryPointNotFoundException)
            {
                return Task.FromResult(FailedPair(
                    "ciepki_unpair_entry_missing",
                    "CIEPKI.dll non espone la funzione di rimozione abbinamento richiesta."));
            }
            catch (Exception ex)
            {
                return Task.FromResult(FailedPair("cie_unpair_exception", ex.Message));
            }
        }

        /// <summary>
        /// The PIN length decides the flow. Eight digits pair first and then sign with the last
        /// four. Four digits sign directly, relying on an existing pairing. Any other length falls
        /// through the switch to the invalid-length failure.
        /// </summary>
        public Task<SignatureResult> SignAsync(
            SignatureRequest request,
            string inputFilePath,
            string outputDirectory,
            CancellationToken cancellationToken)
        {
            // The output directory is created before validation, outside any try block. Failed
            // requests can therefore still leave the directory behind, and I/O errors here
            // propagate as exceptions.
            Directory.CreateDirectory(outputDirectory);
            // CAdES keeps the full input name and adds an extension, so "doc.pdf" becomes
            // "doc.pdf.p7m". PDF output replaces the extension, so "doc.pdf" becomes
            // "doc-firmato.pdf".
            var outputFilePath = request.Format == SignatureFormat.CAdES
                ? Path.Combine(outputDirectory, Path.GetFileName(inputFilePath) + ".p7m")
                : Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(inputFilePath) + "-firmato.pdf");

            if (string.IsNullOrWhiteSpace(request.CardPan))
            {
                return Task.FromResult(Failed(request, "cie_pan_missing", "Inserisci il numero CIE/IdServizi della carta."));
            }

            // The PAN is only checked for whitespace before this point. Normalising it here means
            // ResolveCachedPan can match cached entries that are spelled differently.
            var requestedPin = NormalizePin(request.Pin);
            var normalizedRequestedPan = NormalizePan(request.CardPan);
            if (string.IsNullOrWhiteSpace(requestedPin))
            {
                return Task.FromResult(Failed(request, "cie_pin_missing", "Inserisci il PIN CIE."));
            }

            switch (requestedPin.Length)
            {
                case 4:
                case 8:
                    {
                        string signPin;
                        string signPan;
                        try
                        {
                            // These defaults cover the 4-digit path: the PIN is used as typed and
                            // the PAN is the trimmed input, unless a cached PAN matches below.
                            signPin = requestedPin;
                            signPan = request.CardPan.Trim();

                            // Preferring the cached spelling matters because the signer is given
                            // the PAN exactly as it was cached. A single cached PAN is used even
                            // when it does not match the input (see ResolveCachedPan).
                            var cachedPanForSign = ResolveCachedPan(normalizedRequestedPan);
                            if (!string.IsNullOrWhiteSpace(cachedPanForSign))
                            {
                                signPan = cachedPanForSign;
                            }

                            // Pairing runs again before every 8-digit signature, so an
                            // already-paired card reaches the 240 branch rather than failing.
                            if (requestedPin.Length == 8)
                            {
                                var pairResult = WindowsCiePkiSigner.PairCie(requestedPin);
                                if (pairResult.Result == 0)
                                {
                                    // Index-from-end slice: for "12345678" the signing PIN becomes
                                    // "5678".
                                    signPin = requestedPin[^4..];
                                    // The PAN from pairing replaces the input, or the cached value
                                    // chosen above. If pairing returned an empty PAN, the trimmed
                                    // input is used instead, not the cached value.
                                    signPan = string.IsNullOrWhiteSpace(pairResult.Pan) ? request.CardPan.Trim() : pairResult.Pan;
                                }
                                else if (pairResult.Result == 240)
                                {
                                    // Some CIE/middleware combinations report 240 after the pairing cache is already usable.
                                    // In that case the official signer accepts the last four digits and the cached CertIco.
                                    signPin = requestedPin[^4..];
                                    var cachedPan = ResolveCachedPan(normalizedRequestedPan);
                                    if (!string.IsNullOrWhiteSpace(cachedPan))
                                    {
                                        signPan = cachedPan;
                                    }
                                }
                                else
                                {
                                    // Pairing errors stop signing. An incorrect PIN (160) reports
                                    // attempts left when the native call supplied them.
                                    return Task.FromResult(Failed(
                                        request,
                                        MapErrorCode(pairResult.Result),
                                        MapErrorMessage(pairResult.Result, pairResult.AttemptsLeft)));
                                }
                            }

                            // CAdES .p7m keeps CIEPKI's native format. Additional PDF signature uses PAdES
                            // and must not be routed through CIEPKI's PDF-around-CAdES export.
                            var result = request.Format == SignatureFormat.CAdES
                                ? WindowsCiePkiSigner.SignCades(inputFilePath, outputFilePath, signPin, signPan)
                                : request.AllowAdditionalPdfSignature
                                    ? SignAdditionalPdfWithSdkWrapper(request, inputFilePath, outputFilePath, signPin, signPan)
                                    : WindowsCiePkiSigner.SignPdfPades(
                                        inputFilePath,
                                        outputFilePath,
                                        signPin,
                                        signPan,
                                        request.VisibleSignature ? request.SignaturePage : 0,
                                        request.VisibleSignature ? request.SignatureX : 0,
                                        request.VisibleSignature ? request.SignatureY : 0,
                                        request.VisibleSignature ? request.SignatureWidth : 0,
                                        request.VisibleSignature ? request.SignatureHeight : 0,
                                        request.VisibleSignature ? request.SignatureImagePath : null);

                            // Success requires both a zero result and an output file on disk. A
                            // zero result with no file therefore maps to the fallback code
                            // cie_sign_failed_0.
                            if (result != 0 || !File.Exists(outputFilePath))
                            {
                                return Task.FromResult(Failed(request, MapErrorCode(result), MapErrorMessage(result)));
                            }

                            return Task.FromResult(new SignatureResult(
                                RequestId: request.RequestId,
                                Success: true,
                                SignedFilePath: outputFilePath));
                        }
                        catch (DllNotFoundException)
                        {
                            return Task.FromResult(Failed(
                                request,
                                "ciepki_missing",
                                "Componente CIE integrato non disponibile. Reinstalla GestEduSign."));
                        }
                        catch (EntryPointNotFoundException)
                        {
                            return Task.FromResult(Failed(
                                request,
                                "ciepki_sign_entry_missing",
                                "CIEPKI.dll non espone la funzione di firma richiesta."));
                        }
                        catch (Exception ex)
                        {
                            return Task.FromResult(Failed(request, "cie_sign_exception", ex.Message));
                        }
                    }
            }

            // Reached for every PIN length other than 4 or 8, because both accepted lengths return
            // from inside the case block.
            return Task.FromResult(Failed(
                request,
                "cie_pin_invalid_length",
                "Inserisci 8 cifre del PIN CIE oppure, se la carta è già abbinata, le ultime 4."));
        }

        /// <summary>
        /// Sends PDF signing that allows an extra signature to CieNativeBridge instead of
        /// WindowsCiePkiSigner. The positioning arguments are zeroed when no visible signature is
        /// requested, the same as the direct PAdES call. The final argument 1 is passed as given.
        /// </summary>
        private static int SignAdditionalPdfWithSdkWrapper(
            SignatureRequest request,
            string inputFilePath,
            string outputFilePath,
            string signPin,
            string signPan)
        {
            try
            {
                return CieNativeBridge.SignPdfPades(
                    inputFilePath,
                    outputFilePath,
                    signPin,
                    signPan,
                    request.VisibleSignature ? request.SignaturePage : 0,
                    request.VisibleSignature ? request.SignatureX : 0,
                    request.VisibleSignature ? request.SignatureY : 0,
                    request.VisibleSignature ? request.SignatureWidth : 0,
                    request.VisibleSignature ? request.SignatureHeight : 0,
                    request.VisibleSignature ? request.SignatureImagePath : null,
                    1);
            }
            catch (DllNotFoundException)
            {
                // Load failures become the integer codes 21 and 22 instead of exceptions. The
                // caller's result check then feeds them to MapErrorMessage, which has dedicated
                // texts for these two codes.
                return 21;
            }
            catch (EntryPointNotFoundException)
            {
                return 22;
            }
        }

        /// <summary>
        /// Builds a failed signature result that keeps the request id, so the caller can match the
        /// failure to its request.
        /// </summary>
        private static SignatureResult Failed(SignatureRequest request, string code, string message) =>
            new(
                RequestId: request.RequestId,
                Success: false,
                ErrorCode: code,
                ErrorMessage: message);

        /// <summary>
        /// Pairing failures carry no PAN, only a code and a message.
        /// </summary>
        private static CiePairingResult FailedPair(string code, string message) =>
            new(
                Success: false,
                ErrorCode: code,
                ErrorMessage: message);

        /// <summary>
        /// Returns the cached PAN whose normalised form equals the requested one. If none matches,
        /// it returns the only cached PAN when the cache holds exactly one, otherwise null.
        /// Example: a cache of ["A1", "B2"] and a request "C3" gives null, but a cache of ["A1"]
        /// and a request "C3" gives "A1".
        /// </summary>
        private static string? ResolveCachedPan(string requestedPan)
        {
            var normalizedRequestedPan = NormalizePan(requestedPan);
            // Blank entries are dropped and duplicates collapsed case-insensitively after
            // trimming. " A1" and "a1" count as one entry, so they don't block the single-entry
            // fallback.
            var cachedPans = WindowsCiePkiSigner.GetCachedPans()
                .Where(pan => !string.IsNullOrWhiteSpace(pan))
                .Select(pan => pan.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // An empty request skips the match step and relies only on the single-entry fallback.
            if (!string.IsNullOrWhiteSpace(normalizedRequestedPan))
            {
                var exactMatch = cachedPans
                    .FirstOrDefault(cachedPan =>
                        string.Equals(
                            NormalizePan(cachedPan),
                            normalizedRequestedPan,
                            StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(exactMatch))
                {
                    return exactMatch;
                }
            }

            return cachedPans.Length == 1 ? cachedPans[0] : null;
        }

        /// <summary>
        /// Codes without a dedicated name become cie_sign_failed_ followed by the number, such as
        /// cie_sign_failed_224. Pairing and unpairing failures use this same naming.
        /// </summary>
        private static string MapErrorCode(int result) => result switch
        {
            241 => "cie_pan_mismatch",
            160 => "cie_pin_incorrect",
            164 => "cie_pin_locked",
            20 => "gestore_cie_native_not_implemented",
            _ => $"cie_sign_failed_{result}"
        };

        /// <summary>
        /// The message map covers more codes than MapErrorCode, so some results get a specific
        /// message but a generic error code. Only 160 uses attemptsLeft.
        /// </summary>
        private static string MapErrorMessage(int result, int? attemptsLeft = null) => result switch
        {
            241 => "La carta sul lettore non corrisponde all'IdServizi indicato. Inserisci il codice esatto stampato sulla CIE.",
            160 => attemptsLeft.HasValue
                ? $"PIN CIE non corretto. Tentativi rimasti: {attemptsLeft.Value}."
                : "PIN CIE non corretto.",
            164 => "PIN CIE bloccato.",
            224 => "CIE non presente sul lettore.",
            225 => "CIE non riconosciuta sul lettore.",
            48 => "Errore del lettore o della smart card.",
            5 => "Errore inatteso durante la comunicazione con la CIE.",
            20 => "Motore SDK per firma aggiuntiva non ancora completato. Serve compilare e distribuire DrataZa.Cie.Native con cie_sign_sdk incrementale.",
            21 => "Motore SDK per firma aggiuntiva non trovato. Compilare e distribuire DrataZa.Cie.Native.",
            22 => "Motore SDK per firma aggiuntiva non compatibile. L'export drataza_pdf_pades non corrisponde alla versione attesa.",
            _ => $"Firma CIE non completata. Codice: {result}."
        };

        /// <summary>
        /// Removes spaces and dashes and upper-cases the result, so " ab 12-34 " becomes "AB1234".
        /// This form is used only for comparison. Native calls receive cached or trimmed spellings.
        /// </summary>
        private static string NormalizePan(string pan) =>
            pan.Trim().Replace(" ", string.Empty, StringComparison.Ordinal)
                .Replace("-", string.Empty, StringComparison.Ordinal)
                .ToUpperInvariant();

        /// <summary>
        /// Same cleanup as NormalizePan without changing case. It throws on a null PIN because Trim
        /// is called directly.
        /// </summary>
        private static string NormalizePin(string pin) =>
            pin.Trim().Replace(" ", string.Empty, StringComparison.Ordinal)
                .Replace("-", string.Empty, StringComparison.Ordinal);

        /// <summary>
        /// Runs one PC/SC pass: open a user-scope context, size the reader list, read it, then poll
        /// every reader's current state with no wait.
        /// </summary>
        private static SmartCardStatus ReadSmartCardStatus()
        {
            // The early return skips the finally block below, which is correct because no context
            // exists to release when establishing fails.
            var establish = WinSCard.SCardEstablishContext(WinSCard.ScopeUser, nint.Zero, nint.Zero, out var context);

            if (establish != WinSCard.Success)
            {
                return new SmartCardStatus(false, false, "Servizio smart card non disponibile o non avviato.");
            }

            try
            {
                var readersLength = 0;
                // Called first with a null buffer to get the required length of the reader
                // multi-string, which contains the character count including terminators.
                var listResult = WinSCard.SCardListReaders(context, null, null, ref readersLength);
                if (listResult != WinSCard.Success)
                {
                    return new SmartCardStatus(false, false, "Nessun lettore smart card rilevato.");
                }

                // A length of 0 or 1 can hold at most the final terminator, so there is no reader
                // name.
                if (readersLength <= 1)
                {
                    return new SmartCardStatus(false, false, "Nessun lettore smart card rilevato.");
                }

                // The second call fills a char buffer of the reported size. The Mac version uses a
                // byte buffer decoded as UTF-8 instead.
                var readersBuffer = new char[readersLength];
                listResult = WinSCard.SCardListReaders(context, null, readersBuffer, ref readersLength);
                if (listResult != WinSCard.Success)
                {
                    return new SmartCardStatus(false, false, "Impossibile leggere l'elenco dei lettori smart card.");
                }

                // The list is null-separated names ending in an extra null. Splitting on '\0' and
                // dropping empty entries yields the names, for example "R1\0R2\0\0" becomes ["R1",
                // "R2"].
                var readers = new string(readersBuffer)
                    .Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                if (readers.Length == 0)
                {
                    return new SmartCardStatus(false, false, "Nessun lettore smart card rilevato.");
                }

                // StateUnaware as the current state makes PC/SC report each reader's actual state
                // right away, instead of waiting for a change from some known state.
                var states = readers.Select(reader => new WinSCard.ScardReaderState
                {
                    szReader = reader,
                    dwCurrentState = WinSCard.StateUnaware,
                    rgbAtr = new byte[36]
                }).ToArray();

                // A timeout of 0 returns immediately. If the call fails, no card is reported
                // present, although readers still count as available.
                var statusResult = WinSCard.SCardGetStatusChange(context, 0, states, (uint)states.Length);
                var cardPresent = statusResult == WinSCard.Success && states.Any(state =>
                    (state.dwEventState & WinSCard.StatePresent) == WinSCard.StatePresent);

                var detail = $"Lettori rilevati: {string.Join(", ", readers)}.";
                return new SmartCardStatus(true, cardPresent, detail);
            }
            finally
            {
                // Releases the context on every path after it was established, including the early
                // returns inside the try block.
                WinSCard.SCardReleaseContext(context);
            }
        }

        /// <summary>
        /// Result of the PC/SC probe. Detail is user-facing Italian text that is appended to the
        /// adapter description.
        /// </summary>
        private sealed record SmartCardStatus(bool ReaderAvailable, bool CardPresent, string Detail);
    }
}

namespace DrataZa.Native.Mac
{
    /// <summary>
    /// macOS provider. Status comes from PC/SC, pairing is not available, and signing is handed to
    /// ExternalPadesSigner.
    /// </summary>
    internal sealed class MacCieSignatureProvider : ICieSignatureProvider
    {
        /// <summary>
        /// One signer instance per provider, reused for every SignAsync call.
        /// </summary>
        private readonly ExternalPadesSigner _padesSigner = new();

        public string ProviderName => "CIE macOS";

        /// <summary>
        /// CiePkiAvailable is reported as true without any check; only the reader and card flags
        /// come from PC/SC.
        /// </summary>
        public Task<CieReaderStatus> GetReaderStatusAsync(CancellationToken cancellationToken)
        {
            var smartCardStatus = ReadSmartCardStatus();
            var detail = "Middleware CIE macOS: verificare installazione PKCS#11/CryptoTokenKit.";
            if (!string.IsNullOrWhiteSpace(smartCardStatus.Detail))
            {
                detail += $" {smartCardStatus.Detail}";
            }

            return Task.FromResult(new CieReaderStatus(
                CiePkiAvailable: true,
                ReaderAvailable: smartCardStatus.ReaderAvailable,
                CardPresent: smartCardStatus.CardPresent,
                PlatformDescription: RuntimeInformation.OSDescription,
                AdapterDetail: detail));
        }

        /// <summary>
        /// Both pairing operations return a fixed failure code without touching the card, so
        /// callers must handle mac_pairing_not_ready.
        /// </summary>
        public Task<CiePairingResult> PairAsync(string cardPan, string pin, CancellationToken cancellationToken) =>
            Task.FromResult(new CiePairingResult(
                Success: false,
                ErrorCode: "mac_pairing_not_ready",
                ErrorMessage: "Abbinamento CIE macOS non ancora integrato. Serve il binding nativo CryptoTokenKit/PKCS#11."));

        public Task<CiePairingResult> UnpairAsync(string cardPan, CancellationToken cancellationToken) =>
            Task.FromResult(new CiePairingResult(
                Success: false,
                ErrorCode: "mac_pairing_not_ready",
                ErrorMessage: "Rimozione abbinamento CIE macOS non ancora integrata."));

        /// <summary>
        /// Always writes a PDF named "&lt;name&gt;-firmato.pdf". The requested format is not
        /// inspected here and is passed along inside the request.
        /// </summary>
        public Task<SignatureResult> SignAsync(
            SignatureRequest request,
            string inputFilePath,
            string outputDirectory,
            CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(outputDirectory);
            var outputFilePath = Path.Combine(
                outputDirectory,
                Path.GetFileNameWithoutExtension(inputFilePath) + "-firmato.pdf");

            // The returned task comes straight from the external signer, so its errors and
            // cancellation behaviour are that signer's.
            return _padesSigner.SignAsync(request, inputFilePath, outputFilePath, cancellationToken);
        }

        /// <summary>
        /// Same two-call PC/SC sequence as the Windows version, but through MacPcsc.
        /// </summary>
        private static SmartCardStatus ReadSmartCardStatus()
        {
            var establish = MacPcsc.SCardEstablishContext(MacPcsc.ScopeUser, nint.Zero, nint.Zero, out var context);

            if (establish != MacPcsc.Success)
            {
                return new SmartCardStatus(false, false, "Servizio PC/SC macOS non disponibile.");
            }

            try
            {
                var readersLength = 0;
                var listResult = MacPcsc.SCardListReaders(context, null, null, ref readersLength);
                if (listResult != MacPcsc.Success)
                {
                    return new SmartCardStatus(false, false, "Nessun lettore smart card rilevato.");
                }

                if (readersLength <= 1)
                {
                    return new SmartCardStatus(false, false, "Nessun lettore smart card rilevato.");
                }

                // The reader names come back as bytes here, so the buffer size is a byte count.
                var readersBuffer = new byte[readersLength];
                listResult = MacPcsc.SCardListReaders(context, null, readersBuffer, ref readersLength);
                if (listResult != MacPcsc.Success)
                {
                    return new SmartCardStatus(false, false, "Impossibile leggere l'elenco dei lettori smart card.");
                }

                // Decoded as UTF-8 and then split on '\0' the same way as on Windows.
                var readers = Encoding.UTF8.GetString(readersBuffer)
                    .Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                if (readers.Length == 0)
                {
                    return new SmartCardStatus(false, false, "Nessun lettore smart card rilevato.");
                }

                var states = readers.Select(reader => new MacPcsc.ScardReaderState
                {
                    szReader = reader,
                    dwCurrentState = MacPcsc.StateUnaware,
                    rgbAtr = new byte[36]
                }).ToArray();

                var statusResult = MacPcsc.SCardGetStatusChange(context, 0, states, (uint)states.Length);
                var cardPresent = statusResult == MacPcsc.Success && states.Any(state =>
                    (state.dwEventState & MacPcsc.StatePresent) == MacPcsc.StatePresent);

                var detail = $"Lettori rilevati: {string.Join(", ", readers)}.";
                return new SmartCardStatus(true, cardPresent, detail);
            }
            finally
            {
                // Released in finally only once the context was established, as on Windows.
                MacPcsc.SCardReleaseContext(context);
            }
        }

        private sealed record SmartCardStatus(bool ReaderAvailable, bool CardPresent, string Detail);
    }
}
