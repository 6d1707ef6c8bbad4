// Stand-in for Windows.Media.Control (the system media sessions of Windows 10), for the test build:
// in-memory sessions that a test adds, with the member names and shapes that the app calls.
// TryChangePlaybackPositionAsync really moves a session's position, within its seek range, and
// answers a moment later.
namespace Windows.Media.Control;

public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus
{
    Closed,
    Opened,
    Changing,
    Stopped,
    Playing,
    Paused
}

public sealed class GlobalSystemMediaTransportControlsSessionManager
{
    private static readonly GlobalSystemMediaTransportControlsSessionManager Instance = new();

    public static List<GlobalSystemMediaTransportControlsSession> Sessions { get; } = new();

    public static GlobalSystemMediaTransportControlsSession? CurrentSession { get; set; }

    public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
    {
        return Task.FromResult(Instance);
    }

    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
    {
        return Sessions.ToList();
    }

    public GlobalSystemMediaTransportControlsSession? GetCurrentSession()
    {
        // The current session here is whatever a test assigns, and null until one does, whereas
        // Windows chooses it itself.
        return CurrentSession;
    }
}

public sealed class GlobalSystemMediaTransportControlsSession(
    string sourceAppUserModelId,
    string title,
    TimeSpan endTime,
    TimeSpan position,
    GlobalSystemMediaTransportControlsSessionPlaybackStatus status = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused)
{
    private TimeSpan position = position;
    private DateTimeOffset lastUpdatedTime = DateTimeOffset.Now;

    public string SourceAppUserModelId { get; } = sourceAppUserModelId;

    public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
    {
        // StartTime is always zero in this stub, whereas a real session reports the start time the
        // playing app publishes.
        return new GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan.Zero, endTime, position, lastUpdatedTime);
    }

    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
    {
        return new GlobalSystemMediaTransportControlsSessionPlaybackInfo(status);
    }

    public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
    {
        return Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties(title));
    }

    public async Task<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition)
    {
        var requested = TimeSpan.FromTicks(requestedPlaybackPosition);
        if (requested < TimeSpan.Zero || requested > endTime)
        {
            return false;
        }

        position = requested;
        lastUpdatedTime = DateTimeOffset.Now;
        // The player answers a moment after it has moved, as a real session answers asynchronously.
        await Task.Delay(100);
        return true;
    }
}

public sealed record GlobalSystemMediaTransportControlsSessionTimelineProperties(
    TimeSpan StartTime,
    TimeSpan EndTime,
    TimeSpan Position,
    DateTimeOffset LastUpdatedTime);

public sealed record GlobalSystemMediaTransportControlsSessionPlaybackInfo(
    GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus);

public sealed record GlobalSystemMediaTransportControlsSessionMediaProperties(string Title);
