/*
 * Defines immutable result records for ping, TCP, DNS and HTTP checks, each pairing a Success flag
 * and Error text with timing or returned data.
 */
using System.Collections.Generic;

namespace NetRescue.Network
{
    internal sealed record PingOutcome(bool Success, long RoundtripMs, string Error);
    internal sealed record TcpOutcome(bool Success, long ElapsedMs, string Error);
    internal sealed record DnsOutcome(bool Success, IReadOnlyList<string> Addresses, long ElapsedMs, string Error);
    internal sealed record HttpOutcome(bool Success, int StatusCode, long ElapsedMs, string Error);
}
