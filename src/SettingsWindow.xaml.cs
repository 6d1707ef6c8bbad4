/*
 * Code-behind for the settings dialog, which shows the values from SettingsService in sliders and
 * check boxes. Each user change, once loading has finished, saves a complete new AppSettings built
 * from the controls and updates the run-at-login registration to match. The calibration area
 * mirrors CalibrationService, redrawing on its StateChanged event and copying an accepted
 * recommendation into the sliders. Diagnostics come from the main window and are copied to the
 * clipboard, raw ones only after a confirmation.
 */
using System.Windows;
using EdgePad.Services;

namespace EdgePad;

public partial class SettingsWindow : Window
{
    private readonly SettingsService settingsService;
    private readonly CalibrationService calibrationService;
    /// <summary>
    /// True while LoadSettings assigns control values, so SettingChanged skips saving during those
    /// assignments and saves only once the user changes something.
    /// </summary>
    private bool isLoading = true;

    public SettingsWindow(SettingsService settingsService, CalibrationService calibrationService)
    {
        this.settingsService = settingsService;
        this.calibrationService = calibrationService;
        InitializeComponent();
        this.calibrationService.StateChanged += CalibrationChanged;
        // Unsubscribing on close leaves the shared service without a handler pointing at the
        // closed window.
        Closed += (_, _) => this.calibrationService.StateChanged -= CalibrationChanged;
        LoadSettings();
        UpdateCalibration();
    }

    private void LoadSettings()
    {
        // Set again here because LoadSettings also runs after Reset, not only at construction.
        isLoading = true;
        var settings = settingsService.Current;
        SensitivitySlider.Value = settings.Sensitivity;
        TimeoutSlider.Value = settings.TimeoutSeconds;
        ScrubSpeedSlider.Value = settings.ScrubSpeed;
        StickyModeEnabledCheckBox.IsChecked = settings.StickyModeEnabled;
        ShowGestureHintsCheckBox.IsChecked = settings.ShowGestureHints;
        RunAtLoginCheckBox.IsChecked = settings.RunAtLogin;
        isLoading = false;
        UpdateLabels();
    }

    private void SettingChanged(object sender, RoutedEventArgs e)
    {
        if (isLoading)
        {
            return;
        }

        UpdateLabels();
        var runAtLogin = RunAtLoginCheckBox.IsChecked == true;
        // BrightnessEnabled is always written as true, and the two one-time flags are copied from
        // the current settings so saving from this window does not clear them.
        settingsService.Save(new AppSettings
        {
            Sensitivity = SensitivitySlider.Value,
            TimeoutSeconds = TimeoutSlider.Value,
            ScrubSpeed = ScrubSpeedSlider.Value,
            BrightnessEnabled = true,
            StickyModeEnabled = StickyModeEnabledCheckBox.IsChecked == true,
            ShowGestureHints = ShowGestureHintsCheckBox.IsChecked == true,
            RunAtLogin = runAtLogin,
            HasShownFirstRunHelp = settingsService.Current.HasShownFirstRunHelp,
            HasShownTrustDisclosure = settingsService.Current.HasShownTrustDisclosure
        });
        // Runs after the save so the login registration follows the value that was just stored.
        StartupService.SetEnabled(runAtLogin);
    }

    private void ResetClicked(object sender, RoutedEventArgs e)
    {
        settingsService.Reset();
        // Login startup is turned off alongside the reset, and LoadSettings then reloads the
        // controls without saving them again.
        StartupService.SetEnabled(false);
        LoadSettings();
    }

    private void CloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void CopySafeDiagnosticsClicked(object sender, RoutedEventArgs e)
    {
        // Safe diagnostics are copied without a prompt because calibration notes are redacted in
        // this form.
        System.Windows.Forms.Clipboard.SetText(GetDiagnostics(includeSensitive: false));
    }

    private void CopyRawDiagnosticsClicked(object sender, RoutedEventArgs e)
    {
        var result = System.Windows.MessageBox.Show(
            "Raw diagnostics may include media titles, window titles, process names, and recent input event details. Only share them with people you trust.",
            "Copy raw diagnostics?",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (result == MessageBoxResult.OK)
        {
            System.Windows.Forms.Clipboard.SetText(GetDiagnostics(includeSensitive: true));
        }
    }

    /// <summary>
    /// Diagnostics are read from the application's main window; if it is not a MainWindow, a fixed
    /// message is copied instead.
    /// </summary>
    private static string GetDiagnostics(bool includeSensitive)
    {
        if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
        {
            return mainWindow.DiagnosticsText(includeSensitive);
        }

        return "EdgePad main window is not available.";
    }

    private void StartCalibrationClicked(object sender, RoutedEventArgs e)
    {
        calibrationService.Start();
        UpdateCalibration();
    }

    private void ApplyCalibrationClicked(object sender, RoutedEventArgs e)
    {
        if (calibrationService.Recommendation is not { } recommendation)
        {
            return;
        }

        // The recommended values are written into the sliders and then saved through
        // SettingChanged, so the applied values are stored together with the rest of the form.
        SensitivitySlider.Value = recommendation.Sensitivity;
        ScrubSpeedSlider.Value = recommendation.ScrubSpeed;
        SettingChanged(sender, e);
        UpdateCalibration();
    }

    private void TryCalibrationAgainClicked(object sender, RoutedEventArgs e)
    {
        // Start clears the earlier samples and recommendation, so trying again behaves exactly
        // like a first start.
        calibrationService.Start();
        UpdateCalibration();
    }

    private void CalibrationChanged(object? sender, EventArgs e)
    {
        // Invoke runs UpdateCalibration on the window's UI thread and waits for it to finish, so
        // the event can be raised from any thread.
        Dispatcher.Invoke(UpdateCalibration);
    }

    private void UpdateLabels()
    {
        // The labels may not exist yet when a handler fires during InitializeComponent, so
        // updating is skipped until they do.
        if (SensitivityValue is null || TimeoutValue is null || ScrubSpeedValue is null)
        {
            return;
        }

        SensitivityValue.Text = $"{SensitivitySlider.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}x";
        TimeoutValue.Text = $"{TimeoutSlider.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}s";
        ScrubSpeedValue.Text = $"{ScrubSpeedSlider.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}x";
    }

    private void UpdateCalibration()
    {
        if (CalibrationStatusText is null || CalibrationRecommendationText is null || CalibrationProgressText is null || StartCalibrationButton is null || ApplyCalibrationButton is null)
        {
            return;
        }

        CalibrationStatusText.Text = calibrationService.StatusText();
        CalibrationRecommendationText.Text = calibrationService.RecommendationText();
        // Shows stroke progress while running, then a hint to apply once a recommendation exists,
        // and an explanation otherwise.
        CalibrationProgressText.Text = calibrationService.IsRunning
            ? $"{calibrationService.ValidSampleCount}/{CalibrationService.RequiredValidSamples} accepted strokes"
            : calibrationService.Recommendation is null
                ? "Calibration records scrub strokes without changing media."
                : "Apply the recommendation to update sensitivity and scrub speed.";
        StartCalibrationButton.Content = calibrationService.IsRunning ? "Listening..." : "Start";
        StartCalibrationButton.IsEnabled = !calibrationService.IsRunning;
        ApplyCalibrationButton.IsEnabled = calibrationService.Recommendation is not null;
    }
}
