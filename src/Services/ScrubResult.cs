/*
 * Immutable record pairing a success flag, time delta and message with optional position and media
 * details.
 */
using System;

namespace EdgePad.Services;

/// <summary>
/// Only the first four values are required; every later one defaults to null when omitted.
/// </summary>
public sealed record ScrubResult(
    bool Success,
    TimeSpan Delta,
    TimeSpan? Position,
    string Message,
    TimeSpan? ReportedPosition = null,
    string? SessionSource = null,
    string? MediaTitle = null,
    TimeSpan? Duration = null,
    TimeSpan? MaxDelta = null
);
