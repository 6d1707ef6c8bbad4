namespace EdgePad.Services;

/// <summary>
/// The media session (its SourceAppUserModelId) to control first.
/// </summary>
public sealed record MediaSessionPreference(string SessionSource);
