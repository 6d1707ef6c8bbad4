namespace EdgePad.Models;

/// <summary>
/// What the HUD shows. Scale is a 0-100 level (volume, brightness); Seconds is a scrub amount shown
/// against ScaleSeconds.
/// </summary>
public sealed record HudState(
    HudKind Kind,
    string Title,
    string? Value = null,
    string? Secondary = null,
    string? Status = null,
    double? Scale = null,
    double? Seconds = null,
    double? ScaleSeconds = null,
    double? FallbackStrength = null,
    bool ResetProgress = false,
    TimeSpan? Duration = null,
    HudSeverity Severity = HudSeverity.Info,
    bool IsDiagnostic = false);
