using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NetRescue.Services;

/// <summary>
/// Success means exit code 0 within the time limit. Output holds stdout, then stderr.
/// </summary>
internal sealed record ShellResult(int ExitCode, bool TimedOut, string Output)
{
    public bool Success => ExitCode == 0 && !TimedOut;
}

internal static class ShellRunner
{
    /// <summary>
    /// Runs a console tool with no window and no shell. Past the timeout the process is killed and
    /// the result is TimedOut; on the caller's cancellation it is killed and the cancellation
    /// rethrown. A tool that cannot start gives a failed result carrying the exception's message.
    /// </summary>
    public static async Task<ShellResult> RunAsync(string fileName, string arguments, int timeoutMs, CancellationToken cancellationToken)
    {
        // Console tools write in the OEM code page on Windows; under Mono the console encoding
        // follows the locale.
        var encoding = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
            : Console.OutputEncoding;
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = encoding,
                StandardErrorEncoding = encoding
            }
        };

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            return new ShellResult(-1, false, ex.Message);
        }

        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException)
        {
            try
            {
                process.Kill();
            }
            catch
            {
            }

            cancellationToken.ThrowIfCancellationRequested();
            return new ShellResult(-1, true, "执行超时");
        }

        process.WaitForExit();
        var text = (await output.ConfigureAwait(false)) + (await error.ConfigureAwait(false));
        return new ShellResult(process.ExitCode, false, text);
    }
}
