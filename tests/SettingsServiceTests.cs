/*
 * Checks that settings survive a round trip through the file, that Reset keeps the first-run
 * flags, and that an unreadable file falls back to the defaults.
 */
using EdgePad.Services;

namespace EdgePad.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// The file sits in its own folder, so Dispose can delete the whole directory.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), "edgepad-tests-" + Guid.NewGuid().ToString("N"), "settings.json");

    [Fact]
    public void SavedSettingsAreReadBackAndResetKeepsTheFirstRunFlags()
    {
        new SettingsService(path).Save(new AppSettings { Sensitivity = 1.5, StickyModeEnabled = false, HasShownFirstRunHelp = true, HasShownTrustDisclosure = true });

        // A new instance reads from disk, so these values must have been written by Save.
        var settings = new SettingsService(path);
        Assert.Equal(1.5, settings.Current.Sensitivity);
        Assert.False(settings.Current.StickyModeEnabled);

        // Reset brings back defaults such as sensitivity 1.0 and sticky mode on, but leaves both
        // first-run flags set.
        settings.Reset();
        var reset = new SettingsService(path).Current;
        Assert.Equal(1.0, reset.Sensitivity);
        Assert.True(reset.StickyModeEnabled);
        Assert.True(reset.HasShownFirstRunHelp);
        Assert.True(reset.HasShownTrustDisclosure);
    }

    [Fact]
    public void UnreadableFileGivesTheDefaults()
    {
        // The folder has to exist before the broken file can be written into it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ not json");

        // 3.0 is the default timeout that applies when the JSON can't be parsed.
        Assert.Equal(3.0, new SettingsService(path).Current.TimeoutSeconds);
    }

    public void Dispose()
    {
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
