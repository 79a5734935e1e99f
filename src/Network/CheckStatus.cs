/*
 * States of a check. Pending is the zero default.
 */
namespace NetRescue.Network;

internal enum CheckStatus
{
    Pending,
    Running,
    Ok,
    Warning,
    Error,
    Skipped
}
