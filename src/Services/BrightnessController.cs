/*
 * Reads and sets the display brightness by starting Windows PowerShell with CIM queries against
 * the root/WMI monitor brightness classes, and parses the text it prints. The last known level is
 * cached under a lock: the constructor fills it in the background, successful reads and writes
 * update it, and any failure clears it so the next call queries again. The public methods return a
 * BrightnessResult instead of throwing, with the exception message when the command fails.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace EdgePad.Services;

public sealed class BrightnessController
{
    /// <summary>
    /// Every requested level is clamped to this 0 to 100 range before it is sent.
    /// </summary>
    private const int MinimumBrightness = 0;
    private const int MaximumBrightness = 100;
    /// <summary>
    /// Uses only the first monitor instance and prints its CurrentBrightness as plain text, which
    /// GetCurrentBrightness then parses as an integer.
    /// </summary>
    private const string ReadBrightnessCommand = "(Get-CimInstance -Namespace root/WMI -ClassName WmiMonitorBrightness | Select-Object -First 1 -ExpandProperty CurrentBrightness)";
    /// <summary>
    /// Braces are doubled because the text goes through string.Format, leaving {0} as the only
    /// slot; Out-Null keeps the command silent on success.
    /// </summary>
    private const string SetBrightnessCommandTemplate = "$m = Get-CimInstance -Namespace root/WMI -ClassName WmiMonitorBrightnessMethods | Select-Object -First 1; Invoke-CimMethod -InputObject $m -MethodName WmiSetBrightness -Arguments @{{Timeout=0;Brightness={0}}} | Out-Null";
    /// <summary>
    /// Null means the level is unknown; every read and write goes through brightnessLock because
    /// the constructor's background task writes it too.
    /// </summary>
    private int? cachedBrightness;
    private readonly object brightnessLock = new();

    public BrightnessController()
    {
        // Query current brightness in a background thread to avoid blocking UI
        Task.Run(() =>
        {
            // A failed first query is swallowed and leaves the cache null, so the first AdjustBy
            // queries again itself.
            try
            {
                var brightness = GetCurrentBrightness();
                lock (brightnessLock)
                {
                    // A level set meanwhile is newer than this reading.
                    cachedBrightness ??= brightness;
                }
            }
            catch { }
        });
    }

    public BrightnessResult AdjustBy(int delta)
    {
        try
        {
            // Use cached value if available to avoid expensive query
            var current = CachedBrightness ?? ReadCurrentBrightness(); // Read and cache on first call
            // For example, a cached 95 with delta +10 clamps to 100, and a cached 3 with delta -10
            // clamps to 0.
            var next = Math.Clamp(current + delta, MinimumBrightness, MaximumBrightness);
            SetBrightness(next);
            lock (brightnessLock)
            {
                cachedBrightness = next; // Update cache immediately after setting
            }
            return new BrightnessResult(true, next, "brightness changed");
        }
        catch (Exception exception)
        {
            // Clearing the cache makes the next AdjustBy query the real level instead of reusing
            // one that may no longer hold.
            lock (brightnessLock)
            {
                cachedBrightness = null;
            }
            return new BrightnessResult(false, 0, exception.Message);
        }
    }

    /// <summary>
    /// Returns only what is cached and never starts PowerShell, so it is null until a query or a
    /// set has succeeded.
    /// </summary>
    public int? CachedBrightness
    {
        get
        {
            lock (brightnessLock)
            {
                return cachedBrightness;
            }
        }
    }

    /// <summary>
    /// Always starts a fresh query, which also refreshes the cache through ReadCurrentBrightness.
    /// </summary>
    public BrightnessResult Get()
    {
        try
        {
            return new BrightnessResult(true, ReadCurrentBrightness(), "brightness read");
        }
        catch (Exception exception)
        {
            lock (brightnessLock)
            {
                cachedBrightness = null;
            }
            return new BrightnessResult(false, 0, exception.Message);
        }
    }

    public BrightnessResult SetTo(int brightness)
    {
        try
        {
            // For example, a request of -5 is sent as 0 and 150 as 100; the clamped value is what
            // gets cached and returned.
            var next = Math.Clamp(brightness, MinimumBrightness, MaximumBrightness);
            SetBrightness(next);
            lock (brightnessLock)
            {
                cachedBrightness = next;
            }
            return new BrightnessResult(true, next, "brightness changed");
        }
        catch (Exception exception)
        {
            lock (brightnessLock)
            {
                cachedBrightness = null;
            }
            return new BrightnessResult(false, 0, exception.Message);
        }
    }

    private static int GetCurrentBrightness()
    {
        var output = RunPowerShell(ReadBrightnessCommand).Trim();
        // Empty output or anything that is not an integer falls through to the exception below.
        if (int.TryParse(output, NumberStyles.Integer, CultureInfo.InvariantCulture, out var brightness))
        {
            return brightness;
        }

        throw new InvalidOperationException("internal display brightness is unavailable");
    }

    private int ReadCurrentBrightness()
    {
        var brightness = GetCurrentBrightness();
        lock (brightnessLock)
        {
            cachedBrightness = brightness;
        }
        return brightness;
    }

    private static void SetBrightness(int brightness)
    {
        RunPowerShell(
            string.Format(
                CultureInfo.InvariantCulture,
                SetBrightnessCommandTemplate,
                brightness));
    }

    /// <summary>
    /// Starts the system PowerShell by full path with each argument passed separately, so the
    /// command text reaches -Command as a single argument; returns standard output, or throws on
    /// start failure, timeout or a non-zero exit.
    /// </summary>
    private static string RunPowerShell(string command)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            ArgumentList =
            {
                "-NoProfile",
                "-NonInteractive",
                "-ExecutionPolicy",
                "Bypass",
                "-Command",
                command
            },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("unable to start powershell.exe");

        // Both streams are read while waiting, so a full pipe can't block the child process and a
        // process that stalls is stopped after 3000 ms.
        var standardOutputTask = process.StandardOutput.ReadToEndAsync();
        var standardErrorTask = process.StandardError.ReadToEndAsync();
        // The return value is ignored; HasExited below decides whether the 3000 ms limit was hit.
        process.WaitForExit(3000);
        if (!process.HasExited)
        {
            process.Kill();
            throw new TimeoutException("brightness command timed out");
        }

        // The process has exited at this point, so these reads finish once the remaining output
        // has been drained.
        var standardOutput = standardOutputTask.Result;
        var standardError = standardErrorTask.Result;

        if (process.ExitCode != 0)
        {
            // The trimmed standard error becomes the exception message, which the callers pass
            // back in BrightnessResult.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(standardError) ? "brightness command failed" : standardError.Trim());
        }

        return standardOutput;
    }
}
