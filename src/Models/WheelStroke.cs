namespace EdgePad.Models;

public sealed record WheelStroke(
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    double TotalHorizontalDelta,
    double TotalVerticalDelta,
    double AbsoluteHorizontalDelta,
    double AbsoluteVerticalDelta);
