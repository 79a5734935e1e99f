/*
 * Severity levels: Info, Success, Warning and Error.
 */
namespace NetRescue.Services;

internal enum LogLevel
{
    Info,
    Success,
    Warning,
    Error
}
