using EdgePad.Models;

namespace EdgePad.Services;

public sealed class GestureClassifier
{
    private const double MinimumDelta = 28;
    private const double DominanceRatio = 2;
    private const double MinimumNetToAbsoluteRatio = 0.55;
    private readonly SettingsService settings;

    public GestureClassifier(SettingsService settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// One axis must travel past the threshold (28 / sensitivity) and at least twice as far as the
    /// other. A stroke that keeps under 55% of its travel as net movement went out and back: a
    /// wiggle horizontally, a bounce vertically.
    /// </summary>
    public GestureResult Classify(WheelStroke stroke)
    {
        var threshold = MinimumDelta / Math.Clamp(settings.Current.Sensitivity, 0.5, 2.0);
        if (stroke.AbsoluteHorizontalDelta >= threshold && stroke.AbsoluteHorizontalDelta >= stroke.AbsoluteVerticalDelta * DominanceRatio)
        {
            return Classify(stroke.TotalHorizontalDelta, stroke.AbsoluteHorizontalDelta, GestureKind.HorizontalStroke, GestureKind.HorizontalWiggle);
        }

        if (stroke.AbsoluteVerticalDelta >= threshold && stroke.AbsoluteVerticalDelta >= stroke.AbsoluteHorizontalDelta * DominanceRatio)
        {
            return Classify(stroke.TotalVerticalDelta, stroke.AbsoluteVerticalDelta, GestureKind.VerticalStroke, GestureKind.VerticalBounce);
        }

        return new GestureResult(GestureKind.None, 0, 0);
    }

    private static GestureResult Classify(double net, double absolute, GestureKind stroke, GestureKind rebound)
    {
        return Math.Abs(net) / absolute < MinimumNetToAbsoluteRatio
            ? new GestureResult(rebound, net, absolute)
            : new GestureResult(stroke, net, Math.Abs(net));
    }
}
