/*
 * Checks how a stroke is classified. Each row saves a sensitivity, classifies one stroke, and
 * checks its kind and strength.
 */
using EdgePad.Models;
using EdgePad.Services;

namespace EdgePad.Tests;

public sealed class GestureClassifierTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own settings file, which Dispose removes.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), "edgepad-tests-" + Guid.NewGuid().ToString("N") + ".json");

    /// <summary>
    /// Net 10 against 100 of travel reads as a wiggle, and net 20 against 90 as a bounce. 60
    /// against 50 has no dominant axis. A stroke of 20 is None at sensitivity 1.0 but a stroke at
    /// 2.0, and its strength stays 20 in both cases.
    /// </summary>
    [Theory]
    [InlineData(1.0, 100, 10, 100, 10, GestureKind.HorizontalStroke, 100)]
    [InlineData(1.0, 0, -80, 30, 80, GestureKind.VerticalStroke, 80)]
    [InlineData(1.0, 60, 50, 60, 50, GestureKind.None, 0)]
    [InlineData(1.0, 10, 0, 100, 0, GestureKind.HorizontalWiggle, 100)]
    [InlineData(1.0, 0, 20, 0, 90, GestureKind.VerticalBounce, 90)]
    [InlineData(1.0, 20, 0, 20, 0, GestureKind.None, 0)]
    [InlineData(2.0, 20, 0, 20, 0, GestureKind.HorizontalStroke, 20)]
    public void ClassifiesByDominantAxisReboundAndSensitivity(
        double sensitivity,
        double totalHorizontal,
        double totalVertical,
        double absoluteHorizontal,
        double absoluteVertical,
        GestureKind kind,
        double strength)
    {
        var settings = new SettingsService(path);
        settings.Save(new AppSettings { Sensitivity = sensitivity });
        var stroke = new WheelStroke(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, totalHorizontal, totalVertical, absoluteHorizontal, absoluteVertical);

        var gesture = new GestureClassifier(settings).Classify(stroke);

        Assert.Equal(kind, gesture.Kind);
        Assert.Equal(strength, gesture.Strength);
    }

    public void Dispose()
    {
        File.Delete(path);
    }
}
