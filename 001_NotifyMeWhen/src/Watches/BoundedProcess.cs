using System.Diagnostics;
using System.Text;

namespace NotifyMeWhen.Watches;

/// <summary>What a program run by <see cref="BoundedProcess"/> left behind.</summary>
/// <param name="TimedOut">It ran past its time limit and was killed.</param>
/// <param name="TooLarge">It printed more than the limit; the rest was not read and it was killed.</param>
public sealed record BoundedProcessResult(int ExitCode, string Output, string Errors, bool TimedOut, bool TooLarge);

/// <summary>Runs a program with no window, reading its output up to a limit, killing it at the time limit.</summary>
public static class BoundedProcess
{
    /// <summary>Throws Win32Exception when the program can't be started.</summary>
    public static async Task<BoundedProcessResult> RunAsync(
        string path, string arguments, TimeSpan timeout, int maxChars, CancellationToken ct)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        process.Start();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        var tooLarge = false;
        async Task<string> Read(StreamReader reader)
        {
            var text = new StringBuilder();
            var buffer = new char[4096];
            int n;
            while ((n = await reader.ReadAsync(buffer, cts.Token)) > 0)
            {
                text.Append(buffer, 0, n);
                if (text.Length > maxChars) { tooLarge = true; cts.Cancel(); break; }
            }
            return text.ToString();
        }
        var output = Read(process.StandardOutput);
        var errors = Read(process.StandardError);
        try
        {
            await Task.WhenAll(output, errors);
            await process.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            return new BoundedProcessResult(-1, output.IsCompletedSuccessfully ? output.Result : string.Empty,
                errors.IsCompletedSuccessfully ? errors.Result : string.Empty, !tooLarge, tooLarge);
        }
        return new BoundedProcessResult(process.ExitCode, output.Result, errors.Result, false, false);
    }
}
