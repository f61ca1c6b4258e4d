/*
 * Signs a PDF as PAdES by running an external command whose path is read once, at construction,
 * from DRATAZA_PADES_COMMAND. SignAsync checks that path and starts the process with the input
 * path, the output path and the format as arguments. It then reads both output streams, waits for
 * exit and maps the outcome to a SignatureResult for the request. Cancelling the token kills the
 * whole process tree.
 */
using System.Diagnostics;
using DrataZa.Core.Models;

namespace DrataZa.Native.External;

internal sealed class ExternalPadesSigner
{
    /// <summary>
    /// False when the variable is unset or blank, or names a missing file; the check runs on each
    /// access.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(CommandPath) && File.Exists(CommandPath);

    public string CommandPath { get; }

    public ExternalPadesSigner()
    {
        CommandPath = Environment.GetEnvironmentVariable("DRATAZA_PADES_COMMAND") ?? "";
    }

    public async Task<SignatureResult> SignAsync(
        SignatureRequest request,
        string inputFilePath,
        string outputFilePath,
        CancellationToken cancellationToken)
    {
        if (!IsConfigured)
        {
            return new SignatureResult(
                request.RequestId,
                false,
                ErrorCode: "pades_command_missing",
                ErrorMessage: "Motore PAdES CIE non configurato. Impostare DRATAZA_PADES_COMMAND con il percorso del wrapper cie_sign_sdk.");
        }

        // With shell execution off, the file runs directly and both streams can be redirected;
        // ArgumentList passes each path as one argument, so spaces need no quoting.
        var startInfo = new ProcessStartInfo
        {
            FileName = CommandPath,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        startInfo.ArgumentList.Add("--input");
        startInfo.ArgumentList.Add(inputFilePath);
        startInfo.ArgumentList.Add("--output");
        startInfo.ArgumentList.Add(outputFilePath);
        startInfo.ArgumentList.Add("--format");
        startInfo.ArgumentList.Add("PAdES");

        using var process = Process.Start(startInfo);
        if (process is null)
        {
            return Failed(request, "pades_command_start_failed", "Impossibile avviare il motore PAdES.");
        }

        using var kill = cancellationToken.Register(() => process.Kill(entireProcessTree: true));
        // Both streams are read at once before waiting for exit, so a full pipe cannot stall the
        // child.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        await process.WaitForExitAsync(cancellationToken);

        // Exit code zero is not enough, since the output file must also exist. The trimmed,
        // non-empty stdout and stderr texts are joined into the message.
        if (process.ExitCode != 0 || !File.Exists(outputFilePath))
        {
            var message = string.Join(
                " ",
                new[] { stdout.Trim(), stderr.Trim() }.Where(x => x.Length > 0));
            if (message.Length == 0)
            {
                message = "Il motore PAdES non ha prodotto il file firmato.";
            }

            return Failed(request, "pades_command_failed", message);
        }

        return new SignatureResult(request.RequestId, true, outputFilePath);
    }

    private static SignatureResult Failed(SignatureRequest request, string code, string message)
    {
        return new SignatureResult(request.RequestId, false, ErrorCode: code, ErrorMessage: message);
    }
}
