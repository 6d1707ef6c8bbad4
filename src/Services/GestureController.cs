/*
 * Turns wheel and touchpad input into media seeking, volume and brightness changes, shown on a HUD
 * and logged to a history callback. Raw events enter through OnWheelInput, which logs them and,
 * while armed, tries to recognise a scrub or volume gesture before the stroke ends. Finished
 * strokes enter through OnStrokeCompleted, which classifies them and arms, toggles sticky mode or
 * dispatches an action. An action lock and a scrub-direction lock keep a weaker competing gesture
 * from taking over. Each action queues its latest value in fields and starts at most one async
 * worker, which sends only the newest value; entry points and workers share these fields without
 * locks.
 */
using System.Windows.Threading;
using EdgePad.Models;

namespace EdgePad.Services;

public sealed class GestureController
{
    /// <summary>
    /// One wheel notch; gesture deltas are divided by this, so 120 counts as 1 unit and 240 as 2.
    /// </summary>
    private const double WheelDeltaUnit = 120.0;
    /// <summary>
    /// Exponent applied to notch counts in ScaledGestureValue, so larger strokes grow faster than
    /// linearly: 2 notches give 2^1.2 ≈ 2.30 units, not 2.
    /// </summary>
    private const double ResponseExponent = 1.2;
    /// <summary>
    /// Brightness percent per scaled notch, so a single 120 pinch delta asks for 4%; one event is
    /// capped at 24%.
    /// </summary>
    private const double PinchBrightnessPerWheelDeltaUnit = 4.0;
    private const double PinchBrightnessMaxStep = 24.0;
    /// <summary>
    /// Flips the sign of a horizontal delta when it becomes seconds, so a positive net delta seeks
    /// by a negative amount.
    /// </summary>
    private const double ScrubDirectionMultiplier = -1.0;
    /// <summary>
    /// Preview seconds per scaled notch before multiplying by the ScrubSpeed setting; the preview
    /// uses exponent 1.65 rather than ResponseExponent.
    /// </summary>
    private const double ScrubPreviewSecondsPerWheelDeltaUnit = 3.0;
    /// <summary>
    /// Smallest full-scale value, in seconds, for the scrub HUD bar.
    /// </summary>
    private const double MinimumScrubPreviewScaleSeconds = 75.0;
    /// <summary>
    /// A different action can break an active action lock only when its strength is at least this
    /// many times the locked strength.
    /// </summary>
    private const double ActionSwitchStrengthMultiplier = 1.8;
    /// <summary>
    /// An opposite scrub direction needs 3.2 times the locked strength, which is stricter than
    /// switching actions.
    /// </summary>
    private const double ScrubDirectionSwitchStrengthMultiplier = 3.2;

    /// <summary>
    /// A second wiggle ending within this time of the first toggles sticky mode.
    /// </summary>
    private static readonly TimeSpan DoubleWiggleWindow = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// While idle, two opposite horizontal strokes ending within this time count as one wiggle.
    /// </summary>
    private static readonly TimeSpan OppositeHorizontalStrokeWindow = TimeSpan.FromMilliseconds(650);
    private static readonly TimeSpan BriefOverlayDuration = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DiagnosticOverlayDuration = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan ActionLockDuration = TimeSpan.FromMilliseconds(650);
    private static readonly TimeSpan ScrubDirectionLockDuration = TimeSpan.FromMilliseconds(1400);
    /// <summary>
    /// Wait before each seek so that deltas arriving in the meantime are merged into one call.
    /// </summary>
    private static readonly TimeSpan LiveScrubCoalesceDelay = TimeSpan.FromMilliseconds(70);
    /// <summary>
    /// Running total an axis must reach before live recognition picks an action, divided by the
    /// clamped Sensitivity setting.
    /// </summary>
    private const double LiveGestureMinimumDelta = 28;
    /// <summary>
    /// The chosen axis must also exceed the other axis by this factor, so diagonal movement picks
    /// nothing.
    /// </summary>
    private const double LiveGestureDominanceRatio = 2.1;
    private readonly SettingsService settings;
    private readonly GestureClassifier classifier;
    private readonly Action<HudState> showHud;
    private readonly Action<string> addHistory;
    private readonly SystemControlLayer controls;
    /// <summary>
    /// Supplies the media session preference passed to every seek call; it may return null.
    /// </summary>
    private readonly Func<MediaSessionPreference?> mediaSessionPreference;
    /// <summary>
    /// Runs only in temporary mode, checking for the idle timeout.
    /// </summary>
    private readonly DispatcherTimer armTimer;
    private ControlState state = ControlState.Idle;
    /// <summary>
    /// End time of a single wiggle still waiting for a possible second one.
    /// </summary>
    private DateTimeOffset? pendingWiggleAt;
    /// <summary>
    /// End time and sign of the last horizontal stroke seen while idle, used to pair it with an
    /// opposite one.
    /// </summary>
    private DateTimeOffset? pendingHorizontalStrokeAt;
    private int pendingHorizontalStrokeSign;
    private int wheelEventCount;
    private int globalWheelEventCount;
    private int windowWheelEventCount;
    private int diagnosticStrokeCount;
    /// <summary>
    /// Start of the inactivity timeout for temporary mode, refreshed by any handled gesture.
    /// </summary>
    private DateTimeOffset lastArmedActivityAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// Action lock: holder, expiry and strength; a lock expires 650 ms after its last grant.
    /// </summary>
    private ActiveAction lockedAction = ActiveAction.None;
    private DateTimeOffset lockedActionUntil = DateTimeOffset.MinValue;
    private double lockedActionStrength;
    /// <summary>
    /// Raw horizontal delta from finished strokes, not yet sent by the scrub worker.
    /// </summary>
    private double pendingScrubNetDelta;
    private bool isScrubWorkerRunning;
    /// <summary>
    /// Brightness percent not yet turned into a target, held while no baseline brightness is known.
    /// </summary>
    private double pendingBrightnessPercent;
    /// <summary>
    /// Absolute brightness waiting to be sent; the worker clears it only when no newer target
    /// replaced it during the call.
    /// </summary>
    private int? desiredBrightnessTarget;
    private bool isBrightnessWorkerRunning;
    private int? lastBrightness;
    private double? lastVolume;
    /// <summary>
    /// Absolute volume in 0 to 1 waiting to be sent by the volume worker.
    /// </summary>
    private double? desiredVolumeTarget;
    private bool isVolumeWorkerRunning;
    /// <summary>
    /// Running totals of the current stroke, used only by live recognition and cleared by
    /// ResetLiveGesture.
    /// </summary>
    private double liveHorizontalDelta;
    private double liveVerticalDelta;
    private double liveScrubPreviewNetDelta;
    /// <summary>
    /// Seek seconds the live gesture asks for in total, against the seconds already applied by the
    /// live worker.
    /// </summary>
    private double liveScrubTargetSeconds;
    private double liveScrubAppliedSeconds;
    private double liveScrubScaleSeconds = MinimumScrubPreviewScaleSeconds;
    private bool isLiveScrubWorkerRunning;
    /// <summary>
    /// Bumped by each reset, so a live seek that returns afterwards can tell its totals were
    /// cleared.
    /// </summary>
    private int liveScrubGeneration;
    private bool resetNextLiveScrubHud;
    private TimeSpan? lastLiveScrubPosition;
    /// <summary>
    /// Set when a stroke ends while a live seek is still pending, so that seek reports the new
    /// position when it returns.
    /// </summary>
    private bool showLiveScrubPositionWhenSettled;
    /// <summary>
    /// Volume captured when live volume starts; every later target is computed from it plus the
    /// scaled running total.
    /// </summary>
    private double? liveVolumeBase;
    /// <summary>
    /// Part of the running vertical total already passed to HandleVolumeDelta when no base volume
    /// was known.
    /// </summary>
    private double liveVolumeFallbackDelta;
    private ActiveAction liveAction = ActiveAction.None;
    /// <summary>
    /// True once live recognition has acted on the current stroke, so the finished stroke is not
    /// applied a second time.
    /// </summary>
    private bool liveHandledCurrentStroke;
    /// <summary>
    /// Scrub direction lock, as -1, 0 or +1 with expiry and strength; it lasts 1400 ms after its
    /// last grant.
    /// </summary>
    private int lockedScrubDirection;
    private DateTimeOffset lockedScrubDirectionUntil = DateTimeOffset.MinValue;
    private double lockedScrubDirectionStrength;

    /// <summary>
    /// Keeps the callbacks and services, builds the classifier from the same settings and sets up
    /// the timeout timer without starting it.
    /// </summary>
    public GestureController(
        Action<HudState> showHud,
        Action<string> addHistory,
        SystemControlLayer controls,
        SettingsService settings,
        Func<MediaSessionPreference?>? mediaSessionPreference = null)
    {
        this.showHud = showHud;
        this.addHistory = addHistory;
        this.controls = controls;
        this.settings = settings;
        // With no preference provider given, seeks are passed a null preference.
        this.mediaSessionPreference = mediaSessionPreference ?? (() => null);
        classifier = new GestureClassifier(settings);
        armTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Every 250 ms the tick checks whether temporary mode has been idle longer than the
        // configured timeout.
        armTimer.Tick += (_, _) => ExitTemporaryModeIfIdle();
    }

    /// <summary>
    /// True in both temporary and sticky mode, so wheel input can be kept from other consumers
    /// while armed.
    /// </summary>
    public bool ShouldSuppressWheelInput => state != ControlState.Idle;

    /// <summary>
    /// Goes straight to sticky mode, which never times out, and drops any pending wiggle, stroke
    /// pairing, lock and queued values.
    /// </summary>
    public void BeginCaptureSession()
    {
        state = ControlState.ArmedSticky;
        pendingWiggleAt = null;
        pendingHorizontalStrokeAt = null;
        pendingHorizontalStrokeSign = 0;
        ClearActionLock();
        TouchArmedActivity();
        armTimer.Stop();
    }

    /// <summary>
    /// Returns to idle like ExitControlMode but shows no HUD.
    /// </summary>
    public void EndCaptureSession()
    {
        state = ControlState.Idle;
        pendingWiggleAt = null;
        pendingHorizontalStrokeAt = null;
        pendingHorizontalStrokeSign = 0;
        ClearActionLock();
        armTimer.Stop();
    }

    /// <summary>
    /// Counts events from the window probe and from the global source separately, shows each event
    /// as an 8-second diagnostic and then offers it to live recognition.
    /// </summary>
    public void OnWheelInput(WheelInput input)
    {
        wheelEventCount++;
        var isWindowProbe = input.Source == "WINDOW";
        if (isWindowProbe)
        {
            windowWheelEventCount++;
        }
        else
        {
            globalWheelEventCount++;
        }

        addHistory($"G{globalWheelEventCount} W{windowWheelEventCount} {input.Source} H {input.HorizontalDelta:0} V {input.VerticalDelta:0}");
        var title = $"{(isWindowProbe ? "WINDOW" : "GLOBAL")} #{wheelEventCount}";
        ShowDiagnostic(title, $"G {globalWheelEventCount} W {windowWheelEventCount} | {input.Source} H {input.HorizontalDelta:0} V {input.VerticalDelta:0}");
        TryHandleLiveArmedInput(input);
    }

    /// <summary>
    /// Strokes the classifier rejects only produce a diagnostic; live-handled strokes end the live
    /// gesture; wiggles are handled in any state; other strokes act only while armed.
    /// </summary>
    public void OnStrokeCompleted(WheelStroke stroke)
    {
        var gesture = classifier.Classify(stroke);
        if (gesture.Kind == GestureKind.None)
        {
            ShowDiagnosticStroke("RAW", stroke, gesture);
            return;
        }

        // Values are copied before ResetLiveGesture zeroes them; a known position is shown at
        // once, otherwise the flag lets a seek still in flight show it when it returns.
        if (state != ControlState.Idle && liveHandledCurrentStroke)
        {
            var handledAction = liveAction;
            var handledTargetSeconds = liveScrubTargetSeconds;
            var handledScaleSeconds = liveScrubScaleSeconds;
            var handledPosition = lastLiveScrubPosition;
            addHistory($"live handled {gesture.Kind}; skipped completed stroke");
            ResetLiveGesture();
            if (handledAction == ActiveAction.Scrub && handledPosition is { } position)
            {
                ShowScrub(handledTargetSeconds, FormatTime(position), handledScaleSeconds);
            }
            else if (handledAction == ActiveAction.Scrub)
            {
                showLiveScrubPositionWhenSettled = true;
            }

            TouchArmedActivity();
            return;
        }

        // Wiggles are checked before the idle test because they are what arms the controller.
        if (gesture.Kind == GestureKind.HorizontalWiggle)
        {
            HandleHorizontalWiggle(stroke.EndedAt);
            return;
        }

        // While idle a stroke only feeds wiggle detection: a horizontal stroke may pair with an
        // earlier opposite one, anything else is shown as a diagnostic.
        if (state == ControlState.Idle)
        {
            ResetLiveGesture();
            if (gesture.Kind == GestureKind.HorizontalStroke && TryConvertOppositeHorizontalStrokeToWiggle(stroke, gesture))
            {
                return;
            }

            ShowDiagnosticStroke("IDLE", stroke, gesture);
            return;
        }

        ResetLiveGesture();
        TouchArmedActivity();

        // Horizontal strokes scrub; vertical bounces and vertical strokes both adjust volume; each
        // needs the action lock first.
        switch (gesture.Kind)
        {
            case GestureKind.HorizontalStroke:
                if (!TryEnterAction(ActiveAction.Scrub, gesture.Strength))
                {
                    addHistory($"ignored scrub during {lockedAction} lock");
                    return;
                }
                QueueScrub(gesture);
                break;
            case GestureKind.VerticalBounce:
                if (!TryEnterAction(ActiveAction.Volume, gesture.Strength))
                {
                    addHistory($"ignored volume during {lockedAction} lock");
                    return;
                }
                HandleVolumeStroke(gesture);
                break;
            case GestureKind.VerticalStroke:
                if (!TryEnterAction(ActiveAction.Volume, gesture.Strength))
                {
                    addHistory($"ignored volume during {lockedAction} lock");
                    return;
                }
                HandleVolumeStroke(gesture);
                break;
        }
    }

    /// <summary>
    /// Trace: wiggle at 0 ms stores 0; wiggle at 500 ms toggles sticky and clears the store; wiggle
    /// at 900 ms starts a new pair. A single wiggle arms temporary mode from idle or refreshes the
    /// timeout when armed.
    /// </summary>
    private void HandleHorizontalWiggle(DateTimeOffset endedAt)
    {
        pendingHorizontalStrokeAt = null;
        pendingHorizontalStrokeSign = 0;
        var shouldToggleSticky = pendingWiggleAt is not null && endedAt - pendingWiggleAt.Value <= DoubleWiggleWindow;
        pendingWiggleAt = shouldToggleSticky ? null : endedAt;

        if (shouldToggleSticky)
        {
            // A double wiggle with sticky mode disabled leaves the state as the first wiggle set
            // it, usually temporary mode.
            if (!settings.Current.StickyModeEnabled)
            {
                ShowUnavailable(StateLabel(), "Sticky mode disabled");
                return;
            }

            ToggleStickyMode();
            return;
        }

        if (state == ControlState.Idle)
        {
            EnterTemporaryMode();
            return;
        }

        TouchArmedActivity();
        ShowArmedState();
    }

    /// <summary>
    /// Temporary mode ends once no gesture has refreshed the activity time for TimeoutSeconds.
    /// </summary>
    private void EnterTemporaryMode()
    {
        state = ControlState.ArmedTemporary;
        TouchArmedActivity();
        armTimer.Start();
        ShowArmedState();
    }

    /// <summary>
    /// From sticky mode this returns to idle; from temporary or idle it becomes sticky and stops
    /// the timeout timer.
    /// </summary>
    private void ToggleStickyMode()
    {
        if (state == ControlState.ArmedSticky)
        {
            ExitControlMode("IDLE", "sticky off");
            return;
        }

        state = ControlState.ArmedSticky;
        TouchArmedActivity();
        armTimer.Stop();
        ShowArmedState();
    }

    private void QueueScrub(GestureResult gesture)
    {
        QueueScrubDelta(gesture.NetDelta, gesture.Strength);
    }

    /// <summary>
    /// The direction lock is checked first; the raw delta then joins the pending total, and the HUD
    /// shows previewNetDelta when given, else netDelta.
    /// </summary>
    private void QueueScrubDelta(double netDelta, double strength, double? previewNetDelta = null)
    {
        // Only the sign of this value is used, to test the direction lock.
        var seconds = ScrubDirectionMultiplier * netDelta;
        if (!TryEnterScrubDirection(seconds, strength))
        {
            addHistory("ignored opposite scrub");
            return;
        }

        pendingScrubNetDelta += netDelta;
        ShowScrubPreview(previewNetDelta ?? netDelta);
        addHistory($"scrub input H {netDelta:0}");
        if (!isScrubWorkerRunning)
        {
            // The worker sets its running flag before its first await, so a second call right
            // after this one does not start another worker.
            _ = ProcessScrubQueueAsync();
        }
    }

    /// <summary>
    /// Example with ScrubSpeed 1 and delta 240: 2^1.65 ≈ 3.14, times 3 is 9.41, sign flipped and
    /// rounded to -9 s; 9 is under 82% of 75, so the scale stays 75.
    /// </summary>
    private void ShowScrubPreview(double netDelta)
    {
        var seconds = RoundLiveScrubSeconds(ScrubDirectionMultiplier * ScaledScrubPreviewValue(
            netDelta,
            ScrubPreviewSecondsPerWheelDeltaUnit * settings.Current.ScrubSpeed));
        var scaleSeconds = ScrubScaleFor(
            seconds,
            MinimumScrubPreviewScaleSeconds);
        ShowScrub(seconds, scaleSeconds: scaleSeconds, resetProgress: true);
    }

    /// <summary>
    /// Each pass waits 70 ms, takes the whole pending total and zeroes it before seeking, so deltas
    /// added during the wait or the call go into the next pass; the loop ends once less than 0.05
    /// remains.
    /// </summary>
    private async Task ProcessScrubQueueAsync()
    {
        isScrubWorkerRunning = true;
        try
        {
            while (Math.Abs(pendingScrubNetDelta) >= 0.05)
            {
                await Task.Delay(LiveScrubCoalesceDelay);
                var netDelta = pendingScrubNetDelta;
                pendingScrubNetDelta = 0;
                var result = await controls.ScrubByGestureAsync(netDelta, settings.Current.ScrubSpeed, mediaSessionPreference());
                if (!result.Success)
                {
                    ShowUnavailable("SCRUB", result.Message);
                    addHistory($"scrub failed: {result.Message}");
                    // The failed delta was already taken, so the loop goes on only if new input
                    // arrived meanwhile.
                    continue;
                }

                // The HUD shows the delta the control layer reports as applied, with its maximum
                // delta as the bar scale.
                var seconds = result.Delta.TotalSeconds;
                ShowScrub(
                    seconds,
                    result.Position is { } position ? FormatTime(position) : null,
                    result.MaxDelta?.TotalSeconds);
                var reported = result.ReportedPosition is { } reportedPosition ? $" reported {FormatTime(reportedPosition)}" : string.Empty;
                var target = result.Position is { } targetPosition ? $" target {FormatTime(targetPosition)}" : string.Empty;
                var duration = result.Duration is { } sessionDuration ? $" duration {FormatTime(sessionDuration)}" : string.Empty;
                var maxDelta = result.MaxDelta is { } maxScrub ? $" max {FormatTime(maxScrub)}" : string.Empty;
                var source = string.IsNullOrWhiteSpace(result.SessionSource) ? string.Empty : $" source {result.SessionSource}";
                var title = string.IsNullOrWhiteSpace(result.MediaTitle) ? string.Empty : $" title \"{Truncate(result.MediaTitle, 36)}\"";
                addHistory($"scrub {FormatSigned(seconds, "0.0", "s")}{target}{reported}{duration}{maxDelta}{source}{title}");
            }
        }
        catch (Exception ex)
        {
            ShowUnavailable("SCRUB", ex.Message);
            addHistory($"scrub exception: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            isScrubWorkerRunning = false;
        }
    }
    /// <summary>
    /// Ignored when brightness is disabled; otherwise it needs the brightness lock, at a strength
    /// of the raw delta's magnitude.
    /// </summary>
    public void OnPinchBrightness(double delta)
    {
        if (!settings.Current.BrightnessEnabled)
        {
            addHistory("brightness disabled");
            return;
        }

        if (!TryEnterAction(ActiveAction.Brightness, Math.Abs(delta)))
        {
            addHistory($"ignored brightness during {lockedAction} lock");
            return;
        }

        // Example: delta 120 gives 4%, delta 240 gives 2.30 × 4 ≈ 9.2%; the 24% cap is reached
        // near a delta of 534.
        var percentDelta = ScaledGestureValue(
            delta,
            PinchBrightnessPerWheelDeltaUnit,
            PinchBrightnessMaxStep);
        pendingBrightnessPercent += percentDelta;
        // The pending percent becomes an absolute target here only if a baseline is known;
        // otherwise the worker reads one first.
        TryUpdateDesiredBrightnessTarget();
        ShowBrightnessPending();
        addHistory(desiredBrightnessTarget is null
            ? "brightness input pending baseline"
            : $"brightness target {desiredBrightnessTarget}%");

        if (!isBrightnessWorkerRunning)
        {
            _ = ProcessBrightnessQueueAsync();
        }
    }

    /// <summary>
    /// Runs while a target or at least 0.1% of pending input exists; without a target it first
    /// reads the current brightness as a baseline, then sends the target.
    /// </summary>
    private async Task ProcessBrightnessQueueAsync()
    {
        isBrightnessWorkerRunning = true;
        try
        {
            while (desiredBrightnessTarget is not null || Math.Abs(pendingBrightnessPercent) >= 0.1)
            {
                if (desiredBrightnessTarget is null)
                {
                    var current = await controls.GetBrightnessAsync();
                    if (!current.Success)
                    {
                        ShowUnavailable("BRIGHTNESS", current.Message);
                        addHistory($"brightness failed: {current.Message}");
                        // A failed read discards the pending input, so with no target the loop
                        // ends.
                        pendingBrightnessPercent = 0;
                        continue;
                    }

                    lastBrightness = current.Brightness;
                    TryUpdateDesiredBrightnessTarget();
                    ShowBrightnessPending();
                }

                if (desiredBrightnessTarget is { } targetBrightness)
                {
                    var result = await controls.SetBrightnessAsync(targetBrightness);
                    if (!result.Success)
                    {
                        ShowUnavailable("BRIGHTNESS", result.Message);
                        addHistory($"brightness failed: {result.Message}");
                        // The target is cleared only if no newer one arrived during the call; a
                        // newer one is sent on the next pass.
                        if (desiredBrightnessTarget == targetBrightness)
                        {
                            desiredBrightnessTarget = null;
                        }
                    }
                    else
                    {
                        lastBrightness = result.Brightness;
                        if (desiredBrightnessTarget == targetBrightness)
                        {
                            desiredBrightnessTarget = null;
                        }

                        // The HUD already shows the requested value, so it is replaced only when
                        // the device settled on a different one and nothing newer is waiting.
                        if (desiredBrightnessTarget is null && result.Brightness != targetBrightness)
                        {
                            ShowBrightness(result.Brightness);
                        }

                        addHistory($"brightness {result.Brightness}% via pinch");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ShowUnavailable("BRIGHTNESS", ex.Message);
            addHistory($"brightness exception: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            isBrightnessWorkerRunning = false;
        }
    }
    private void HandleVolumeStroke(GestureResult gesture)
    {
        HandleVolumeDelta(gesture.NetDelta);
    }

    /// <summary>
    /// One notch (120) is 0.02 of volume, capped at 0.35, with the sign flipped. Example: base 0.50
    /// and delta -240 give +0.046, so the target 0.546 rounds to 0.54.
    /// </summary>
    private void HandleVolumeDelta(double netDelta)
    {
        var delta = -ScaledGestureValue(netDelta, 0.02, 0.35);
        // The base is the newest target still waiting, then the last known level, then what the
        // control layer reports.
        var currentVolume = desiredVolumeTarget ?? lastVolume ?? controls.CurrentVolume;
        if (currentVolume is null)
        {
            // With no known level the change is applied relative to the current volume, at once
            // rather than through the worker.
            var result = controls.AdjustVolumeBy(delta);
            if (!result.Success)
            {
                ShowUnavailable("VOLUME", result.Message);
                addHistory($"volume failed: {result.Message}");
                return;
            }

            // A negative volume means the change was made but no level came back, so the HUD shows
            // a direction-only fallback.
            if (result.Volume < 0)
            {
                ShowVolumeFallback(delta, result.Message);
                addHistory(result.Message);
                return;
            }

            lastVolume = result.Volume;
            ShowVolume(result.Volume);
            addHistory($"volume {result.Volume:P0}");
            return;
        }

        desiredVolumeTarget = RoundVolumeLevel(currentVolume.Value + delta);
        ShowVolumePercent(RoundedVolumePercent(desiredVolumeTarget.Value));
        addHistory($"volume target {desiredVolumeTarget.Value:P0}");

        if (!isVolumeWorkerRunning)
        {
            _ = ProcessVolumeQueueAsync();
        }
    }

    /// <summary>
    /// Decides once per stroke, from the running totals, whether it is a scrub or a volume gesture,
    /// then passes the matching axis of each event on.
    /// </summary>
    private void TryHandleLiveArmedInput(WheelInput input)
    {
        if (state == ControlState.Idle)
        {
            return;
        }

        if (input.HorizontalDelta == 0 && input.VerticalDelta == 0)
        {
            return;
        }

        liveHorizontalDelta += input.HorizontalDelta;
        liveVerticalDelta += input.VerticalDelta;
        var horizontalStrength = Math.Abs(liveHorizontalDelta);
        var verticalStrength = Math.Abs(liveVerticalDelta);

        if (liveAction == ActiveAction.None)
        {
            // The threshold is 14 to 56 as Sensitivity is clamped to 0.5..2. Example at
            // Sensitivity 1: H 30 and V 10 give 30 ≥ 28 and 30 ≥ 21, so scrub starts.
            var minDelta = LiveGestureMinimumDelta / Math.Clamp(settings.Current.Sensitivity, 0.5, 2.0);
            if (horizontalStrength >= minDelta && horizontalStrength >= verticalStrength * LiveGestureDominanceRatio)
            {
                if (!TryEnterAction(ActiveAction.Scrub, horizontalStrength))
                {
                    // Refused by the lock, the totals keep growing and later events try again.
                    return;
                }

                liveAction = ActiveAction.Scrub;
                // Seeded with the total before this event, because HandleLiveScrubDelta adds this
                // event's delta next.
                liveScrubPreviewNetDelta = liveHorizontalDelta - input.HorizontalDelta;
                liveScrubTargetSeconds = 0;
                liveScrubAppliedSeconds = 0;
                liveScrubScaleSeconds = MinimumScrubPreviewScaleSeconds;
                resetNextLiveScrubHud = true;
                lastLiveScrubPosition = null;
                showLiveScrubPositionWhenSettled = false;
                liveHandledCurrentStroke = true;
                TouchArmedActivity();
                addHistory("live scrub started");
            }
            else if (verticalStrength >= minDelta && verticalStrength >= horizontalStrength * LiveGestureDominanceRatio)
            {
                if (!TryEnterAction(ActiveAction.Volume, verticalStrength))
                {
                    return;
                }

                liveAction = ActiveAction.Volume;
                // The base is read once, so later events set absolute targets from it rather than
                // stepping from the previous target.
                liveVolumeBase = desiredVolumeTarget ?? lastVolume ?? controls.CurrentVolume;
                liveHandledCurrentStroke = true;
                TouchArmedActivity();
                addHistory("live volume started");
            }
            else
            {
                return;
            }
        }

        // Only the chosen axis is forwarded, though both totals keep accumulating.
        switch (liveAction)
        {
            case ActiveAction.Scrub:
                if (input.HorizontalDelta != 0)
                {
                    HandleLiveScrubDelta(input.HorizontalDelta);
                }
                break;
            case ActiveAction.Volume:
                if (input.VerticalDelta != 0)
                {
                    HandleLiveVolumeDelta();
                }
                break;
        }
    }

    /// <summary>
    /// The target is recomputed from the whole running total each time, so moving back lowers it;
    /// only the first event of a live scrub resets the HUD progress bar.
    /// </summary>
    private void HandleLiveScrubDelta(double delta)
    {
        liveScrubPreviewNetDelta += delta;
        liveScrubTargetSeconds = RoundLiveScrubSeconds(ScrubDirectionMultiplier * ScaledScrubPreviewValue(
            liveScrubPreviewNetDelta,
            ScrubPreviewSecondsPerWheelDeltaUnit * settings.Current.ScrubSpeed));
        liveScrubScaleSeconds = ScrubScaleFor(liveScrubTargetSeconds, liveScrubScaleSeconds);
        ShowScrub(liveScrubTargetSeconds, resetProgress: resetNextLiveScrubHud, scaleSeconds: liveScrubScaleSeconds);
        resetNextLiveScrubHud = false;
        addHistory($"live scrub target {FormatSigned(liveScrubTargetSeconds, "0", "s")}");

        if (!isLiveScrubWorkerRunning)
        {
            _ = ProcessLiveScrubQueueAsync();
        }
    }

    /// <summary>
    /// Seeks by the gap between target and applied seconds after a 70 ms wait, stopping once it is
    /// below half a second; display values are copied before the call because the gesture may move
    /// meanwhile.
    /// </summary>
    private async Task ProcessLiveScrubQueueAsync()
    {
        isLiveScrubWorkerRunning = true;
        try
        {
            while (Math.Abs(liveScrubTargetSeconds - liveScrubAppliedSeconds) >= 0.5)
            {
                await Task.Delay(LiveScrubCoalesceDelay);
                var seconds = liveScrubTargetSeconds - liveScrubAppliedSeconds;
                // The target may have moved back during the wait, closing the gap.
                if (Math.Abs(seconds) < 0.5)
                {
                    continue;
                }

                var displaySeconds = liveScrubTargetSeconds;
                var displayScaleSeconds = liveScrubScaleSeconds;
                var generation = liveScrubGeneration;
                var result = await controls.ScrubByAsync(TimeSpan.FromSeconds(seconds), mediaSessionPreference());
                if (!result.Success)
                {
                    ShowUnavailable("SCRUB", result.Message);
                    addHistory($"scrub failed: {result.Message}");
                    // A failed seek ends the worker; the next live delta starts a new one.
                    return;
                }

                // A stroke that ended during the seek has zeroed the totals, so its seek is not
                // counted against the next ones.
                if (generation == liveScrubGeneration)
                {
                    liveScrubAppliedSeconds += seconds;
                }

                // Kept so that OnStrokeCompleted can show where playback ended.
                lastLiveScrubPosition = result.Position;
                var showPosition = showLiveScrubPositionWhenSettled && result.Position is not null
                    ? FormatTime(result.Position.Value)
                    : null;
                showLiveScrubPositionWhenSettled = false;
                ShowScrub(
                    displaySeconds,
                    status: showPosition,
                    scaleSeconds: displayScaleSeconds);
                addHistory($"live scrub applied {FormatSigned(seconds, "0", "s")} target {FormatSigned(displaySeconds, "0", "s")}");
            }
        }
        catch (Exception ex)
        {
            ShowUnavailable("SCRUB", ex.Message);
            addHistory($"scrub exception: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            isLiveScrubWorkerRunning = false;
        }
    }

    private void HandleLiveVolumeDelta()
    {
        if (liveVolumeBase is null)
        {
            // No base level to work from, so this falls back to the relative path with the part of
            // the running total not yet passed to it.
            HandleVolumeDelta(liveVerticalDelta - liveVolumeFallbackDelta);
            liveVolumeFallbackDelta = liveVerticalDelta;
            return;
        }

        // The whole running total is scaled at once; with exponent 1.2 this is more than the sum
        // of scaled parts, e.g. 2^1.2 ≈ 2.30 against 1 + 1.
        var delta = -ScaledGestureValue(liveVerticalDelta, 0.02, 0.35);
        desiredVolumeTarget = RoundVolumeLevel(liveVolumeBase.Value + delta);
        ShowVolumePercent(RoundedVolumePercent(desiredVolumeTarget.Value));
        addHistory($"volume target {desiredVolumeTarget.Value:P0}");

        if (!isVolumeWorkerRunning)
        {
            _ = ProcessVolumeQueueAsync();
        }
    }

    /// <summary>
    /// Sends the newest target without delay and loops again if a newer one replaced it during the
    /// call; a failure drops the target and ends the loop.
    /// </summary>
    private async Task ProcessVolumeQueueAsync()
    {
        isVolumeWorkerRunning = true;
        try
        {
            while (desiredVolumeTarget is not null)
            {
                var target = desiredVolumeTarget.Value;
                var result = await controls.SetVolumeAsync(target);
                if (!result.Success)
                {
                    ShowUnavailable("VOLUME", result.Message);
                    addHistory($"volume failed: {result.Message}");
                    desiredVolumeTarget = null;
                    continue;
                }

                // A negative volume means no level came back, so the last known level is kept.
                if (result.Volume >= 0)
                {
                    lastVolume = result.Volume;
                }

                if (desiredVolumeTarget == target)
                {
                    desiredVolumeTarget = null;
                }

                // Shown only when the device's level differs from the request by 0.1% or more and
                // nothing newer is waiting, since the HUD already shows the target.
                if (result.Volume >= 0 && desiredVolumeTarget is null && Math.Abs(result.Volume - target) >= 0.001)
                {
                    ShowVolume(result.Volume);
                }

                addHistory(result.Volume >= 0 ? $"volume {result.Volume:P0}" : result.Message);
            }
        }
        catch (Exception ex)
        {
            ShowUnavailable("VOLUME", ex.Message);
            addHistory($"volume exception: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            isVolumeWorkerRunning = false;
        }
    }

    private void ShowArmedState()
    {
        var sticky = state == ControlState.ArmedSticky;
        showHud(new HudState(sticky ? HudKind.Sticky : HudKind.Armed, sticky ? "STICKY" : "ARMED", "ready", Secondary: "horizontal scrub, vertical volume, pinch brightness"));
    }

    /// <summary>
    /// Seconds drive both the signed text and the HUD bar; scaleSeconds sets the bar's full range.
    /// </summary>
    private void ShowScrub(
        double seconds,
        string? status = null,
        double? scaleSeconds = null,
        bool resetProgress = false)
    {
        showHud(new HudState(
            HudKind.Scrub,
            "SCRUB",
            FormatSigned(seconds, "0", "s"),
            Status: status,
            Seconds: seconds,
            ScaleSeconds: scaleSeconds,
            ResetProgress: resetProgress));
    }

    private void ShowScrubPending()
    {
        showHud(new HudState(HudKind.Scrub, "SCRUB", Seconds: 0));
    }

    private void ShowVolume(double volume)
    {
        ShowVolumePercent(RoundedVolumePercent(volume));
    }

    /// <summary>
    /// Formatted with the invariant culture so the value text does not depend on the user's locale.
    /// </summary>
    private void ShowVolumePercent(double percent)
    {
        showHud(new HudState(HudKind.Volume, "VOLUME", percent.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%", Secondary: "up / down", Scale: percent));
    }

    /// <summary>
    /// Bar strength is the change in 2% steps, clamped to 1..18 with the sign of delta: 0.046 gives
    /// 2.3, 0.35 gives 17.5, zero gives 0.
    /// </summary>
    private void ShowVolumeFallback(double delta, string message)
    {
        var direction = Math.Sign(delta);
        var strength = direction * Math.Clamp(Math.Abs(delta) / 0.02, 1.0, 18.0);
        showHud(new HudState(HudKind.Volume, "VOLUME", message, Secondary: "up / down", FallbackStrength: strength));
    }

    /// <summary>
    /// The reported brightness is rounded to an even percent before display.
    /// </summary>
    private void ShowBrightness(int brightness)
    {
        var displayedBrightness = RoundBrightnessTarget(brightness);
        showHud(new HudState(HudKind.Brightness, "BRIGHTNESS", $"{displayedBrightness}%", Secondary: "pinch / spread", Scale: displayedBrightness));
    }

    private void ShowBrightnessPending()
    {
        if (desiredBrightnessTarget is null)
        {
            showHud(new HudState(HudKind.Brightness, "BRIGHTNESS", "pending", Secondary: "pinch / spread"));
            return;
        }

        var displayedBrightness = desiredBrightnessTarget.Value;
        showHud(new HudState(HudKind.Brightness, "BRIGHTNESS", displayedBrightness.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%", Secondary: "pinch / spread", Scale: displayedBrightness));
    }

    /// <summary>
    /// The baseline is the pending target, then the last brightness read, then the control layer's
    /// cached value; with none the pending input stays for later. Example: 9.2% on base 50 gives
    /// step 10 and target 60.
    /// </summary>
    private void TryUpdateDesiredBrightnessTarget()
    {
        if (Math.Abs(pendingBrightnessPercent) < 0.1)
        {
            return;
        }

        var current = desiredBrightnessTarget ?? lastBrightness ?? controls.CachedBrightness;
        if (current is null)
        {
            return;
        }

        var roundedStep = RoundBrightnessStep(pendingBrightnessPercent);
        pendingBrightnessPercent = 0;
        if (roundedStep == 0)
        {
            return;
        }

        desiredBrightnessTarget = RoundBrightnessTarget(current.Value + roundedStep);
    }

    /// <summary>
    /// Warning shown for 3 seconds, with the message mapped by FriendlyControlError.
    /// </summary>
    private void ShowUnavailable(string title, string message)
    {
        showHud(new HudState(
            HudKind.Unavailable,
            title,
            FriendlyControlError(message),
            Duration: BriefOverlayDuration,
            Severity: HudSeverity.Warning));
    }

    private void ShowDiagnostic(string title, string message)
    {
        showHud(new HudState(
            HudKind.Diagnostic,
            title,
            message,
            Duration: DiagnosticOverlayDuration,
            IsDiagnostic: true));
    }

    /// <summary>
    /// Reads TimeoutSeconds on every tick, so a settings change takes effect on the next check.
    /// </summary>
    private void ExitTemporaryModeIfIdle()
    {
        if (state != ControlState.ArmedTemporary)
        {
            return;
        }

        if (DateTimeOffset.UtcNow - lastArmedActivityAt < TimeSpan.FromSeconds(settings.Current.TimeoutSeconds))
        {
            return;
        }

        ExitControlMode("IDLE", "released");
    }

    /// <summary>
    /// Returns to idle, drops all pending state and locks, and shows an Idle HUD when primary is
    /// "IDLE" in any case, otherwise an Unavailable one.
    /// </summary>
    private void ExitControlMode(string primary, string secondary)
    {
        state = ControlState.Idle;
        pendingWiggleAt = null;
        pendingHorizontalStrokeAt = null;
        pendingHorizontalStrokeSign = 0;
        ClearActionLock();
        armTimer.Stop();
        showHud(new HudState(
            primary.Equals("IDLE", StringComparison.OrdinalIgnoreCase) ? HudKind.Idle : HudKind.Unavailable,
            primary,
            secondary,
            Duration: BriefOverlayDuration));
    }

    /// <summary>
    /// Example: +200 at 0 ms then -180 at 400 ms form a wiggle. Each stroke is stored as the new
    /// candidate; HandleHorizontalWiggle then clears it so a third stroke cannot reuse the pair.
    /// </summary>
    private bool TryConvertOppositeHorizontalStrokeToWiggle(WheelStroke stroke, GestureResult gesture)
    {
        var sign = Math.Sign(gesture.NetDelta);
        var isOpposite = sign != 0
            && pendingHorizontalStrokeAt is not null
            && stroke.EndedAt - pendingHorizontalStrokeAt.Value <= OppositeHorizontalStrokeWindow
            && sign != pendingHorizontalStrokeSign;

        pendingHorizontalStrokeAt = stroke.EndedAt;
        pendingHorizontalStrokeSign = sign;

        if (!isOpposite)
        {
            ShowDiagnostic(DiagnosticTitle("H STROKE"), StrokeSummary(stroke, gesture));
            return false;
        }

        HandleHorizontalWiggle(stroke.EndedAt);
        return true;
    }

    private void ShowDiagnosticStroke(string primary, WheelStroke stroke, GestureResult gesture)
    {
        ShowDiagnostic(DiagnosticTitle(primary), StrokeSummary(stroke, gesture));
    }

    /// <summary>
    /// The counter grows on every call, numbering diagnostics in order.
    /// </summary>
    private string DiagnosticTitle(string primary)
    {
        diagnosticStrokeCount++;
        return $"{primary} #{diagnosticStrokeCount}";
    }

    /// <summary>
    /// Shows net and absolute totals per axis as whole numbers.
    /// </summary>
    private static string StrokeSummary(WheelStroke stroke, GestureResult gesture)
    {
        var kind = gesture.Kind == GestureKind.None ? "none" : gesture.Kind.ToString();
        return $"H {stroke.TotalHorizontalDelta:0}/{stroke.AbsoluteHorizontalDelta:0} V {stroke.TotalVerticalDelta:0}/{stroke.AbsoluteVerticalDelta:0} {kind}";
    }

    private void TouchArmedActivity()
    {
        lastArmedActivityAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Granted when no lock holds or it expired, when the same action returns, or when a rival is
    /// at least 1.8 times the locked strength. Example: volume locked at 100 refuses scrub at 150
    /// but yields at 180.
    /// </summary>
    private bool TryEnterAction(ActiveAction action, double strength)
    {
        var now = DateTimeOffset.UtcNow;
        if (lockedAction == ActiveAction.None || now > lockedActionUntil)
        {
            LockAction(action, strength, now);
            return true;
        }

        if (lockedAction == action)
        {
            LockAction(action, strength, now, refreshStrength: true);
            return true;
        }

        if (strength >= lockedActionStrength * ActionSwitchStrengthMultiplier)
        {
            addHistory($"{lockedAction} lock overridden by {action}");
            LockAction(action, strength, now);
            return true;
        }

        return false;
    }

    private void LockAction(ActiveAction action, double strength, DateTimeOffset now, bool refreshStrength = false)
    {
        lockedAction = action;
        // A refresh lets the stored strength decay to no less than 60% of itself: locked 100
        // refreshed with 40 keeps 60.
        lockedActionStrength = refreshStrength ? Math.Max(strength, lockedActionStrength * 0.6) : strength;
        lockedActionUntil = now.Add(ActionLockDuration);
    }

    /// <summary>
    /// Also drops every queued value and live state, so each worker finds nothing left at its next
    /// check and stops; calls already in flight still finish.
    /// </summary>
    private void ClearActionLock()
    {
        lockedAction = ActiveAction.None;
        lockedActionUntil = DateTimeOffset.MinValue;
        lockedActionStrength = 0;
        pendingScrubNetDelta = 0;
        pendingBrightnessPercent = 0;
        desiredBrightnessTarget = null;
        desiredVolumeTarget = null;
        ResetLiveGesture();
        lockedScrubDirection = 0;
        lockedScrubDirectionUntil = DateTimeOffset.MinValue;
        lockedScrubDirectionStrength = 0;
    }

    /// <summary>
    /// Zeroes the live totals, so the live worker's gap is 0 and its loop ends; the generation bump
    /// marks a seek in flight as stale.
    /// </summary>
    private void ResetLiveGesture()
    {
        liveHorizontalDelta = 0;
        liveVerticalDelta = 0;
        liveScrubPreviewNetDelta = 0;
        liveScrubTargetSeconds = 0;
        liveScrubAppliedSeconds = 0;
        liveScrubScaleSeconds = MinimumScrubPreviewScaleSeconds;
        resetNextLiveScrubHud = false;
        lastLiveScrubPosition = null;
        liveVolumeBase = null;
        liveVolumeFallbackDelta = 0;
        liveScrubGeneration++;
        liveAction = ActiveAction.None;
        liveHandledCurrentStroke = false;
    }

    /// <summary>
    /// A zero direction is refused; an opposite direction needs 3.2 times the locked strength and
    /// discards delta queued the old way.
    /// </summary>
    private bool TryEnterScrubDirection(double seconds, double strength)
    {
        var direction = Math.Sign(seconds);
        if (direction == 0)
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        if (lockedScrubDirection == 0 || now > lockedScrubDirectionUntil)
        {
            LockScrubDirection(direction, strength, now);
            return true;
        }

        if (lockedScrubDirection == direction)
        {
            LockScrubDirection(direction, strength, now, refreshStrength: true);
            return true;
        }

        if (strength >= lockedScrubDirectionStrength * ScrubDirectionSwitchStrengthMultiplier)
        {
            addHistory("scrub direction overridden");
            pendingScrubNetDelta = 0;
            LockScrubDirection(direction, strength, now);
            return true;
        }

        return false;
    }

    private void LockScrubDirection(int direction, double strength, DateTimeOffset now, bool refreshStrength = false)
    {
        lockedScrubDirection = direction;
        // Same refresh rule as the action lock, with a 65% floor.
        lockedScrubDirectionStrength = refreshStrength ? Math.Max(strength, lockedScrubDirectionStrength * 0.65) : strength;
        lockedScrubDirectionUntil = now.Add(ScrubDirectionLockDuration);
    }

    private string StateLabel()
    {
        return state == ControlState.ArmedSticky ? "STICKY" : "ARMED";
    }

    /// <summary>
    /// Zero and negative zero get "+", so with format "0.0" and suffix "s", -9.41 gives "-9.4s".
    /// </summary>
    private static string FormatSigned(double value, string format, string suffix)
    {
        var number = Math.Abs(value).ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        return (value >= 0 ? "+" : "-") + number + suffix;
    }

    /// <summary>
    /// Rounds to an even step of at least 2: 9.2% gives 10, 0.5% gives 2.
    /// </summary>
    private static int RoundBrightnessStep(double percent)
    {
        var direction = Math.Sign(percent);
        if (direction == 0)
        {
            return 0;
        }

        var magnitude = Math.Max(2, (int)Math.Round(Math.Abs(percent) / 2.0) * 2);
        return direction * magnitude;
    }

    /// <summary>
    /// Math.Round rounds halves to even here, so 51 gives 52 and 53 also gives 52; the result is
    /// clamped to 0..100.
    /// </summary>
    private static int RoundBrightnessTarget(int brightness)
    {
        return Math.Clamp((int)Math.Round(brightness / 2.0) * 2, 0, 100);
    }

    private static double RoundNicePercent(double percent, int step)
    {
        return Math.Clamp(Math.Round(percent / step) * step, 0, 100);
    }

    private static double RoundedVolumePercent(double volume)
    {
        // Volume in 0..1 becomes a percent rounded to an even number.
        return RoundNicePercent(Math.Clamp(volume, 0, 1) * 100, 2);
    }

    private static double RoundVolumeLevel(double volume)
    {
        // Snaps to 0.02 steps within 0..1, matching the 2% HUD steps.
        return Math.Clamp(Math.Round(volume / 0.02) * 0.02, 0, 1);
    }

    /// <summary>
    /// Unlike ScaledGestureValue this uses exponent 1.65 and has no cap.
    /// </summary>
    private static double ScaledScrubPreviewValue(double netDelta, double perWheelDeltaUnit)
    {
        var direction = Math.Sign(netDelta);
        if (direction == 0)
        {
            return 0;
        }

        var magnitude = Math.Pow(Math.Abs(netDelta) / WheelDeltaUnit, 1.65);
        return direction * magnitude * perWheelDeltaUnit;
    }

    private static double RoundLiveScrubSeconds(double seconds)
    {
        var absolute = Math.Abs(seconds);
        // Under half a second counts as zero, so small jitter shows +0s and starts no seek.
        if (absolute < 0.5)
        {
            return 0;
        }

        return Math.Sign(seconds) * Math.Round(absolute);
    }

    /// <summary>
    /// The scale stays while the value is within 82% of it; otherwise it becomes the value rounded
    /// up to a multiple of 30, at least 75. Example: scale 75 and 62 s gives 90.
    /// </summary>
    private static double ScrubScaleFor(double seconds, double currentScale)
    {
        var absolute = Math.Abs(seconds);
        if (absolute <= currentScale * 0.82)
        {
            return currentScale;
        }

        return Math.Max(MinimumScrubPreviewScaleSeconds, Math.Ceiling(absolute / 30.0) * 30.0);
    }

    /// <summary>
    /// Signed notch count raised to 1.2, times the per-notch factor, clamped to ±maxMagnitude; zero
    /// delta gives zero.
    /// </summary>
    private static double ScaledGestureValue(double netDelta, double perWheelDeltaUnit, double maxMagnitude)
    {
        var direction = Math.Sign(netDelta);
        if (direction == 0)
        {
            return 0;
        }

        var magnitude = Math.Pow(Math.Abs(netDelta) / WheelDeltaUnit, ResponseExponent);
        return Math.Clamp(direction * magnitude * perWheelDeltaUnit, -maxMagnitude, maxMagnitude);
    }

    private static string FormatTime(TimeSpan value)
    {
        // 75 s gives "1:15"; 3725 s gives "1:02:05".
        return value.TotalHours >= 1
            ? value.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
            : value.ToString(@"m\:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Truncate(string value, int maxLength)
    {
        // Long values keep maxLength - 3 characters plus "...", so 36 allows 33.
        return value.Length <= maxLength ? value : value[..(maxLength - 3)] + "...";
    }

    private static string FriendlyControlError(string message)
    {
        // Checks run in order, so a message mentioning both seeking and volume maps to the seeking
        // text.
        if (message.Contains("no media session", StringComparison.OrdinalIgnoreCase)
            || message.Contains("timeline unavailable", StringComparison.OrdinalIgnoreCase)
            || message.Contains("seek rejected", StringComparison.OrdinalIgnoreCase))
        {
            return "Seeking unavailable";
        }

        if (message.Contains("brightness", StringComparison.OrdinalIgnoreCase)
            || message.Contains("WmiMonitor", StringComparison.OrdinalIgnoreCase)
            || message.Contains("CIM", StringComparison.OrdinalIgnoreCase))
        {
            return "Brightness unavailable";
        }

        if (message.Contains("volume", StringComparison.OrdinalIgnoreCase))
        {
            return "Volume unavailable";
        }

        // Unmatched messages longer than 44 characters keep 41 plus "...".
        return message.Length <= 44 ? message : message[..41] + "...";
    }

    /// <summary>
    /// None means no lock is held or no live action has been chosen.
    /// </summary>
    private enum ActiveAction
    {
        None,
        Scrub,
        Volume,
        Brightness
    }
}
