using System.Collections.Concurrent;
using EdgePad.Models;
using EdgePad.Services;
using Windows.Media.Control;

// The tests share the stand-ins' state (media sessions, audio endpoint, brightness file).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EdgePad.Tests;

/// <summary>
/// A GestureController joined as the program joins it: the classifier, a SettingsService on a
/// temporary file and a SystemControlLayer over the stand-ins, with HUD states and history lines
/// collected.
/// </summary>
internal sealed class Harness : IDisposable
{
    /// <summary>
    /// A fresh folder per Harness keeps each test's settings file apart.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "edgepad-tests-" + Guid.NewGuid().ToString("N"));

    public Harness(AppSettings? settings = null)
    {
        Settings = new SettingsService(Path.Combine(folder, "settings.json"));
        if (settings is not null)
        {
            Settings.Save(settings);
        }

        // The manager's sessions are static, so entries left by earlier tests are cleared.
        GlobalSystemMediaTransportControlsSessionManager.Sessions.Clear();
        GlobalSystemMediaTransportControlsSessionManager.CurrentSession = null;
        Controls = new SystemControlLayer();
        // Concurrent queues are used because reports can come from timer threads as well as from
        // the test thread.
        Controller = new GestureController(Huds.Enqueue, History.Enqueue, Controls, Settings);
    }

    public SettingsService Settings { get; }

    public SystemControlLayer Controls { get; }

    public GestureController Controller { get; }

    public ConcurrentQueue<HudState> Huds { get; } = new();

    public ConcurrentQueue<string> History { get; } = new();

    public static string BrightnessFile => Path.Combine(AppContext.BaseDirectory, "WindowsPowerShell", "v1.0", "brightness");

    /// <summary>
    /// Diagnostic HUD states are skipped, so tests see only the last state shown to the user.
    /// </summary>
    public HudState? LastHud => Huds.LastOrDefault(hud => !hud.IsDiagnostic);

    public static WheelStroke Stroke(double horizontal, double vertical, DateTimeOffset? endedAt = null, double? absoluteHorizontal = null)
    {
        var end = endedAt ?? DateTimeOffset.UtcNow;
        // The stroke lasts 100 ms and ends at endedAt, and absolute travel defaults to each
        // delta's magnitude.
        return new WheelStroke(end.AddMilliseconds(-100), end, horizontal, vertical, absoluteHorizontal ?? Math.Abs(horizontal), Math.Abs(vertical));
    }

    public void Arm(DateTimeOffset? at = null)
    {
        // A net 10 over 100 of travel is classified as a horizontal wiggle, which arms the
        // controller.
        Controller.OnStrokeCompleted(Stroke(10, 0, at, absoluteHorizontal: 100));
    }

    public static void WaitUntil(Func<bool> condition, int milliseconds = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            // Fails the test once the deadline passes without the condition holding.
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        // Ends the controller's capture session before the settings folder is deleted.
        Controller.EndCaptureSession();
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }
}
