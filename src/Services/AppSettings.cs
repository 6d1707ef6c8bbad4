/*
 * Holds the user's tuning values and one-time flags as a mutable settings object that callers
 * change through its setters; Clone gives a caller a separate instance with the same values.
 */
using System.Text.Json;

namespace EdgePad.Services;

public sealed class AppSettings
{
    public bool RunAtLogin { get; set; }

    public bool HasShownFirstRunHelp { get; set; }

    public bool HasShownTrustDisclosure { get; set; }

    /// <summary>
    /// Copies all nine properties one by one, so any property added to the class must also be added
    /// here or clones will carry its default instead.
    /// </summary>
    public AppSettings Clone()
    {
        return new AppSettings
        {
            Sensitivity = Sensitivity,
            TimeoutSeconds = TimeoutSeconds,
            ScrubSpeed = ScrubSpeed,
            BrightnessEnabled = BrightnessEnabled,
            StickyModeEnabled = StickyModeEnabled,
            ShowGestureHints = ShowGestureHints,
            RunAtLogin = RunAtLogin,
            HasShownFirstRunHelp = HasShownFirstRunHelp,
            HasShownTrustDisclosure = HasShownTrustDisclosure
        };
    }

    public double Sensitivity { get; set; } = 1.0;

    public double TimeoutSeconds { get; set; } = 3.0;

    public double ScrubSpeed { get; set; } = 1.0;

    public bool BrightnessEnabled { get; set; } = true;

    public bool StickyModeEnabled { get; set; } = true;

    public bool ShowGestureHints { get; set; } = true;
}
