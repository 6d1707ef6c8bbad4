// Stand-in for WPF's System.Windows.Threading.DispatcherTimer, for the test build: WPF's dispatcher
// runs only on Windows, so this one ticks on a System.Threading.Timer, off the caller's thread.
namespace System.Windows.Threading;

public sealed class DispatcherTimer
{
    private readonly Timer timer;

    public DispatcherTimer()
    {
        timer = new Timer(_ => Tick?.Invoke(this, EventArgs.Empty));
    }

    public event EventHandler? Tick;

    public TimeSpan Interval { get; set; }

    public void Start()
    {
        timer.Change(Interval, Interval);
    }

    public void Stop()
    {
        timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }
}
