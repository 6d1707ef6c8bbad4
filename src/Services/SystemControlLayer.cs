using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using Windows.Media.Control;

namespace EdgePad.Services;

/// <summary>
/// The system controls that gestures drive: media seeking through the system media sessions,
/// volume through the default render endpoint (or the volume keys), and display brightness.
/// </summary>
public sealed class SystemControlLayer
{
    private const double WheelDeltaUnit = 120.0;
    private const double ResponseExponent = 1.2;
    private const double BaseScrubSecondsPerWheelDeltaUnit = 3.0;
    private const double ScrubDirectionMultiplier = -1.0;
    private const double VolumeKeyStep = 0.02;
    private const byte VolumeUpKey = 0xAF;
    private const byte VolumeDownKey = 0xAE;
    private const uint KeyUpFlag = 0x0002;
    private static readonly TimeSpan MaxGestureScrub = TimeSpan.FromSeconds(120);
    private readonly BrightnessController brightness = new();

    public int? CachedBrightness => brightness.CachedBrightness;

    /// <summary>
    /// Null when the default render endpoint can't be read.
    /// </summary>
    public double? CurrentVolume
    {
        get
        {
            try
            {
                return UseEndpoint(volume => (double)volume.MasterVolumeLevelScalar);
            }
            catch
            {
                return null;
            }
        }
    }

    public Task<BrightnessResult> GetBrightnessAsync()
    {
        return Task.Run(brightness.Get);
    }

    public Task<BrightnessResult> SetBrightnessAsync(int value)
    {
        return Task.Run(() => brightness.SetTo(value));
    }

    /// <summary>
    /// Returns the level read back after setting it, clamped to 0..1.
    /// </summary>
    public Task<VolumeResult> SetVolumeAsync(double volume)
    {
        return Task.Run(() =>
        {
            try
            {
                return new VolumeResult(true, UseEndpoint(endpoint => SetLevel(endpoint, volume)), "volume set");
            }
            catch (Exception exception)
            {
                return new VolumeResult(false, 0, $"volume unavailable: {exception.Message}");
            }
        });
    }

    /// <summary>
    /// Where the endpoint can't be used, presses the volume key once per 0.02 of delta (at least
    /// once) and returns Volume -1, since the level is then unknown.
    /// </summary>
    public VolumeResult AdjustVolumeBy(double delta)
    {
        try
        {
            var level = UseEndpoint(endpoint => SetLevel(endpoint, endpoint.MasterVolumeLevelScalar + delta));
            return new VolumeResult(true, level, "volume changed");
        }
        catch
        {
            try
            {
                var key = delta >= 0 ? VolumeUpKey : VolumeDownKey;
                var presses = Math.Max(1, (int)Math.Round(Math.Abs(delta) / VolumeKeyStep));
                for (var press = 0; press < presses; press++)
                {
                    keybd_event(key, 0, 0, UIntPtr.Zero);
                    keybd_event(key, 0, KeyUpFlag, UIntPtr.Zero);
                }

                return new VolumeResult(true, -1, delta >= 0 ? "volume up" : "volume down");
            }
            catch (Exception exception)
            {
                return new VolumeResult(false, 0, $"volume unavailable: {exception.Message}");
            }
        }
    }

    public Task<ScrubResult> ScrubByAsync(TimeSpan delta, MediaSessionPreference? preference)
    {
        return SeekAsync(delta, null, preference);
    }

    /// <summary>
    /// Same response curve as calibration: (|netDelta| / 120)^1.2 × 3 s × scrubSpeed, against the
    /// wheel direction, at most 120 s either way.
    /// </summary>
    public Task<ScrubResult> ScrubByGestureAsync(double netDelta, double scrubSpeed, MediaSessionPreference? preference)
    {
        var seconds = ScrubDirectionMultiplier * Math.Sign(netDelta)
            * Math.Pow(Math.Abs(netDelta) / WheelDeltaUnit, ResponseExponent)
            * BaseScrubSecondsPerWheelDeltaUnit * scrubSpeed;
        var limit = MaxGestureScrub.TotalSeconds;
        return SeekAsync(TimeSpan.FromSeconds(Math.Clamp(seconds, -limit, limit)), MaxGestureScrub, preference);
    }

    /// <summary>
    /// The media session that a fullscreen window plays: the one whose source contains the
    /// window's process name, else the one whose media title stands in the window title.
    /// </summary>
    public async Task<FullscreenMediaWindow?> MatchFullscreenWindowAsync(IntPtr handle, string processName, string title)
    {
        var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        var sessions = manager.GetSessions();
        if (sessions.FirstOrDefault(session => session.SourceAppUserModelId.Contains(processName, StringComparison.OrdinalIgnoreCase)) is { } byProcess)
        {
            return new FullscreenMediaWindow(handle, processName, title, byProcess.SourceAppUserModelId);
        }

        foreach (var session in sessions)
        {
            var mediaTitle = (await session.TryGetMediaPropertiesAsync())?.Title;
            if (!string.IsNullOrEmpty(mediaTitle) && title.Contains(mediaTitle))
            {
                return new FullscreenMediaWindow(handle, processName, title, session.SourceAppUserModelId);
            }
        }

        return null;
    }

    private static async Task<ScrubResult> SeekAsync(TimeSpan delta, TimeSpan? maxDelta, MediaSessionPreference? preference)
    {
        var session = await FindSessionAsync(preference);
        if (session is null)
        {
            return new ScrubResult(false, TimeSpan.Zero, null, "no media session");
        }

        var timeline = session.GetTimelineProperties();
        if (timeline.EndTime <= timeline.StartTime)
        {
            return new ScrubResult(false, TimeSpan.Zero, null, "timeline unavailable");
        }

        // The reported position is as of LastUpdatedTime; while playing it has moved on since.
        var position = timeline.Position;
        if (session.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
        {
            position += DateTimeOffset.Now - timeline.LastUpdatedTime;
        }

        var target = TimeSpan.FromTicks(Math.Clamp((position + delta).Ticks, timeline.StartTime.Ticks, timeline.EndTime.Ticks));
        if (!await session.TryChangePlaybackPositionAsync(target.Ticks))
        {
            return new ScrubResult(false, TimeSpan.Zero, null, "seek rejected");
        }

        var properties = await session.TryGetMediaPropertiesAsync();
        return new ScrubResult(
            true,
            target - position,
            target,
            "seeked",
            ReportedPosition: timeline.Position,
            SessionSource: session.SourceAppUserModelId,
            MediaTitle: properties?.Title,
            Duration: timeline.EndTime - timeline.StartTime,
            MaxDelta: maxDelta);
    }

    /// <summary>
    /// The preferred session first, then the system's current session, then the first one.
    /// </summary>
    private static async Task<GlobalSystemMediaTransportControlsSession?> FindSessionAsync(MediaSessionPreference? preference)
    {
        var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        var sessions = manager.GetSessions();
        return sessions.FirstOrDefault(session => preference is not null
                && string.Equals(session.SourceAppUserModelId, preference.SessionSource, StringComparison.OrdinalIgnoreCase))
            ?? manager.GetCurrentSession()
            ?? sessions.FirstOrDefault();
    }

    private static T UseEndpoint<T>(Func<AudioEndpointVolume, T> action)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        return action(device.AudioEndpointVolume);
    }

    private static double SetLevel(AudioEndpointVolume endpoint, double level)
    {
        endpoint.MasterVolumeLevelScalar = (float)Math.Clamp(level, 0, 1);
        return endpoint.MasterVolumeLevelScalar;
    }

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);
}
