/*
 * Tests the Windows and macOS CIE signature providers. The Windows tests cover status, pairing and
 * unpairing, the PIN rules and the files that signing writes. The Mac test drives PAdES signing
 * through the external command named in DRATAZA_PADES_COMMAND, checking success, failure and
 * cancellation.
 */
using DrataZa.Core.Models;
using DrataZa.Native.Mac;
using DrataZa.Native.Windows;

namespace DrataZa.Tests;

// WindowsCieSignatureProvider on the CIE middleware's stand-in, which holds the card of test.runsettings.
public class WindowsCieSignatureProviderTests : IDisposable
{
    /// <summary>
    /// The PAN the tests expect on the card; "5678" below is the last four digits of Pin.
    /// </summary>
    private const string Pan = "CA00000AA";
    private const string Pin = "12345678";
    private readonly WindowsCieSignatureProvider _provider = new();
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// xUnit creates a new instance for every test, so the CIEPKI folder is deleted before each one
    /// and no pairing carries over.
    /// </summary>
    public WindowsCieSignatureProviderTests()
    {
        var cache = Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\CIEPKI");
        if (Directory.Exists(cache))
        {
            Directory.Delete(cache, true);
        }
    }

    /// <summary>
    /// Removes the temp folder and every output file signed into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task StatusFindsCiePkiTheReaderAndTheCard()
    {
        var status = await _provider.GetReaderStatusAsync(default);

        // AdapterDetail doubles as the failure message.
        Assert.True(status.CiePkiAvailable && status.ReaderAvailable && status.CardPresent, status.AdapterDetail);
        Assert.Contains("CIEPKI.dll disponibile:", status.AdapterDetail);
        Assert.EndsWith("Lettori rilevati: DrataZa CIE NFC Reader (stand-in).", status.AdapterDetail);
    }

    [Fact]
    public async Task PairingChecksPanAndPinAndUnpairingRemovesIt()
    {
        // Checked in order: a blank PAN, a four-digit PIN (too short for pairing), and a wrong
        // eight-digit PIN, which reports 2 attempts left.
        Assert.Equal("cie_pan_missing", (await _provider.PairAsync(" ", Pin, default)).ErrorCode);
        Assert.Equal("cie_pin_invalid_length", (await _provider.PairAsync(Pan, "5678", default)).ErrorCode);
        var wrongPin = await _provider.PairAsync(Pan, "87654321", default);
        Assert.Equal("cie_pin_incorrect", wrongPin.ErrorCode);
        Assert.Equal("PIN CIE non corretto. Tentativi rimasti: 2.", wrongPin.ErrorMessage);

        // A PIN written with a space in the middle still pairs.
        var paired = await _provider.PairAsync(Pan, "1234 5678", default);
        Assert.True(paired.Success, paired.ErrorMessage);
        Assert.Equal(Pan, paired.CardPan);

        // With a second card paired on this computer, each card's PAN unpairs that card alone.
        var otherCard = Path.Combine(Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\CIEPKI"), "CA11111BB.cache");
        // A second paired card is represented by a cache file named after its PAN.
        File.WriteAllText(otherCard, "");
        Assert.Equal(Pan, (await _provider.UnpairAsync(Pan, default)).CardPan);
        Assert.True(File.Exists(otherCard));
        Assert.True((await _provider.PairAsync(Pan, Pin, default)).Success);
        // A lower-case PAN unpairs that card, and the result reports the PAN in upper case.
        Assert.Equal("CA11111BB", (await _provider.UnpairAsync("ca11111bb", default)).CardPan);

        // An empty PAN unpairs the one card still paired; once nothing is paired, unpairing fails
        // with cie_sign_failed_1.
        var removed = await _provider.UnpairAsync("", default);
        Assert.True(removed.Success, removed.ErrorMessage);
        Assert.Equal(Pan, removed.CardPan);
        Assert.Equal("cie_sign_failed_1", (await _provider.UnpairAsync(Pan, default)).ErrorCode);
    }

    [Fact]
    public async Task SigningWritesPadesCadesAndAnAdditionalPdfSignature()
    {
        var input = Path.Combine(_folder, "contratto.pdf");
        File.WriteAllText(input, "%PDF-1.4 contratto");

        // PAdES writes "<name>-firmato.pdf" into the output folder, with the page and the
        // rectangle at two decimals.
        var pades = await _provider.SignAsync(Request(SignatureFormat.PAdES, Pin), input, _folder, default);
        Assert.True(pades.Success, pades.ErrorMessage);
        Assert.Equal(Path.Combine(_folder, "contratto-firmato.pdf"), pades.SignedFilePath);
        Assert.Contains("%CIE-STUB PAdES pan=CA00000AA page=1 rect=0.10,0.20,0.35,0.08", File.ReadAllText(pades.SignedFilePath!));

        // The four-digit PIN works here because a signing with the full PIN has just run. CAdES
        // writes "<name>.pdf.p7m".
        var cades = await _provider.SignAsync(Request(SignatureFormat.CAdES, "5678"), input, _folder, default);
        Assert.True(cades.Success, cades.ErrorMessage);
        Assert.Equal("CIE-STUB CAdES pan=CA00000AA\n%PDF-1.4 contratto", File.ReadAllText(Path.Combine(_folder, "contratto.pdf.p7m")));

        // The second signature is appended to the signed PDF; with VisibleSignature off it records
        // page 0 and an empty rectangle.
        var additional = await _provider.SignAsync(
            Request(SignatureFormat.PAdES, "5678") with { AllowAdditionalPdfSignature = true, VisibleSignature = false },
            pades.SignedFilePath!,
            _folder,
            default);
        Assert.True(additional.Success, additional.ErrorMessage);
        var signedTwice = File.ReadAllText(additional.SignedFilePath!);
        Assert.StartsWith(File.ReadAllText(pades.SignedFilePath!), signedTwice);
        Assert.EndsWith("%CIE-STUB PAdES pan=CA00000AA page=0 rect=0.00,0.00,0.00,0.00 image=\n%%EOF\n", signedTwice);
    }

    [Fact]
    public async Task SigningTakesEightDigitsOrTheLastFourOfAPairedCard()
    {
        var input = Path.Combine(_folder, "atto.txt");
        File.WriteAllText(input, "atto");

        // Checked in order: an empty PAN, a blank PIN and a six-digit PIN.
        Assert.Equal("cie_pan_missing", (await _provider.SignAsync(Request(SignatureFormat.CAdES, Pin) with { CardPan = "" }, input, _folder, default)).ErrorCode);
        Assert.Equal("cie_pin_missing", (await _provider.SignAsync(Request(SignatureFormat.CAdES, " "), input, _folder, default)).ErrorCode);
        Assert.Equal("cie_pin_invalid_length", (await _provider.SignAsync(Request(SignatureFormat.CAdES, "123456"), input, _folder, default)).ErrorCode);
        // The last four digits are refused before any full-PIN use, and no .p7m is written.
        var unpaired = await _provider.SignAsync(Request(SignatureFormat.CAdES, "5678"), input, _folder, default);
        Assert.Equal("CIE non riconosciuta sul lettore.", unpaired.ErrorMessage);
        Assert.False(File.Exists(Path.Combine(_folder, "atto.txt.p7m")));

        Assert.Equal("cie_pin_incorrect", (await _provider.SignAsync(Request(SignatureFormat.CAdES, "12345670"), input, _folder, default)).ErrorCode);
        Assert.True((await _provider.SignAsync(Request(SignatureFormat.CAdES, Pin), input, _folder, default)).Success);
        // After a full-PIN signing succeeds, the four-digit form is accepted.
        Assert.True((await _provider.SignAsync(Request(SignatureFormat.CAdES, "5678"), input, _folder, default)).Success);
    }

    /// <summary>
    /// Page 1 and rectangle 0.1, 0.2, 0.35, 0.08 match the "rect=0.10,0.20,0.35,0.08" the PAdES
    /// test looks for. Token, hash and fiscal code are empty, and the request never expires.
    /// </summary>
    internal static SignatureRequest Request(SignatureFormat format, string pin) =>
        new("richiesta-1", "", new Uri("file:///documento"), new Uri("file:///esito"), "", format, "Contratto", "", DateTimeOffset.MaxValue,
            CardPan: Pan, Pin: pin, VisibleSignature: true, SignaturePage: 1, SignatureX: 0.1f, SignatureY: 0.2f,
            SignatureWidth: 0.35f, SignatureHeight: 0.08f);
}

public class MacCieSignatureProviderTests
{
    [Fact]
    public async Task SigningRunsThePadesCommandOrSaysWhyNot()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var input = Path.Combine(folder, "atto.pdf");
        File.WriteAllText(input, "%PDF-1.4 atto");
        var request = WindowsCieSignatureProviderTests.Request(SignatureFormat.PAdES, "12345678");
        // Without DRATAZA_PADES_COMMAND, the provider answers pades_command_missing.
        Assert.Equal("pades_command_missing", (await new MacCieSignatureProvider().SignAsync(request, input, folder, default)).ErrorCode);

        var script = Path.Combine(folder, "pades.sh");
        // The script copies only when called as "--input <in> --output <out> --format PAdES", so
        // success shows the provider passes exactly those arguments.
        File.WriteAllText(script, "#!/bin/sh\n[ \"$1 $3 $5 $6\" = '--input --output --format PAdES' ] && cp \"$2\" \"$4\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("DRATAZA_PADES_COMMAND", script);
        try
        {
            var signed = await new MacCieSignatureProvider().SignAsync(request, input, folder, default);
            Assert.True(signed.Success, signed.ErrorMessage);
            Assert.Equal("%PDF-1.4 atto", File.ReadAllText(Path.Combine(folder, "atto-firmato.pdf")));

            File.WriteAllText(script, "#!/bin/sh\necho 'CIE non letta' >&2\nexit 3\n");
            var failed = await new MacCieSignatureProvider().SignAsync(request, input, folder, default);
            // A non-zero exit gives pades_command_failed, with the script's stderr, minus its
            // trailing newline, as the message.
            Assert.Equal(("pades_command_failed", "CIE non letta"), (failed.ErrorCode, failed.ErrorMessage));

            File.Delete(Path.Combine(folder, "atto-firmato.pdf"));
            File.WriteAllText(script, "#!/bin/sh\nsleep 1\ncp \"$2\" \"$4\"\n");
            // Cancelling at 200 ms while the script sleeps 1 s must throw. The 1.5 s wait then
            // checks that the command never went on to write the output.
            using var cancel = new CancellationTokenSource(200);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new MacCieSignatureProvider().SignAsync(request, input, folder, cancel.Token));
            Thread.Sleep(1500);
            Assert.False(File.Exists(Path.Combine(folder, "atto-firmato.pdf")));
        }
        finally
        {
            // Environment variables are process-wide, so the command is cleared even when an
            // assertion fails.
            Environment.SetEnvironmentVariable("DRATAZA_PADES_COMMAND", null);
            Directory.Delete(folder, true);
        }
    }
}
