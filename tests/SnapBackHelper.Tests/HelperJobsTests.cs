/*
 * Starts the helper per test through HelperProcess and sends one JSON request per job, checking
 * the framed reply. Each HelperProcess works on its own fresh copy of the sample window table, so
 * a restore in one test cannot affect another. The Capture request is shared: one test checks how
 * windows are paired and described, and the restore test sends it again to read back what restore
 * changed. The replies show no virtual desktop support, so desktop lists are empty and the desktop
 * index is -1.
 */
using System.Text.Json;

namespace SnapBackHelper.Tests;

/// <summary>Each job of the helper, through the running helper on the sample windows (stubs/win32/windows.txt).</summary>
public sealed class HelperJobsTests
{
    /// <summary>
    /// Two windows share the title "Docs" and differ only in left, so they must be told apart by
    /// position. Window 9 has no bounds and pairs by title alone.
    /// </summary>
    private const string Capture = """
        {"type":"captureWindows","windows":[
          {"extWindowId":7,"activeTabTitle":"Docs","bounds":{"left":1480,"top":100,"width":800,"height":600}},
          {"extWindowId":8,"activeTabTitle":"Docs","bounds":{"left":100,"top":100,"width":800,"height":600}},
          {"extWindowId":9,"activeTabTitle":"Inbox"}]}
        """;

    [Fact]
    public void Hello_ReportsVersionsAndNoDesktopSupportOffWindows()
    {
        using var helper = new HelperProcess();
        var reply = helper.Send("""{"type":"hello"}""");
        Assert.Equal("hello", reply.GetProperty("type").GetString());
        Assert.Equal(1, reply.GetProperty("protocolVersion").GetInt32());
        Assert.Equal("0.2.0", reply.GetProperty("helperVersion").GetString());
        // The helper runs on the same machine as the test, so its reported build must equal the
        // test's own.
        Assert.Equal(Environment.OSVersion.Version.Build, reply.GetProperty("osBuild").GetInt32());
        Assert.Equal("none", reply.GetProperty("vdSupport").GetString());
    }

    [Fact]
    public void ListDesktops_IsEmptyWithoutTheRegistry()
    {
        using var helper = new HelperProcess();
        var reply = helper.Send("""{"type":"listDesktops"}""");
        Assert.Equal("desktops", reply.GetProperty("type").GetString());
        Assert.Equal(0, reply.GetProperty("desktops").GetArrayLength());
    }

    [Fact]
    public void Status_ReportsSupportBuildCountAndVersion()
    {
        using var helper = new HelperProcess();
        var reply = helper.Send("""{"type":"status"}""");
        Assert.Equal("none", reply.GetProperty("vdSupport").GetString());
        Assert.Equal(Environment.OSVersion.Version.Build, reply.GetProperty("osBuild").GetInt32());
        Assert.Equal(0, reply.GetProperty("desktopCount").GetInt32());
        Assert.Equal("0.2.0", reply.GetProperty("helperVersion").GetString());
    }

    [Fact]
    public void CaptureWindows_LabelsEveryChromeWindowAndSkipsPopupsAndOtherPrograms()
    {
        using var helper = new HelperProcess();
        var reply = helper.Send(Capture);
        Assert.Equal("windowMap", reply.GetProperty("type").GetString());
        // Keying by hwnd also asserts that no window is reported twice, since ToDictionary throws
        // on a duplicate key.
        var windows = reply.GetProperty("windows").EnumerateArray().ToDictionary(w => w.GetProperty("hwnd").GetInt64());

        // Only these three hwnds appear. Every other window in the sample table, such as popups
        // and other programs' windows, is left out.
        Assert.Equal(new long[] { 131100, 131102, 131104 }, windows.Keys.Order());
        Assert.Equal(7, windows[131104].GetProperty("extWindowId").GetInt64());
        Assert.Equal(8, windows[131102].GetProperty("extWindowId").GetInt64());
        Assert.Equal(9, windows[131100].GetProperty("extWindowId").GetInt64());
        // 144 dpi: the physical 2220,150 - 3420,1050 is reported in DIPs.
        var scaled = windows[131104];
        Assert.Equal("Docs", scaled.GetProperty("title").GetString());
        // At 144 dpi the scale is 144/96 = 1.5. Physical 2220,150 becomes left 1480 and top 100,
        // and 3420−2220 = 1200 and 1050−150 = 900 become 800 by 600.
        Assert.Equal("""{"left":1480,"top":100,"width":800,"height":600}""", scaled.GetProperty("bounds").GetRawText());
        Assert.Equal(@"\\.\DISPLAY2", scaled.GetProperty("monitor").GetString());
        Assert.Equal("normal", scaled.GetProperty("state").GetString());
        Assert.Equal(-1, scaled.GetProperty("desktopIndex").GetInt32());
        Assert.Equal(0, reply.GetProperty("desktops").GetArrayLength());
    }

    [Fact]
    public void RestoreDesktops_SetsBoundsScaledByTheWindowsDpi()
    {
        using var helper = new HelperProcess();
        // desktopIndex 1 cannot be honoured with no desktops, so the placement counts as
        // boundsOnly and movedDesktop stays 0.
        var reply = helper.Send("""
            {"type":"restoreDesktops","placements":[{"extWindowId":7,"activeTabTitle":"Docs","state":"maximized",
              "bounds":{"left":1500,"top":120,"width":900,"height":600},"desktopIndex":1}]}
            """);
        Assert.Equal("restoreResult", reply.GetProperty("type").GetString());
        Assert.Equal(1, reply.GetProperty("placed").GetInt32());
        Assert.Equal(0, reply.GetProperty("failed").GetInt32());
        Assert.Equal(0, reply.GetProperty("movedDesktop").GetInt32());
        Assert.Equal(1, reply.GetProperty("boundsOnly").GetInt32());
        Assert.Equal(0, reply.GetProperty("errors").GetArrayLength());

        // The window table is tab-separated. Column 8 is expected to read 3 after this maximized
        // placement, and columns 10–13 are the physical rectangle. Scaled by 1.5: left 1500→2250,
        // top 120→180, right (1500+900)→3600, bottom (120+600)→1080.
        var row = File.ReadLines(helper.WindowsFile).Single(l => l.StartsWith("131104\t")).Split('\t');
        Assert.Equal(new[] { "3", "2250", "180", "3600", "1080" }, row[8..9].Concat(row[10..14]));

        // A second capture reads the table back through the helper, so the DIP bounds must
        // round-trip to exactly what was requested.
        var window = helper.Send(Capture).GetProperty("windows").EnumerateArray().Single(w => w.GetProperty("hwnd").GetInt64() == 131104);
        Assert.Equal("maximized", window.GetProperty("state").GetString());
        Assert.Equal("""{"left":1500,"top":120,"width":900,"height":600}""", window.GetProperty("bounds").GetRawText());
    }

    [Fact]
    public void SwitchDesktop_SaysWhyItCannotSwitch()
    {
        using var helper = new HelperProcess();
        var reply = helper.Send("""{"type":"switchDesktop","desktopName":"Work"}""");
        Assert.Equal("switchResult", reply.GetProperty("type").GetString());
        Assert.False(reply.GetProperty("switched").GetBoolean());
        Assert.Equal("no desktops reported", reply.GetProperty("error").GetString());
        // When the switch fails, currentDesktopId is left out of the reply entirely rather than
        // sent as null.
        Assert.False(reply.TryGetProperty("currentDesktopId", out _));
    }

    [Fact]
    public void BadInput_GivesErrorFramesAndABadLengthEndsTheSession()
    {
        using var helper = new HelperProcess();
        var unknown = helper.Send("""{"type":"paint"}""");
        Assert.Equal("UNKNOWN_TYPE", unknown.GetProperty("code").GetString());
        Assert.Equal("Unknown message type: paint", unknown.GetProperty("message").GetString());
        // Malformed JSON yields an error frame, not an exit; the session goes on.
        Assert.Equal("HELPER_FAILURE", helper.Send("{not json").GetProperty("code").GetString());
        // A body of over a megabyte of 'x' plus its JSON wrapper is rejected as TOO_LARGE. The
        // hello that follows succeeds, so the stream stays in step after the oversized frame.
        Assert.Equal("TOO_LARGE", helper.Send($$"""{"type":"{{new string('x', 1024 * 1024)}}"}""").GetProperty("code").GetString());
        Assert.Equal("hello", helper.Send("""{"type":"hello"}""").GetProperty("type").GetString());

        // A 4-byte length of -5, in the same native byte order Send uses, ends the session. The
        // helper is expected to exit with 0, not crash.
        helper.Input.Write(BitConverter.GetBytes(-5));
        helper.Input.Flush();
        Assert.Equal(0, helper.WaitForExit());
    }

    [Fact]
    public void SelfTest_PrintsTheIndentedReport()
    {
        // In --selftest mode the report is written as plain text, not framed, so it is read to the
        // end before waiting for exit.
        using var helper = new HelperProcess("--selftest");
        var text = helper.ReadToEnd();
        Assert.Equal(0, helper.WaitForExit());
        // A newline followed by two spaces before "type" shows the report is indented, not
        // compact.
        Assert.Contains("\n  \"type\": \"selftest\",", text);
        var report = JsonDocument.Parse(text).RootElement;
        // This is the same three Chrome windows that the capture test pairs.
        Assert.Equal(3, report.GetProperty("chromeWindowCount").GetInt32());
        Assert.False(report.GetProperty("internalAllowed").GetBoolean());
        // No usable COM is present here, so comError must carry a message.
        Assert.False(string.IsNullOrEmpty(report.GetProperty("comError").GetString()));
    }
}
