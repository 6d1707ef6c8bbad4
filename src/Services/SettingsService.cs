using System.IO;
using System.Text.Json;

namespace EdgePad.Services;

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string path;

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public SettingsService(string path)
    {
        this.path = path;
        try
        {
            Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
        }
        catch
        {
            Current = new AppSettings();
        }
    }

    public AppSettings Current { get; private set; }

    public void Save(AppSettings settings)
    {
        Current = settings.Clone();
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(Current, JsonOptions));
    }

    /// <summary>
    /// Saves the defaults but keeps the first-run flags, which no settings control holds.
    /// </summary>
    public void Reset()
    {
        Save(new AppSettings
        {
            HasShownFirstRunHelp = Current.HasShownFirstRunHelp,
            HasShownTrustDisclosure = Current.HasShownTrustDisclosure
        });
    }
}
