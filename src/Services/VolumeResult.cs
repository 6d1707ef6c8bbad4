namespace EdgePad.Services;

/// <summary>
/// Volume is the level 0-1, or negative when the change went through without a readable level.
/// </summary>
public sealed record VolumeResult(bool Success, double Volume, string Message);
