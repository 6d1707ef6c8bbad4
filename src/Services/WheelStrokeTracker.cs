using EdgePad.Models;

namespace EdgePad.Services;

/// <summary>
/// Sums a run of wheel events into one stroke; the stroke is complete once 150 ms pass without
/// input, and the next input after it is taken starts a new one.
/// </summary>
public sealed class WheelStrokeTracker
{
    private static readonly TimeSpan StrokeGap = TimeSpan.FromMilliseconds(150);
    private WheelStroke? current;

    public void Add(WheelInput input)
    {
        var horizontal = input.HorizontalDelta;
        var vertical = input.VerticalDelta;
        current = current is null
            ? new WheelStroke(input.ReceivedAt, input.ReceivedAt, horizontal, vertical, Math.Abs(horizontal), Math.Abs(vertical))
            : current with
            {
                EndedAt = input.ReceivedAt,
                TotalHorizontalDelta = current.TotalHorizontalDelta + horizontal,
                TotalVerticalDelta = current.TotalVerticalDelta + vertical,
                AbsoluteHorizontalDelta = current.AbsoluteHorizontalDelta + Math.Abs(horizontal),
                AbsoluteVerticalDelta = current.AbsoluteVerticalDelta + Math.Abs(vertical)
            };
    }

    public WheelStroke? TakeCompleted(DateTimeOffset now)
    {
        if (current is null || now - current.EndedAt < StrokeGap)
        {
            return null;
        }

        var stroke = current;
        current = null;
        return stroke;
    }
}
