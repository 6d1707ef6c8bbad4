namespace EdgePad.Models;

public sealed record WheelInput(string Source, double HorizontalDelta, double VerticalDelta, DateTimeOffset ReceivedAt);
