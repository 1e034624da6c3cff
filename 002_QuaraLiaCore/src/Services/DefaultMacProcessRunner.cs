using System.Diagnostics;
using System.Text;

namespace QuaraLia.Core.Services;

/// <summary>Starts the tool directly (no shell), feeds stdin, reads both streams and kills it on timeout.</summary>
internal sealed class DefaultMacProcessRunner : IMacProcessRunner
{
    public async Task<MacProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, string? stdinUtf8, TimeSpan timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true,
        };
        foreach (var a in arguments) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to start '{fileName}'.");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        var stdout = process.StandardOutput.ReadToEndAsync(cts.Token);
        var stderr = process.StandardError.ReadToEndAsync(cts.Token);
        try
        {
            if (stdinUtf8 != null) await process.StandardInput.WriteAsync(stdinUtf8.AsMemory(), cts.Token).ConfigureAwait(false);
            process.StandardInput.Close();
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            return new MacProcessResult(process.ExitCode, stdout.Result, stderr.Result, false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            return new MacProcessResult(-1, "", "", true);
        }
    }
}
