using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EdgePad.Models;
using EdgePad.Services;

namespace EdgePad;

/// <summary>
/// The heads-up overlay: topmost, borderless and never activated, so MainWindow keeps its capture
/// session while it shows.
/// </summary>
public partial class HudWindow : Window
{
    private const int ExtendedStyleIndex = -20;
    private const int NoActivateStyle = 0x08000000;
    private const double DefaultScrubScaleSeconds = 75;
    private const double MaxFallbackStrength = 18;
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(1.5);
    private static readonly System.Windows.Media.Brush WarningBrush = System.Windows.Media.Brushes.Orange;
    private static readonly System.Windows.Media.Brush NormalBrush = System.Windows.Media.Brushes.White;
    private readonly SettingsService settingsService;
    private readonly DispatcherTimer hideTimer = new();

    public HudWindow(SettingsService settingsService)
    {
        this.settingsService = settingsService;
        InitializeComponent();
        hideTimer.Tick += (_, _) =>
        {
            hideTimer.Stop();
            Hide();
        };
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            SetWindowLong(handle, ExtendedStyleIndex, GetWindowLong(handle, ExtendedStyleIndex) | NoActivateStyle);
        };
    }

    public void ShowState(HudState state)
    {
        TitleText.Text = state.Title;
        ValueText.Text = state.Value ?? string.Empty;
        ValueText.Foreground = state.Severity == HudSeverity.Warning ? WarningBrush : NormalBrush;
        StatusText.Text = state.Status ?? string.Empty;
        StatusText.Visibility = state.Status is null ? Visibility.Collapsed : Visibility.Visible;
        SecondaryText.Text = state.Secondary ?? string.Empty;
        SecondaryText.Visibility = state.Secondary is not null && settingsService.Current.ShowGestureHints ? Visibility.Visible : Visibility.Collapsed;

        var level = LevelFor(state);
        LevelBar.Visibility = level is null ? Visibility.Collapsed : Visibility.Visible;
        if (level is { } value)
        {
            LevelBar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(Math.Clamp(value, 0, 100), TimeSpan.FromMilliseconds(120))
            {
                From = state.ResetProgress ? 0 : null
            });
        }

        var workArea = SystemParameters.WorkArea;
        Left = workArea.Left + (workArea.Width - Width) / 2;
        Top = workArea.Bottom - 220;
        Show();
        hideTimer.Stop();
        hideTimer.Interval = state.Duration ?? DefaultDuration;
        hideTimer.Start();
    }

    /// <summary>
    /// The bar's level out of 100: a volume or brightness level, a scrub amount against its scale,
    /// or the strength of a volume key press.
    /// </summary>
    private static double? LevelFor(HudState state)
    {
        if (state.Scale is { } scale)
        {
            return scale;
        }

        if (state.Seconds is { } seconds)
        {
            return Math.Abs(seconds) / (state.ScaleSeconds ?? DefaultScrubScaleSeconds) * 100;
        }

        return state.FallbackStrength is { } strength ? Math.Abs(strength) / MaxFallbackStrength * 100 : null;
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr window, int index, int value);
}
