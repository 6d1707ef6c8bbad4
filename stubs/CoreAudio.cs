// Stand-in for NAudio.CoreAudioApi (Windows Core Audio through COM), for the test build: one
// in-memory render endpoint whose level a test sets, and can make unreadable.
namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
    All
}

public enum Role
{
    Console,
    Multimedia,
    Communications
}

public sealed class MMDeviceEnumerator : IDisposable
{
    public static float EndpointLevel { get; set; } = 0.5f;

    public static bool EndpointReadable { get; set; } = true;

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        if (!EndpointReadable || dataFlow != DataFlow.Render)
        {
            throw new InvalidOperationException("Element not found.");
        }

        return new MMDevice();
    }

    public void Dispose()
    {
    }
}

public sealed class MMDevice : IDisposable
{
    public AudioEndpointVolume AudioEndpointVolume { get; } = new();

    public void Dispose()
    {
    }
}

public sealed class AudioEndpointVolume
{
    public float MasterVolumeLevelScalar
    {
        get => MMDeviceEnumerator.EndpointLevel;
        set => MMDeviceEnumerator.EndpointLevel = Math.Clamp(value, 0f, 1f);
    }
}
