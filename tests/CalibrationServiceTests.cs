/*
 * Checks calibration from start to finish. After Start, strokes are fed one at a time, a small
 * stroke adds no sample, and three larger ones end the run and produce a recommendation.
 */
using EdgePad.Services;

namespace EdgePad.Tests;

public sealed class CalibrationServiceTests
{
    [Fact]
    public void ThreeAcceptedStrokesGiveTheRecommendationAndSmallStrokesAreIgnored()
    {
        var calibration = new CalibrationService();
        calibration.Start();

        calibration.AddStroke(Harness.Stroke(20, 0));
        Assert.Equal(0, calibration.ValidSampleCount);

        calibration.AddStroke(Harness.Stroke(100, 0));
        // The -140 stroke counts by its size, so the three samples are 100, 140 and 120.
        calibration.AddStroke(Harness.Stroke(-140, 0));
        calibration.AddStroke(Harness.Stroke(120, 10));

        // Median 120: sensitivity 80 / 120, and one wheel unit scrubs 3 s, so speed 8 / 3.
        Assert.False(calibration.IsRunning);
        Assert.Equal(new CalibrationRecommendation(80.0 / 120, 8.0 / 3), calibration.Recommendation);
    }
}
