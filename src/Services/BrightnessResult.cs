/*
 * Immutable value record bundling a success flag, integer brightness and message text.
 */
namespace EdgePad.Services;

public sealed record BrightnessResult(bool Success, int Brightness, string Message);
