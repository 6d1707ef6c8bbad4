namespace EdgePad.Models;

public sealed record GestureResult(GestureKind Kind, double NetDelta, double Strength);
