namespace EdgePad.Models;

public enum GestureKind
{
    None,
    HorizontalStroke,
    HorizontalWiggle,
    VerticalStroke,
    VerticalBounce
}
