namespace EdgePad.Models;

public enum HudSeverity
{
    Info,
    Warning
}
