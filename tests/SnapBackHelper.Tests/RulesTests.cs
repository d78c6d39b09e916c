/*
 * Calls ChromeWindows.Match and CleanTitle directly on in-memory windows and requests, all sized
 * 800×600 so that only title and left/top matter, and checks one failing restore through
 * HelperProcess. Match's result lines up with the requests in order and leaves out requests that
 * found no window.
 */
namespace SnapBackHelper.Tests;

/// <summary>The rules the capture and restore jobs rest on: pairing, titles and restore's failures.</summary>
public sealed class RulesTests
{
    private static ChromeWindow Window(long hwnd, string title, int left, int top) =>
        new() { Hwnd = hwnd, Title = title, Left = left, Top = top, Width = 800, Height = 600 };

    private static ChromeWindows.MatchRequest Request(string title, int left, int top) =>
        new() { Title = title, Left = left, Top = top, Width = 800, Height = 600 };

    [Fact]
    public void Match_PairsWindowsThatShareATitleByPosition()
    {
        var windows = new[] { Window(1, "Docs", 100, 100), Window(2, "Docs", 1480, 100) };
        // Request one at 1470,110 is nearest window 2 at 1480,100, and request two at 90,100 is
        // nearest window 1. Sharing the title leaves position to decide.
        var matches = ChromeWindows.Match(new[] { Request("Docs", 1470, 110), Request("Docs", 90, 100) }, windows);
        Assert.Equal(2, matches[0].Hwnd);
        Assert.Equal(1, matches[1].Hwnd);
    }

    [Fact]
    public void Match_TitleOutranksBoundsAndBoundsAloneMustBeClose()
    {
        var windows = new[] { Window(1, "Mail", 100, 100), Window(2, "Docs - draft", 1480, 100) };
        // A prefix of the title beats a window in exactly the right place.
        Assert.Equal(2, ChromeWindows.Match(new[] { Request("Docs", 100, 100) }, windows)[0].Hwnd);
        // Without a title, a distance of 64 still pairs and 65 does not.
        Assert.Equal(1, ChromeWindows.Match(new[] { Request("", 164, 100) }, windows)[0].Hwnd);
        // The boundary is checked on left alone: 164−100 = 64 pairs, but 65 does not.
        Assert.Empty(ChromeWindows.Match(new[] { Request("", 165, 100) }, windows));
        // A window is given to one request only.
        Assert.Single(ChromeWindows.Match(new[] { Request("Mail", 100, 100), Request("Mail", 100, 100) }, windows));
    }

    [Fact]
    public void CleanTitle_StripsOneBrowserSuffix()
    {
        Assert.Equal("Docs", ChromeWindows.CleanTitle(" Docs - Google Chrome "));
        Assert.Equal("Page", ChromeWindows.CleanTitle("Page - chromium"));
        Assert.Equal("A - Google Chrome", ChromeWindows.CleanTitle("A - Google Chrome - Google Chrome"));
        Assert.Equal("", ChromeWindows.CleanTitle(null!));
    }

    [Fact]
    public void Restore_ReportsAWindowNotFoundAndAPlacementWithoutBounds()
    {
        using var helper = new HelperProcess();
        var before = File.ReadAllText(helper.WindowsFile);
        // The first placement has no bounds and no window titled "Gone". The second finds "Inbox"
        // but has width 0, so the bounds cannot be set.
        var reply = helper.Send("""
            {"type":"restoreDesktops","placements":[{"activeTabTitle":"Gone"},{"activeTabTitle":"Inbox","bounds":{"width":0,"height":600}}]}
            """);
        Assert.Equal(0, reply.GetProperty("placed").GetInt32());
        Assert.Equal(2, reply.GetProperty("failed").GetInt32());
        Assert.Equal(new[] { "window not found: Gone", "could not set bounds: Inbox" },
            reply.GetProperty("errors").EnumerateArray().Select(e => e.GetString()));
        // The window table must be byte-for-byte unchanged, proving that neither failed placement
        // wrote anything.
        Assert.Equal(before, File.ReadAllText(helper.WindowsFile));
    }
}
