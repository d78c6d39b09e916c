/*
 * Defines the JSON shapes exchanged between the extension and the helper, binding each property to
 * its camelCase key through JsonPropertyName. WindowMapItem reports one live window, DesktopItem
 * one virtual desktop, and RestorePlacement the bounds, state and desktop a saved window should
 * return to.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SnapBackHelper;

/// <summary>A request from the extension.</summary>
internal sealed class HelperRequest
{
    /// <summary>
    /// Stays null when the message has no type key.
    /// </summary>
    [JsonPropertyName("type")] public string? Type { get; set; }
}

internal sealed class WindowMapItem
{
    /// <summary>
    /// Nullable, so a live window that no extension window was paired with can still be reported.
    /// </summary>
    [JsonPropertyName("extWindowId")] public long? ExtWindowId { get; set; }
    /// <summary>Opaque HWND handle.</summary>
    [JsonPropertyName("hwnd")] public long Hwnd { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    /// <summary>Logical (DPI-scaled) coordinates, same space as extension windows.</summary>
    [JsonPropertyName("bounds")] public Bounds? Bounds { get; set; }
    /// <summary>"normal" | "minimized" | "maximized".</summary>
    [JsonPropertyName("state")] public string? State { get; set; }
    /// <summary>Device name from the system monitor query, e.g. "\\.\DISPLAY2".</summary>
    [JsonPropertyName("monitor")] public string? Monitor { get; set; }
    /// <summary>Native virtual-desktop id and live position.</summary>
    [JsonPropertyName("desktopId")] public string? DesktopId { get; set; }
    /// <summary>
    /// A plain int, so a missing key deserializes as 0 rather than the -1 ChromeWindow uses for an
    /// unknown desktop.
    /// </summary>
    [JsonPropertyName("desktopIndex")] public int DesktopIndex { get; set; }
    [JsonPropertyName("desktopName")] public string? DesktopName { get; set; }
}

internal sealed class Bounds
{
    /// <summary>
    /// Logical units, the same space as ChromeWindow.Left, Top, Width and Height.
    /// </summary>
    [JsonPropertyName("left")] public int Left { get; set; }
    [JsonPropertyName("top")] public int Top { get; set; }
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
}

internal sealed class DesktopItem
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    /// <summary>Empty when the desktop has no name set.</summary>
    [JsonPropertyName("name")] public string? Name { get; set; }
    /// <summary>
    /// Deserializes as 0 when the key is absent.
    /// </summary>
    [JsonPropertyName("index")] public int Index { get; set; }
}

internal sealed class RestorePlacement
{
    /// <summary>
    /// Nullable, so a placement can arrive without an extension window id.
    /// </summary>
    [JsonPropertyName("extWindowId")] public long? ExtWindowId { get; set; }
    [JsonPropertyName("activeTabTitle")] public string? ActiveTabTitle { get; set; }
    /// <summary>
    /// Nullable: a placement may carry no bounds at all.
    /// </summary>
    [JsonPropertyName("bounds")] public Bounds? Bounds { get; set; }
    /// <summary>"normal" | "minimized" | "maximized".</summary>
    [JsonPropertyName("state")] public string? State { get; set; }
    /// <summary>Native virtual-desktop id to send the window back to.</summary>
    [JsonPropertyName("desktopId")] public string? DesktopId { get; set; }
    /// <summary>Desktop name — the reconnect fallback once desktops are renumbered.</summary>
    [JsonPropertyName("desktopName")] public string? DesktopName { get; set; }
    /// <summary>Position fallback when DesktopId is unset or unsupported.</summary>
    [JsonPropertyName("desktopIndex")] public int DesktopIndex { get; set; }
}
