/*
 * Turns a short run of recorded wheel strokes into a recommended sensitivity and scrub speed.
 * Start must be called first; AddStroke ignores strokes otherwise and rejects those that are too
 * small, not horizontal enough or that rebound too much. After three accepted strokes it builds a
 * recommendation from their median net horizontal movement and stops itself. StateChanged fires
 * after each state change so a view can redraw, and a rolling list of timestamped notes feeds the
 * diagnostics text.
 */
using EdgePad.Models;

namespace EdgePad.Services;

public sealed class CalibrationService
{
    /// <summary>
    /// Public so the settings window can show progress as accepted count over this total.
    /// </summary>
    public const int RequiredValidSamples = 3;
    /// <summary>
    /// DominanceRatio, MinimumNetToAbsoluteRatio and MinimumNetDelta are the acceptance tests in
    /// IsValidHorizontalStroke; the constants after them drive BuildRecommendation.
    /// </summary>
    private const double DominanceRatio = 2;
    private const double MinimumNetToAbsoluteRatio = 0.55;
    private const double MinimumNetDelta = 30;
    private const double TargetComfortableNetDelta = 80;
    private const double TargetSecondsPerStroke = 8;
    private const double BaseScrubSecondsPerWheelDeltaUnit = 3;
    private const double ResponseExponent = 1.2;
    private const double WheelDeltaUnit = 120;

    private readonly List<WheelStroke> validSamples = new();
    private readonly List<string> recentNotes = new();

    public bool IsRunning { get; private set; }

    public CalibrationRecommendation? Recommendation { get; private set; }

    public int ValidSampleCount => validSamples.Count;

    public event EventHandler? StateChanged;

    public void Start()
    {
        IsRunning = true;
        Recommendation = null;
        validSamples.Clear();
        recentNotes.Clear();
        AddNote("Calibration started");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clears the samples and recommendation like Start but leaves IsRunning as it was.
    /// </summary>
    public void Reset()
    {
        Recommendation = null;
        validSamples.Clear();
        recentNotes.Clear();
        AddNote("Calibration reset");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing, and raises no event, when calibration is not running.
    /// </summary>
    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        IsRunning = false;
        AddNote("Calibration stopped");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void AddStroke(WheelStroke stroke)
    {
        if (!IsRunning)
        {
            return;
        }

        if (!IsValidHorizontalStroke(stroke, out var rejectedReason))
        {
            AddNote($"Ignored stroke: {rejectedReason}");
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        validSamples.Add(stroke);
        AddNote($"Accepted stroke {validSamples.Count}/{RequiredValidSamples}: H {stroke.TotalHorizontalDelta:0} V {stroke.TotalVerticalDelta:0}");

        // The recommendation is built on the third accepted stroke, and clearing IsRunning makes
        // later strokes be ignored until Start is called again.
        if (validSamples.Count >= RequiredValidSamples)
        {
            Recommendation = BuildRecommendation(validSamples);
            IsRunning = false;
            AddNote($"Recommendation ready: sensitivity {Recommendation.Sensitivity:0.00}x, scrub {Recommendation.ScrubSpeed:0.00}x");
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public string StatusText()
    {
        if (Recommendation is not null)
        {
            return $"Recommendation ready from {validSamples.Count} strokes.";
        }

        if (IsRunning)
        {
            return $"Perform {RequiredValidSamples - validSamples.Count} normal horizontal scrub gestures.";
        }

        return "Start calibration, then perform three normal horizontal scrub gestures.";
    }

    public string RecommendationText()
    {
        if (Recommendation is null)
        {
            return "No recommendation yet.";
        }

        var sensitivity = Recommendation.Sensitivity.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var scrubSpeed = Recommendation.ScrubSpeed.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        return $"Sensitivity {sensitivity}x, Scrub Speed {scrubSpeed}x";
    }

    /// <summary>
    /// With includeSensitive false the notes, which carry stroke deltas and times, are replaced by
    /// a single redacted line.
    /// </summary>
    public string DiagnosticsText(bool includeSensitive = true)
    {
        var lines = new List<string>
        {
            $"Calibration running: {IsRunning}",
            $"Calibration valid samples: {validSamples.Count}",
            $"Calibration recommendation: {RecommendationText()}"
        };

        if (includeSensitive)
        {
            lines.AddRange(recentNotes.Select(note => $"Calibration: {note}"));
        }
        else
        {
            lines.Add("Calibration recent notes: redacted");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Example: net horizontal 90, absolute horizontal 120 and absolute vertical 40 pass all three
    /// tests (90 &gt;= 30, 120 &gt;= 80, 90 / 120 = 0.75 &gt;= 0.55); net 40 over absolute 100
    /// gives 0.4 and is rejected as rebound.
    /// </summary>
    private static bool IsValidHorizontalStroke(WheelStroke stroke, out string rejectedReason)
    {
        var netHorizontal = Math.Abs(stroke.TotalHorizontalDelta);
        if (netHorizontal < MinimumNetDelta)
        {
            rejectedReason = "too small";
            return false;
        }

        if (stroke.AbsoluteHorizontalDelta < stroke.AbsoluteVerticalDelta * DominanceRatio)
        {
            rejectedReason = "not horizontal enough";
            return false;
        }

        // A zero absolute horizontal total gives a ratio of 0 instead of dividing by zero, so the
        // stroke is rejected.
        var reboundRatio = stroke.AbsoluteHorizontalDelta <= 0 ? 0 : netHorizontal / stroke.AbsoluteHorizontalDelta;
        if (reboundRatio < MinimumNetToAbsoluteRatio)
        {
            rejectedReason = "too much rebound";
            return false;
        }

        rejectedReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Example with a median net delta of 120: sensitivity is 80 / 120 = 0.67, seconds per stroke
    /// is (120 / 120)^1.2 * 3 = 3, and scrub speed is 8 / 3 = 2.67, both inside their clamps.
    /// </summary>
    private static CalibrationRecommendation BuildRecommendation(IReadOnlyList<WheelStroke> samples)
    {
        var medianHorizontal = Median(samples.Select(stroke => Math.Abs(stroke.TotalHorizontalDelta)).ToArray());
        // The floor of 1 keeps the divisions below finite even for a zero median.
        var safeNetDelta = Math.Max(medianHorizontal, 1);
        var sensitivity = Math.Clamp(TargetComfortableNetDelta / safeNetDelta, 0.5, 2.0);
        var secondsPerStroke = Math.Pow(safeNetDelta / WheelDeltaUnit, ResponseExponent) * BaseScrubSecondsPerWheelDeltaUnit;
        var scrubSpeed = Math.Clamp(TargetSecondsPerStroke / Math.Max(secondsPerStroke, 0.1), 0.25, 3.0);
        return new CalibrationRecommendation(sensitivity, scrubSpeed);
    }

    /// <summary>
    /// Sorts the array it is given in place and averages the two middle values for an even count;
    /// it is called only with the accepted samples, which number at least three.
    /// </summary>
    private static double Median(double[] values)
    {
        Array.Sort(values);
        var middle = values.Length / 2;
        if (values.Length % 2 != 0)
        {
            return values[middle];
        }

        return (values[middle - 1] + values[middle]) / 2;
    }

    /// <summary>
    /// Keeps the 12 most recent notes, dropping the oldest first.
    /// </summary>
    private void AddNote(string note)
    {
        recentNotes.Add($"{DateTime.Now:HH:mm:ss} {note}");
        while (recentNotes.Count > 12)
        {
            recentNotes.RemoveAt(0);
        }
    }
}
