/*
 * Finds the visible top-level windows of chrome.exe and describes each one: its bounds in physical
 * pixels and in DPI-scaled units, its show state, its monitor and its virtual desktop. It then
 * pairs them with the windows the extension reports. Enumerate passes every top-level window to
 * Describe, which runs a chain of filters and returns null for anything that is not a real browser
 * frame, then sorts the survivors by raw title. Match scores every request against every window
 * through Score, which combines TitleScore and BoundsScore, then assigns pairs greedily from the
 * highest score down. The desktop list is read once per Enumerate call and shared by every
 * Describe call.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SnapBackHelper;

/// <summary>One desktop Chrome/Chromium top-level window we can reposition.</summary>
internal sealed class ChromeWindow
{
    /// <summary>HWND as an integer so callers never touch raw pointers.</summary>
    public long Hwnd { get; set; }
    /// <summary>Left edge in DIPs (the unit extension windows.update uses).</summary>
    public int Left { get; set; }
    public int Top { get; set; }
    /// <summary>Frame width/height in DIPs, including Chrome's native frame.</summary>
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>The same rectangle in physical pixels, as the window rectangle reports it.</summary>
    public int PhysLeft { get; set; }
    public int PhysTop { get; set; }
    public int PhysWidth { get; set; }
    public int PhysHeight { get; set; }
    public string Title { get; set; } = "";
    /// <summary>The raw title, exactly as Win32 reports it.</summary>
    public string RawTitle { get; set; } = "";
    public int Dpi { get; set; } = 96;
    /// <summary>"normal" | "minimized" | "maximized".</summary>
    public string State { get; set; } = "normal";
    /// <summary>Monitor device name, e.g. "\\.\DISPLAY2". Empty if unknown.</summary>
    public string Monitor { get; set; } = "";
    /// <summary>Virtual desktop id ("{GUID}"). Empty when unknown or unsupported.</summary>
    public string DesktopId { get; set; } = "";
    /// <summary>Index of that desktop; -1 when unknown.</summary>
    public int DesktopIndex { get; set; } = -1;
    /// <summary>Desktop name; empty when it has none (most machines).</summary>
    public string DesktopName { get; set; } = "";
}

/// <summary>Discovers Chrome windows and pairs them with extension window ids.</summary>
internal static class ChromeWindows
{
    /// <summary>The window class Chromium gives its top-level browser windows.</summary>
    private const string ChromeClass = "Chrome_WidgetWin_1";

    public static List<ChromeWindow> Enumerate()
    {
        var found = new List<ChromeWindow>();
        // Read once up front, so each window's desktop id can be turned into an index and name
        // without querying desktops again for every window.
        var desktops = VirtualDesktops.ReadDesktops();

        // EnumWindows runs the callback for each window before it returns, so found is complete on
        // the next line; returning true keeps the enumeration going.
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            try
            {
                var win = Describe(hwnd, desktops);
                if (win is not null) found.Add(win);
            }
            catch
            {
                // One odd window must not hide the rest.
            }
            return true;
        }, nint.Zero);

        // Stable order, so "the second window" means the same thing each time.
        found.Sort((a, b) => string.CompareOrdinal(a.RawTitle, b.RawTitle));
        return found;
    }

    /// <summary>
    /// Returns null for any window that fails a filter. The cheap visibility, class and title
    /// checks run before the process lookup, which has to open a handle to another process.
    /// </summary>
    private static ChromeWindow? Describe(nint hwnd, List<DesktopEntry> desktops)
    {
        if (!NativeMethods.IsWindowVisible(hwnd)) return null;

        var cls = new StringBuilder(256);
        if (NativeMethods.GetClassName(hwnd, cls, cls.Capacity) == 0) return null;
        if (cls.ToString() != ChromeClass) return null;

        int titleLen = NativeMethods.GetWindowTextLength(hwnd);
        if (titleLen <= 0) return null;
        // The capacity is larger than the reported length so the terminating null fits and the
        // title comes back whole.
        var titleSb = new StringBuilder(titleLen + 2);
        if (NativeMethods.GetWindowText(hwnd, titleSb, titleSb.Capacity) == 0) return null;
        string rawTitle = titleSb.ToString();
        if (string.IsNullOrWhiteSpace(rawTitle)) return null;

        // Chromium's placeholder window, kept alive with no real content.
        if (rawTitle.Equals("Chrome legacy window", StringComparison.OrdinalIgnoreCase)) return null;

        // Owned windows are transient popups (context menus, bubble UIs); a real
        // top-level window has no owner.
        if (NativeMethods.GetWindow(hwnd, NativeMethods.GW_OWNER) != nint.Zero) return null;

        // Tool windows are floating palettes kept off the taskbar, so they are not treated as
        // browser frames.
        int exStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        if ((exStyle & NativeMethods.WS_EX_TOOLWINDOW) != 0) return null;

        // The window class alone is shared by any Chromium-based process, so the executable name
        // decides.
        if (!IsChromeProcess(hwnd)) return null;

        var placement = new NativeMethods.WINDOWPLACEMENT
        {
            length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>(),
        };
        // The placement supplies showCmd for State, and Win32 requires its length field to be set
        // before the call.
        if (!NativeMethods.GetWindowPlacement(hwnd, ref placement)) return null;

        NativeMethods.GetWindowRect(hwnd, out var rect);

        uint rawDpi = NativeMethods.GetDpiForWindow(hwnd);
        // A zero DPI is treated as 96, giving a scale of 1.0, so the divisions below never divide
        // by zero.
        if (rawDpi == 0) rawDpi = 96;
        double scale = rawDpi / 96.0;

        var w = new ChromeWindow
        {
            Hwnd = hwnd.ToInt64(),
            RawTitle = rawTitle,
            Title = CleanTitle(rawTitle),
            Dpi = (int)rawDpi,
        };

        w.PhysLeft = rect.Left;
        w.PhysTop = rect.Top;
        // Math.Max clamps an inverted rectangle to zero size instead of a negative one.
        w.PhysWidth = Math.Max(0, rect.Right - rect.Left);
        w.PhysHeight = Math.Max(0, rect.Bottom - rect.Top);
        // Example: at 144 DPI the scale is 1.5, so a frame at physical left 300 with physical
        // width 1200 reports Left 200 and Width 800.
        w.Left = (int)Math.Round(rect.Left / scale);
        w.Top = (int)Math.Round(rect.Top / scale);
        w.Width = (int)Math.Round(w.PhysWidth / scale);
        w.Height = (int)Math.Round(w.PhysHeight / scale);

        w.State = StateLabel(placement.showCmd);

        // MONITOR_DEFAULTTONEAREST returns a monitor even for a window that is off every screen,
        // so Monitor stays empty only when the info query fails.
        nint hMon = NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST);
        if (hMon != nint.Zero)
        {
            var info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
            if (NativeMethods.GetMonitorInfo(hMon, ref info) && !string.IsNullOrEmpty(info.szDevice))
                w.Monitor = info.szDevice;
        }

        string desktopId = VirtualDesktops.WindowDesktopId(hwnd);
        if (!string.IsNullOrEmpty(desktopId))
        {
            w.DesktopId = desktopId;
            // An id missing from the desktop list gives index -1, and DesktopName is then left
            // empty.
            w.DesktopIndex = VirtualDesktops.IndexOf(desktops, desktopId);
            if (w.DesktopIndex >= 0) w.DesktopName = desktops[w.DesktopIndex].Name;
        }

        return w;
    }

    /// <summary>
    /// Resolves the owning process and compares only the file name of its image path,
    /// case-insensitively, with chrome.exe. Any failure along the way means the window is not
    /// counted.
    /// </summary>
    private static bool IsChromeProcess(nint hwnd)
    {
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == 0) return false;

        // Limited query rights are enough to read the image path.
        nint h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == nint.Zero) return false;

        try
        {
            var sb = new StringBuilder(1024);
            uint size = (uint)sb.Capacity;
            if (!NativeMethods.QueryFullProcessImageName(h, 0, sb, ref size)) return false;

            string image = sb.ToString();
            int slash = image.LastIndexOf('\\');
            if (slash >= 0) image = image[(slash + 1)..];
            return image.Equals("chrome.exe", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            // Runs on every path, including the early false return, so the process handle is
            // always released.
            NativeMethods.CloseHandle(h);
        }
    }

    /// <summary>Strips the browser suffix Chromium appends to every window title, so
    /// "Docs - Google Chrome" matches the extension's "Docs".</summary>
    public static string CleanTitle(string raw)
    {
        // Null counts as empty, and the break removes at most one suffix: "Docs - Google Chrome "
        // becomes "Docs", while "Docs" stays unchanged.
        string t = (raw ?? "").Trim();
        foreach (string suffix in new[] { " - Google Chrome", " - Chromium" })
        {
            if (t.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                t = t[..^suffix.Length].Trim();
                break;
            }
        }
        return t;
    }

    /// <summary>One window the extension wants us to account for.</summary>
    public sealed class MatchRequest
    {
        /// <summary>
        /// Not used in scoring: Match keys its result by the request's index, not by this id.
        /// </summary>
        public long? ExtWindowId { get; set; }
        public string Title { get; set; } = "";
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>
    /// Pairs requested windows with discovered ones, globally best-first, so two
    /// windows that share a title but sit at different places can't end up swapped.
    /// A discovered window is used at most once.
    /// </summary>
    public static Dictionary<int, ChromeWindow> Match(
        IReadOnlyList<MatchRequest> requests, IReadOnlyList<ChromeWindow> windows)
    {
        // Keys are indexes into requests. A request with no window scoring above zero is simply
        // absent from the result.
        var result = new Dictionary<int, ChromeWindow>();

        var scored = new List<(int req, int win, int score)>();
        for (int ri = 0; ri < requests.Count; ri++)
            for (int wi = 0; wi < windows.Count; wi++)
            {
                int s = Score(requests[ri], windows[wi]);
                // Zero scores are dropped, so unrelated windows are never paired.
                if (s > 0) scored.Add((ri, wi, s));
            }

        // Highest scores first, so the strongest pairs claim their windows before weaker ones. If
        // two requests are both titled "Docs", the window at the first request's spot scores 540
        // for it, so the second request is paired with the remaining window.
        scored.Sort((a, b) => b.score.CompareTo(a.score));

        var usedWin = new HashSet<int>();
        foreach (var (req, win, _) in scored)
        {
            // A pair is skipped once either its request or its window has been taken.
            if (result.ContainsKey(req) || usedWin.Contains(win)) continue;
            result[req] = windows[win];
            usedWin.Add(win);
        }

        return result;
    }

    /// <summary>
    /// Title weighs most; bounds are the tiebreaker between two windows that share
    /// it. Without a title match, only a close position counts.
    /// </summary>
    public static int Score(MatchRequest request, ChromeWindow window)
    {
        int title = TitleScore(request.Title, window.Title);
        int geo = BoundsScore(request, window);
        // Title is weighted by 100, so any title match (at least 200) outranks the best bounds
        // score of 40. Without a title match, a pair survives only with a bounds score of 30 or
        // more, meaning a distance of at most 64.
        if (title == 0 && geo < 30) return 0;
        return title * 100 + geo;
    }

    private static int TitleScore(string want, string have)
    {
        string a = (want ?? "").Trim().ToLowerInvariant();
        string b = (have ?? "").Trim().ToLowerInvariant();
        // Empty titles never match anything, not even each other.
        if (a.Length == 0 || b.Length == 0) return 0;
        if (a == b) return 5;
        // One title may be cut off by the close button's reserved space.
        if (a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal)) return 3;
        // This runs after the prefix test because every prefix also passes Contains; swapping the
        // two would cap prefixes at 2.
        if (a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal)) return 2;
        return 0;
    }

    private static int BoundsScore(MatchRequest request, ChromeWindow window)
    {
        // A request without a positive size carries no usable bounds and earns no position credit.
        if (request.Width <= 0 || request.Height <= 0) return 0;
        // The distance sums four gaps in DIPs against the scaled fields, not the physical ones.
        // Example: a request at (100,100,800,600) against a window at (110,105,800,600) gives 15,
        // which scores 40.
        int dist = Math.Abs(request.Left - window.Left)
                 + Math.Abs(request.Top - window.Top)
                 + Math.Abs(request.Width - window.Width)
                 + Math.Abs(request.Height - window.Height);
        if (dist <= 16) return 40;   // within a few pixels — same place
        if (dist <= 64) return 30;
        if (dist <= 200) return 20;
        if (dist <= 600) return 10;
        return 0;
    }

    /// <summary>
    /// Every other showCmd, including restore, maps to normal.
    /// </summary>
    public static string StateLabel(int showCmd) => showCmd switch
    {
        NativeMethods.SW_SHOWMINIMIZED => "minimized",
        NativeMethods.SW_SHOWMAXIMIZED => "maximized",
        _ => "normal",
    };
}
