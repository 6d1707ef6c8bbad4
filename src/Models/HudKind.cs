namespace EdgePad.Models;

public enum HudKind
{
    Idle,
    Armed,
    Sticky,
    Scrub,
    Volume,
    Brightness,
    Unavailable,
    Diagnostic
}
