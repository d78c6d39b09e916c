/*
 * Holds one virtual desktop's id, name and index as read by VirtualDesktops.
 */
namespace SnapBackHelper;

internal sealed class DesktopEntry
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int Index { get; set; }
}
