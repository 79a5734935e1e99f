/*
 * Immutable log record holding a timestamp, a severity level and the message text.
 */
using System;

namespace NetRescue.Services;

internal sealed record LogEntry(DateTime Time, LogLevel Level, string Message);
