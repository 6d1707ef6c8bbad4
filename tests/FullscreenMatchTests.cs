using EdgePad.Services;
using Windows.Media.Control;

namespace EdgePad.Tests;

public sealed class FullscreenMatchTests
{
    [Fact]
    public async Task FullscreenWindowMatchesASessionByProcessNameThenByMediaTitle()
    {
        using var harness = new Harness();
        GlobalSystemMediaTransportControlsSessionManager.Sessions.Add(new GlobalSystemMediaTransportControlsSession("Contoso.Player_8wekyb!App", "Night Drive", TimeSpan.FromMinutes(3), TimeSpan.Zero));
        GlobalSystemMediaTransportControlsSessionManager.Sessions.Add(new GlobalSystemMediaTransportControlsSession("WebBrowser", "Lecture 4", TimeSpan.FromMinutes(50), TimeSpan.Zero));
        var handle = new IntPtr(42);

        // The process name is expected to pick the first session, and the result carries the
        // handle, process, title and that session's source.
        Assert.Equal(
            new FullscreenMediaWindow(handle, "player", "Contoso Player", "Contoso.Player_8wekyb!App"),
            await harness.Controls.MatchFullscreenWindowAsync(handle, "player", "Contoso Player"));
        // "viewer" matches no source, but the window title contains the session title "Lecture 4",
        // so the browser session is chosen.
        Assert.Equal(
            "WebBrowser",
            (await harness.Controls.MatchFullscreenWindowAsync(handle, "viewer", "Lecture 4 - Video Viewer"))?.SessionSource);
        // Neither the process name nor the title matches, so no window is returned.
        Assert.Null(await harness.Controls.MatchFullscreenWindowAsync(handle, "viewer", "Spreadsheet"));
    }
}
