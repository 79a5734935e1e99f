/*
 * Parses command-line switches into an immutable record for the main window. DNS repair defaults
 * to on and is switched off only by --no-dns.
 */
using System;
using System.Collections.Generic;

namespace NetRescue;

internal sealed record StartupOptions(
    bool AutoFix,
    bool Deep,
    string? FixId,
    bool RestartAdapter = false,
    bool ResetIp = false,
    bool FixDns = true,
    bool Relaunched = false)
{
    public static StartupOptions Parse(IEnumerable<string> args)
    {
        var autofix = false;
        var deep = false;
        var restartAdapter = false;
        var resetIp = false;
        var fixDns = true;
        var relaunched = false;
        string? fix = null;

        // Flags must match exactly, ignoring case. Unknown arguments, including the --selftest
        // forms, are ignored, and with repeated --fix= arguments the last one wins.
        foreach (var arg in args)
        {
            if (arg.Equals("--autofix", StringComparison.OrdinalIgnoreCase))
            {
                autofix = true;
            }
            else if (arg.Equals("--deep", StringComparison.OrdinalIgnoreCase))
            {
                deep = true;
            }
            else if (arg.Equals("--restart-adapter", StringComparison.OrdinalIgnoreCase))
            {
                restartAdapter = true;
            }
            else if (arg.Equals("--reset-ip", StringComparison.OrdinalIgnoreCase))
            {
                resetIp = true;
            }
            else if (arg.Equals("--no-dns", StringComparison.OrdinalIgnoreCase))
            {
                fixDns = false;
            }
            else if (arg.Equals("--elevated", StringComparison.OrdinalIgnoreCase))
            {
                relaunched = true;
            }
            else if (arg.StartsWith("--fix=", StringComparison.OrdinalIgnoreCase))
            {
                // The value is trimmed, so "--fix= dns " yields "dns".
                fix = arg.Substring("--fix=".Length).Trim();
            }
        }

        // An empty or blank --fix value becomes null, so FixId is either null or a non-blank
        // trimmed id.
        return new StartupOptions(autofix, deep, string.IsNullOrWhiteSpace(fix) ? null : fix, restartAdapter, resetIp, fixDns, relaunched);
    }
}
