using EdgePad.Models;
using EdgePad.Services;
using NAudio.CoreAudioApi;
using Windows.Media.Control;

namespace EdgePad.Tests;

public sealed class GestureControllerTests
{
    [Fact]
    public void WiggleArmsAndTwoWigglesWithin750MillisecondsTurnStickyOn()
    {
        using var harness = new Harness();
        var start = DateTimeOffset.UtcNow;

        harness.Arm(start);
        Assert.Equal(HudKind.Armed, harness.LastHud?.Kind);
        // Once armed, the controller asks for wheel input to be held back.
        Assert.True(harness.Controller.ShouldSuppressWheelInput);

        // 800 ms after the first wiggle is past the 750 ms window, so this only arms again.
        harness.Arm(start.AddMilliseconds(800));
        Assert.Equal(HudKind.Armed, harness.LastHud?.Kind);

        // 500 ms after the previous wiggle falls inside the window, so sticky mode turns on.
        harness.Arm(start.AddMilliseconds(1300));
        Assert.Equal(HudKind.Sticky, harness.LastHud?.Kind);
    }

    [Fact]
    public void DoubleWiggleSaysStickyModeDisabledWhenItIsOff()
    {
        using var harness = new Harness(new AppSettings { StickyModeEnabled = false });
        var start = DateTimeOffset.UtcNow;

        harness.Arm(start);
        // Two wiggles 300 ms apart would turn sticky mode on, but it is switched off in the
        // settings.
        harness.Arm(start.AddMilliseconds(300));

        Assert.Equal(HudKind.Unavailable, harness.LastHud?.Kind);
        Assert.Equal("Sticky mode disabled", harness.LastHud?.Value);
    }

    [Fact]
    public void TemporaryControlIsReleasedAfterTheTimeout()
    {
        using var harness = new Harness(new AppSettings { TimeoutSeconds = 0.3 });

        // With a 0.3 s timeout, the release comes from a timer well inside WaitUntil's 5 s limit.
        harness.Arm();
        Harness.WaitUntil(() => harness.LastHud?.Value == "released");

        Assert.False(harness.Controller.ShouldSuppressWheelInput);
    }

    [Fact]
    public void HorizontalStrokeWhileArmedSeeksTheMediaSession()
    {
        using var harness = new Harness();
        // The session is 60 s into a 5 minute track.
        var session = new GlobalSystemMediaTransportControlsSession("Player", "Song", TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(60));
        GlobalSystemMediaTransportControlsSessionManager.Sessions.Add(session);

        harness.Arm();
        harness.Controller.OnStrokeCompleted(Harness.Stroke(240, 0));
        // The seek completes later, so the test waits for the HUD to show a status.
        Harness.WaitUntil(() => harness.LastHud?.Status is not null);

        // A net delta of 240 is 2^1.2 wheel units × 3 s, against the wheel direction.
        Assert.Equal(60 - Math.Pow(2, 1.2) * 3, session.GetTimelineProperties().Position.TotalSeconds, 3);
        // 60 − 2^1.2 × 3 ≈ 53.1 s, which the HUD shows as 0:53.
        Assert.Equal("0:53", harness.LastHud?.Status);
        Assert.Equal(120, harness.LastHud?.ScaleSeconds);
    }

    [Fact]
    public void StrokeWithoutMediaSessionSaysSeekingUnavailable()
    {
        using var harness = new Harness();

        harness.Arm();
        // The Harness cleared every session, so there is nothing to seek.
        harness.Controller.OnStrokeCompleted(Harness.Stroke(-240, 0));
        Harness.WaitUntil(() => harness.LastHud?.Kind == HudKind.Unavailable);

        Assert.Equal("Seeking unavailable", harness.LastHud?.Value);
    }

    [Fact]
    public void LiveWheelInputScrubsAndItsCompletedStrokeIsNotAppliedAgain()
    {
        using var harness = new Harness();
        var session = new GlobalSystemMediaTransportControlsSession("Player", "Song", TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(60));
        GlobalSystemMediaTransportControlsSessionManager.Sessions.Add(session);

        harness.Arm();
        // A live input of one wheel unit scrubs 3 s at once, moving from 60 to 57.
        harness.Controller.OnWheelInput(new WheelInput("GLOBAL", 120, 0, DateTimeOffset.UtcNow));
        Harness.WaitUntil(() => session.GetTimelineProperties().Position != TimeSpan.FromSeconds(60));
        // This completed stroke covers the same motion, and the 400 ms sleep gives it time to be
        // handled.
        harness.Controller.OnStrokeCompleted(Harness.Stroke(120, 0));
        Thread.Sleep(400);

        // The position is still 57, so the stroke was skipped and not applied a second time.
        Assert.Equal(TimeSpan.FromSeconds(57), session.GetTimelineProperties().Position);
        Assert.Contains(harness.History, line => line.Contains("skipped completed stroke"));
    }

    [Fact]
    public void UpwardStrokeWhileArmedRaisesTheVolume()
    {
        MMDeviceEnumerator.EndpointReadable = true;
        MMDeviceEnumerator.EndpointLevel = 0.5f;
        using var harness = new Harness();

        harness.Arm();
        // A negative vertical delta is upward.
        harness.Controller.OnStrokeCompleted(Harness.Stroke(0, -240));
        Harness.WaitUntil(() => MMDeviceEnumerator.EndpointLevel > 0.5f);

        // 0.5 plus about 0.046, rounded to a 0.02 step, is 0.54, and the HUD shows it as 54.
        Assert.Equal(0.54, MMDeviceEnumerator.EndpointLevel, 3);
        Assert.Equal(54, harness.LastHud?.Scale);
    }

    [Fact]
    public void LiveVolumeStartedWithoutAKnownLevelAppliesEachMotionOnce()
    {
        MMDeviceEnumerator.EndpointReadable = false;
        MMDeviceEnumerator.EndpointLevel = 0.5f;
        try
        {
            using var harness = new Harness();

            harness.Arm();
            // This motion arrives while the level can't be read, and the expected 0.58 leaves it
            // out.
            harness.Controller.OnWheelInput(new WheelInput("GLOBAL", 0, -240, DateTimeOffset.UtcNow));
            MMDeviceEnumerator.EndpointReadable = true;
            harness.Controller.OnWheelInput(new WheelInput("GLOBAL", 0, -240, DateTimeOffset.UtcNow));
            harness.Controller.OnWheelInput(new WheelInput("GLOBAL", 0, -240, DateTimeOffset.UtcNow));
            Harness.WaitUntil(() => MMDeviceEnumerator.EndpointLevel > 0.57f);

            // Two motions of 240 after the level became readable, each +0.046 and rounded to 0.02.
            Assert.Equal(0.58, MMDeviceEnumerator.EndpointLevel, 3);
        }
        finally
        {
            // Restores the shared endpoint state for the tests that follow.
            MMDeviceEnumerator.EndpointReadable = true;
        }
    }

    [Fact]
    public void VolumeStrokeWithoutEndpointOrVolumeKeysSaysVolumeUnavailable()
    {
        MMDeviceEnumerator.EndpointReadable = false;
        try
        {
            using var harness = new Harness();

            harness.Arm();
            // There is no wait before the assert, so the unavailable HUD is expected by the time
            // OnStrokeCompleted returns.
            harness.Controller.OnStrokeCompleted(Harness.Stroke(0, 240));

            // There is no user32 here to press the volume keys, so the fallback fails too.
            Assert.Equal("Volume unavailable", harness.LastHud?.Value);
        }
        finally
        {
            MMDeviceEnumerator.EndpointReadable = true;
        }
    }

    [Fact]
    public void PinchMovesTheBrightness()
    {
        File.WriteAllText(Harness.BrightnessFile, "50\n");
        using var harness = new Harness();

        harness.Controller.OnPinchBrightness(120);
        // Waits until the file holds a value other than 50 or an empty one.
        Harness.WaitUntil(() => File.ReadAllText(Harness.BrightnessFile).Trim() is not ("50" or ""));

        // A pinch of one wheel unit is 4%.
        Assert.Equal("54", File.ReadAllText(Harness.BrightnessFile).Trim());
    }

    [Fact]
    public void PinchWithoutBrightnessControlSaysBrightnessUnavailable()
    {
        // With no file there is no brightness to read or set.
        File.Delete(Harness.BrightnessFile);
        using var harness = new Harness();

        harness.Controller.OnPinchBrightness(-120);
        Harness.WaitUntil(() => harness.LastHud?.Kind == HudKind.Unavailable);

        Assert.Equal("Brightness unavailable", harness.LastHud?.Value);
    }
}
