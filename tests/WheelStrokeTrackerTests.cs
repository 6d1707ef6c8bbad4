/*
 * Checks that the tracker sums wheel inputs into a stroke that ends only after a 150 ms gap, and
 * hands each stroke out once.
 */
using EdgePad.Models;
using EdgePad.Services;

namespace EdgePad.Tests;

public sealed class WheelStrokeTrackerTests
{
    [Fact]
    public void StrokeEndsAfterA150MillisecondGapWithItsSums()
    {
        var tracker = new WheelStrokeTracker();
        var start = DateTimeOffset.UtcNow;

        tracker.Add(new WheelInput("GLOBAL", 30, 5, start));
        tracker.Add(new WheelInput("GLOBAL", -10, 0, start.AddMilliseconds(100)));
        // At 200 ms only 100 ms have passed since the last input, which is short of the gap.
        Assert.Null(tracker.TakeCompleted(start.AddMilliseconds(200)));

        // At 250 ms the gap is reached. The net is 30 − 10 = 20 and the travel is 30 + 10 = 40.
        var stroke = tracker.TakeCompleted(start.AddMilliseconds(250));
        Assert.Equal(new WheelStroke(start, start.AddMilliseconds(100), 20, 5, 40, 5), stroke);
        // The stroke was already taken and no new input came, so nothing is returned.
        Assert.Null(tracker.TakeCompleted(start.AddMilliseconds(400)));

        tracker.Add(new WheelInput("GLOBAL", 0, -8, start.AddMilliseconds(500)));
        // A single input makes a stroke of its own, with the same start and end, once 150 ms have
        // passed.
        Assert.Equal(new WheelStroke(start.AddMilliseconds(500), start.AddMilliseconds(500), 0, -8, 0, 8), tracker.TakeCompleted(start.AddMilliseconds(650)));
    }
}
