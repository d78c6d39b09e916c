/*
 * Runs a loop that reads length-prefixed JSON requests from standard input, sends each to a
 * handler chosen by its "type" field, and writes one framed JSON reply per request to standard
 * output until input ends or a frame is invalid. Capture and restore both list the live browser
 * windows through ChromeWindows and pair them with the extension's records through
 * ChromeWindows.Match. Restore then moves each matched window to a resolved desktop and applies
 * its saved bounds, scaled by the window's DPI. All replies share one set of serializer options,
 * and failures go to a size-capped log file instead of ending the session.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace SnapBackHelper;

internal static class Program
{
    /// <summary>
    /// Reported in the hello, status and selftest replies so the extension can check compatibility.
    /// </summary>
    private const string HelperVersion = "0.2.0";
    private const int ProtocolVersion = 1;

    /// <summary>
    /// These show commands are written into WINDOWPLACEMENT.showCmd and passed again to ShowWindow;
    /// ApplyBounds picks one from the saved state string.
    /// </summary>
    private const int SW_SHOWMAXIMIZED = 3;
    private const int SW_MINIMIZE = 6;
    private const int SW_RESTORE = 9;

    /// <summary>
    /// Property names become camelCase, so ExtWindowId is written as "extWindowId". Null properties
    /// are left out, so a switchResult with no error has no "error" key and an unmatched window has
    /// no "extWindowId".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOut = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        DictionaryKeyPolicy = null,
    };

    /// <summary>
    /// Recomputed on every read; it lives under the user's local application data folder.
    /// </summary>
    private static string LogPath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "SnapBack", "helper.log");

    /// <summary>
    /// Returns 0 when input ends or a frame is rejected, and 1 only when an exception escapes the
    /// outer try, such as a stream failure.
    /// </summary>
    private static int Main(string[] args)
    {
        // Self-test mode: print the machine's desktop map and exit.
        if (args.Length > 0 && args[0].Equals("--selftest", System.StringComparison.OrdinalIgnoreCase))
        {
            // Written as plain indented JSON with no length header, so this output is meant for a
            // console rather than the extension.
            System.Console.WriteLine(SelfTest());
            return 0;
        }

        try
        {
            using var input = System.Console.OpenStandardInput();
            using var output = System.Console.OpenStandardOutput();
            while (true)
            {
                // Null covers a clean end of stream, a truncated frame and an out-of-range length;
                // all of them end the session with exit code 0.
                string? json = ReadFrame(input);
                if (json == null) break;

                string? reply;
                try
                {
                    reply = Handle(json);
                }
                catch (System.Exception ex)
                {
                    // One bad request must not kill the helper session.
                    Log("handler failed: " + ex);
                    // Parse errors from malformed JSON also land here, so the extension gets an
                    // error frame and the loop keeps reading.
                    reply = JsonSerializer.Serialize(new { type = "error", code = "HELPER_FAILURE", message = ex.Message }, JsonOut);
                }

                if (reply != null) WriteFrame(output, reply);
            }
        }
        catch (System.Exception ex)
        {
            Log("fatal: " + ex);
            return 1;
        }

        return 0;
    }

    // Native messaging frames are a 4-byte little-endian length followed by UTF-8 JSON.
    private static string? ReadFrame(Stream input)
    {
        // Stream.Read may return fewer bytes than asked for, so the header and the body are each
        // filled in a loop.
        byte[] header = new byte[4];
        int read = 0;
        while (read < 4)
        {
            int count = input.Read(header, read, 4 - read);
            if (count <= 0) return null;
            read += count;
        }
        // BitConverter uses the machine's byte order, which matches the little-endian frame format
        // on little-endian hardware.
        int length = System.BitConverter.ToInt32(header, 0);
        // A zero, negative or over-64 MiB (67,108,864 byte) length ends the session instead of
        // allocating the buffer.
        if (length <= 0 || length > 64 * 1024 * 1024) return null;
        byte[] body = new byte[length];
        read = 0;
        while (read < length)
        {
            int count = input.Read(body, read, length - read);
            if (count <= 0) return null;
            read += count;
        }
        return Encoding.UTF8.GetString(body);
    }

    private static void WriteFrame(Stream output, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        // The 1 MiB cap (1,048,576 bytes) is measured after UTF-8 encoding, so 600,000 two-byte
        // characters exceed it; the reply is then swapped for a short TOO_LARGE error, so the
        // extension still gets a valid frame.
        if (body.Length > 1024 * 1024)
        {
            body = Encoding.UTF8.GetBytes("{\"type\":\"error\",\"code\":\"TOO_LARGE\"}");
        }
        byte[] header = System.BitConverter.GetBytes(body.Length);
        output.Write(header, 0, 4);
        output.Write(body, 0, body.Length);
        // Flushing after every frame delivers each reply at once rather than leaving it in a
        // buffer.
        output.Flush();
    }

    private static string Handle(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing or non-string "type" becomes an empty string and ends up in the UNKNOWN_TYPE
        // branch.
        string type = GetString(root, "type") ?? "";

        switch (type)
        {
            case "hello":
                return JsonSerializer.Serialize(Hello(), JsonOut);

            case "listDesktops":
                return JsonSerializer.Serialize(new { type = "desktops", desktops = Desktops() }, JsonOut);

            case "status":
                // Unlike hello, status reports VdSupport unchanged, even when full support is
                // available.
                return JsonSerializer.Serialize(new
                {
                    type = "status",
                    vdSupport = VirtualDesktops.VdSupport,
                    osBuild = VirtualDesktops.OsBuild,
                    desktopCount = Desktops().Count,
                    helperVersion = HelperVersion,
                }, JsonOut);

            case "captureWindows":
                return CaptureWindows(root);

            case "restoreDesktops":
                return RestoreDesktops(root);

            case "switchDesktop":
                return SwitchDesktop(root);

            default:
                return JsonSerializer.Serialize(new { type = "error", code = "UNKNOWN_TYPE", message = "Unknown message type: " + type }, JsonOut);
        }
    }

    private static object Hello()
    {
        // When HasFullSupport is true the reply says "full"; otherwise it passes on whatever
        // VdSupport reports.
        bool full = VirtualDesktops.HasFullSupport;
        return new
        {
            type = "hello",
            protocolVersion = ProtocolVersion,
            helperVersion = HelperVersion,
            os = "windows",
            osBuild = VirtualDesktops.OsBuild,
            vdSupport = full ? "full" : VirtualDesktops.VdSupport,
        };
    }

    /// <summary>
    /// Converts the desktop entries into the wire shape, re-reading the desktops on every call.
    /// </summary>
    private static List<DesktopItem> Desktops()
    {
        return VirtualDesktops.ReadDesktops()
            .Select(d => new DesktopItem { Id = d.Id, Name = d.Name, Index = d.Index })
            .ToList();
    }

    /// <summary>
    /// Labels every live browser window with the extension's window id where a match is found, so
    /// the extension can map its windows to native handles, positions and desktops.
    /// </summary>
    private static string CaptureWindows(JsonElement root)
    {
        var existing = new List<ChromeWindows.MatchRequest>();
        if (root.TryGetProperty("windows", out var win) && win.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in win.EnumerateArray())
            {
                // GetBounds returns all zeros when "bounds" is missing or is not an object, so
                // such windows still take part in matching.
                var bounds = GetBounds(item, "bounds");
                existing.Add(new ChromeWindows.MatchRequest
                {
                    ExtWindowId = GetLong(item, "extWindowId"),
                    Title = GetString(item, "activeTabTitle") ?? "",
                    Left = bounds.Left,
                    Top = bounds.Top,
                    Width = bounds.Width,
                    Height = bounds.Height,
                });
            }
        }

        var live = ChromeWindows.Enumerate();
        // Keys are positions in the existing list, which the loop below uses as indices, and
        // values are the matched live windows.
        var matches = ChromeWindows.Match(existing, live);

        // Every live window is reported, matched or not; unmatched ones keep a null extWindowId,
        // which the serializer leaves out.
        var windowMap = live.Select(window => new WindowMapItem
        {
            ExtWindowId = null, // filled from the match below
            Hwnd = window.Hwnd,
            Title = window.Title,
            Bounds = new Bounds { Left = window.Left, Top = window.Top, Width = window.Width, Height = window.Height },
            State = window.State,
            Monitor = window.Monitor,
            DesktopId = window.DesktopId,
            DesktopIndex = window.DesktopIndex,
            DesktopName = window.DesktopName,
        }).ToList();

        foreach (var pair in matches)
        {
            var item = windowMap.FirstOrDefault(m => m.Hwnd == pair.Value.Hwnd);
            // The id is copied only when the request carried one, so a match made on title or
            // bounds alone leaves the window unlabelled.
            if (item != null && existing[pair.Key].ExtWindowId.HasValue) item.ExtWindowId = existing[pair.Key].ExtWindowId;
        }

        return JsonSerializer.Serialize(new { type = "windowMap", windows = windowMap, desktops = Desktops() }, JsonOut);
    }

    private static string RestoreDesktops(JsonElement root)
    {
        var placements = new List<RestorePlacement>();
        if (root.TryGetProperty("placements", out var plArr) && plArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in plArr.EnumerateArray())
            {
                placements.Add(new RestorePlacement
                {
                    ExtWindowId = GetLong(item, "extWindowId"),
                    ActiveTabTitle = GetString(item, "activeTabTitle") ?? GetString(item, "title") ?? "",
                    Bounds = GetBounds(item, "bounds"),
                    State = GetString(item, "state") ?? "normal",
                    DesktopId = GetString(item, "desktopId") ?? "",
                    DesktopName = GetString(item, "desktopName") ?? "",
                    DesktopIndex = (int)(GetLong(item, "desktopIndex") ?? -1),
                });
            }
        }

        // failed counts unmatched windows plus bounds failures. movedDesktop counts real moves, and
        // boundsOnly counts windows whose bounds were set but whose desktop was not confirmed.
        int placed = 0, failed = 0, movedDesktop = 0, boundsOnly = 0;
        var notes = new List<string>();

        // Make sure enough desktops exist before matching, so a group that lived
        // on desktop 3 has somewhere to go on a machine that only has 2.
        var desktops = VirtualDesktops.ReadDesktops();
        // Placements on indices 0 and 2 give needed = 3. With no indexed placements,
        // DefaultIfEmpty yields the current count, so no desktops are created.
        int needed = placements
            .Where(p => p.DesktopIndex >= 0)
            .Select(p => p.DesktopIndex + 1)
            .DefaultIfEmpty(desktops.Count).Max();
        // Desktops are created only with full support, and the list is re-read so that
        // ResolveDesktopId can see the new ones.
        if (needed > desktops.Count && VirtualDesktops.HasFullSupport)
        {
            VirtualDesktops.EnsureDesktopCount(needed);
            desktops = VirtualDesktops.ReadDesktops();
        }

        var live = ChromeWindows.Enumerate();
        // The requests are built in the same order as placements, so each match key is a placement
        // index for the loop below.
        var matches = ChromeWindows.Match(
            placements.Select(p => new ChromeWindows.MatchRequest
            {
                ExtWindowId = p.ExtWindowId,
                Title = p.ActiveTabTitle,
                Left = p.Bounds?.Left ?? 0,
                Top = p.Bounds?.Top ?? 0,
                Width = p.Bounds?.Width ?? 0,
                Height = p.Bounds?.Height ?? 0,
            }).ToList(),
            live);

        for (int index = 0; index < placements.Count; index++)
        {
            var placement = placements[index];
            if (!matches.TryGetValue(index, out var window) || window == null)
            {
                failed++;
                notes.Add("window not found: " + Truncate(placement.ActiveTabTitle));
                continue;
            }

            nint hwnd = new System.IntPtr(window.Hwnd);
            bool moved = false;

            var target = ResolveDesktopId(placement, desktops);
            if (target != System.Guid.Empty && VirtualDesktops.HasFullSupport)
            {
                var current = VirtualDesktops.WindowDesktopId(hwnd);
                // The current id string is compared with the target in braced "B" form, ignoring
                // case; a window already on the target counts as moved, so it is not counted as
                // boundsOnly.
                if (!string.Equals(current, target.ToString("B"), System.StringComparison.OrdinalIgnoreCase))
                {
                    moved = VirtualDesktops.MoveWindowToDesktop(hwnd, target);
                    if (moved) movedDesktop++;
                }
                else
                {
                    moved = true;
                }
            }

            // Bounds are applied even when the desktop move failed or was skipped.
            bool boundsOk = ApplyBounds(hwnd, placement.Bounds, placement.State);
            if (boundsOk)
            {
                placed++;
                // For example, a window whose bounds are set after MoveWindowToDesktop returned
                // false counts toward both placed and boundsOnly.
                if (!moved) boundsOnly++;
            }
            else
            {
                failed++;
                notes.Add("could not set bounds: " + Truncate(placement.ActiveTabTitle));
            }
        }

        // Only the first 20 notes are returned, which keeps the reply small.
        return JsonSerializer.Serialize(new
        {
            type = "restoreResult",
            placed,
            failed,
            movedDesktop,
            boundsOnly,
            vdSupport = VirtualDesktops.VdSupport,
            errors = notes.Take(20).ToList(),
        }, JsonOut);
    }

    /// <summary>
    /// Resolves the requested desktop the same way restore does, then switches only when
    /// VirtualDesktops allows internal access and reports full support, giving a reason for each
    /// refusal.
    /// </summary>
    private static string SwitchDesktop(JsonElement root)
    {
        var desktops = VirtualDesktops.ReadDesktops();
        var placement = new RestorePlacement
        {
            DesktopId = GetString(root, "desktopId") ?? "",
            DesktopName = GetString(root, "desktopName") ?? "",
            DesktopIndex = (int)(GetLong(root, "desktopIndex") ?? -1),
        };

        string requested = placement.DesktopId;
        var target = ResolveDesktopId(placement, desktops);

        bool ok = false;
        string? reason = null;

        if (target == System.Guid.Empty)
        {
            // An empty desktop list is reported apart from a request that simply matched nothing.
            reason = desktops.Count == 0 ? "no desktops reported" : "desktop not found";
        }
        else if (!VirtualDesktops.InternalAllowed)
        {
            reason = "unsupported Windows build";
        }
        else if (!VirtualDesktops.HasFullSupport)
        {
            reason = "virtual desktop control unavailable";
        }
        else
        {
            ok = VirtualDesktops.SwitchToDesktop(target);
            if (!ok) reason = "the desktop switch was refused";
            // When the caller gave only an index or a name, the resolved id is echoed back in
            // braced form.
            if (requested.Length == 0) requested = target.ToString("B");
        }

        // The current desktop is read only after a successful switch; otherwise the serializer
        // leaves currentDesktopId out.
        string current = ok ? VirtualDesktops.CurrentDesktopId() : "";

        return JsonSerializer.Serialize(new
        {
            type = "switchResult",
            switched = ok,
            desktopId = requested,
            currentDesktopId = current.Length == 0 ? null : current,
            vdSupport = VirtualDesktops.VdSupport,
            error = reason,
        }, JsonOut);
    }

    // Match by desktop id first, then by position, then by name.
    private static System.Guid ResolveDesktopId(RestorePlacement placement, List<DesktopEntry> desktops)
    {
        // The id must parse as a GUID and also be present; it is normalised to braced "B" form
        // before the IndexOf lookup.
        if (!string.IsNullOrEmpty(placement.DesktopId) && System.Guid.TryParse(placement.DesktopId, out var parsed))
        {
            if (VirtualDesktops.IndexOf(desktops, parsed.ToString("B")) >= 0)
            {
                return parsed;
            }
        }
        // The index is used as a position in the desktop list, and that entry's Id must itself
        // parse as a GUID.
        if (placement.DesktopIndex >= 0 && placement.DesktopIndex < desktops.Count
            && System.Guid.TryParse(desktops[placement.DesktopIndex].Id, out var byIndex))
        {
            return byIndex;
        }
        if (!string.IsNullOrEmpty(placement.DesktopName))
        {
            // The name comparison ignores case, and with duplicate names the first entry wins.
            var byName = desktops.FirstOrDefault(d => string.Equals(d.Name, placement.DesktopName, System.StringComparison.OrdinalIgnoreCase));
            if (byName != null && System.Guid.TryParse(byName.Id, out var id)) return id;
        }
        // Guid.Empty means nothing matched; both callers test for it before acting.
        return System.Guid.Empty;
    }

    private static bool ApplyBounds(nint hwnd, Bounds? bounds, string state)
    {
        // A missing bounds object or one with zero or negative width or height counts as a
        // failure, which restore reports as "could not set bounds".
        if (bounds == null || bounds.Width <= 0 || bounds.Height <= 0) return false;
        try
        {
            var placement = new NativeMethods.WINDOWPLACEMENT();
            // WINDOWPLACEMENT.length must hold the struct size before GetWindowPlacement is
            // called; the call also fills in the fields that are not overwritten below.
            placement.length = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.WINDOWPLACEMENT));
            if (!NativeMethods.GetWindowPlacement(hwnd, ref placement)) return false;

            // The saved bounds are CSS pixels. A window is in physical pixels. On a
            // 125% or 150% display treating them as the same number puts every
            // restored window off its own screen, which looks like a failed restore.
            uint dpi = NativeMethods.GetDpiForWindow(hwnd);
            // A zero DPI falls back to 96, giving a factor of 1.
            if (dpi == 0) dpi = 96;
            double factor = dpi / 96.0;

            // At 150% the DPI is 144 and the factor 1.5, so left 100 and width 800 give Left 150
            // and Right 1350.
            placement.rcNormalPosition = new NativeMethods.RECT
            {
                Left = (int)System.Math.Round(bounds.Left * factor),
                Top = (int)System.Math.Round(bounds.Top * factor),
                Right = (int)System.Math.Round((bounds.Left + bounds.Width) * factor),
                Bottom = (int)System.Math.Round((bounds.Top + bounds.Height) * factor),
            };
            // Any state other than "maximized" or "minimized", including the "normal" default,
            // restores the window.
            placement.showCmd = state switch
            {
                "maximized" => SW_SHOWMAXIMIZED,
                "minimized" => SW_MINIMIZE,
                _ => SW_RESTORE,
            };

            if (!NativeMethods.SetWindowPlacement(hwnd, ref placement)) return false;
            // ShowWindow's result is ignored; success rests on SetWindowPlacement alone.
            NativeMethods.ShowWindow(hwnd, placement.showCmd);
            return true;
        }
        catch (System.Exception ex)
        {
            Log("bounds failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Gathers support flags, any virtual desktop init error, the desktop list marked with the
    /// current desktop, and every browser window's geometry into one indented report.
    /// </summary>
    private static string SelfTest()
    {
        bool vd = VirtualDesktops.HasFullSupport;
        var desktops = VirtualDesktops.ReadDesktops();
        string current = VirtualDesktops.CurrentDesktopId();
        var windows = ChromeWindows.Enumerate();
        return JsonSerializer.Serialize(new
        {
            type = "selftest",
            helperVersion = HelperVersion,
            protocolVersion = ProtocolVersion,
            osBuild = VirtualDesktops.OsBuild,
            vdSupport = vd ? "full" : VirtualDesktops.VdSupport,
            internalAllowed = VirtualDesktops.InternalAllowed,
            comError = string.IsNullOrEmpty(VirtualDesktops.InitError) ? null : VirtualDesktops.InitError,
            currentDesktopId = current,
            desktopCount = desktops.Count,
            desktops = desktops.Select(d => new
            {
                d.Id,
                d.Name,
                d.Index,
                current = string.Equals(d.Id, current, System.StringComparison.OrdinalIgnoreCase),
            }),
            chromeWindowCount = windows.Count,
            chromeWindows = windows.Select(w => new
            {
                w.Title,
                w.State,
                w.Monitor,
                desktopId = w.DesktopId,
                desktopIndex = w.DesktopIndex,
                desktopName = w.DesktopName,
                left = w.Left,
                top = w.Top,
                width = w.Width,
                height = w.Height,
            }),
        }, new JsonSerializerOptions(JsonOut) { WriteIndented = true });
    }

    private static string Truncate(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Keeps at most 60 characters and adds "...", so a note title is never longer than 63
        // characters.
        return text.Length <= 60 ? text : text.Substring(0, 60) + "...";
    }

    private static string? GetString(JsonElement element, string name)
    {
        if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
        {
            // Only JSON strings are accepted; numbers, booleans and nulls give null.
            return value.GetString();
        }
        return null;
    }

    /// <summary>
    /// Accepts a JSON integer or a numeric string such as "42"; fractional numbers like 1.5 and
    /// other kinds give null.
    /// </summary>
    private static long? GetLong(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed)) return parsed;
        return null;
    }

    private static Bounds GetBounds(JsonElement element, string name)
    {
        var result = new Bounds();
        if (!element.TryGetProperty(name, out var b) || b.ValueKind != JsonValueKind.Object) return result;
        result.Left = (int)(GetLong(b, "left") ?? 0);
        result.Top = (int)(GetLong(b, "top") ?? 0);
        result.Width = (int)(GetLong(b, "width") ?? 0);
        result.Height = (int)(GetLong(b, "height") ?? 0);
        return result;
    }

    /// <summary>
    /// Before appending, a log over 256 KiB (262,144 bytes) is deleted, so the file starts again
    /// rather than growing without limit.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            string path = LogPath;
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var info = new FileInfo(path);
            if (info.Exists && info.Length > 262144) info.Delete();
            File.AppendAllText(path, $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{System.Environment.NewLine}");
        }
        catch
        {
            // logging must never break a restore
        }
    }
}
