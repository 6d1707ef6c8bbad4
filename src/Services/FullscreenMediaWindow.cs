/*
 * Immutable record of a window handle plus its process, title and session source.
 */
using System;

namespace EdgePad.Services;

public sealed record FullscreenMediaWindow(
    IntPtr Handle,
    string ProcessName,
    string Title,
    string SessionSource);
