/*
 * Windows' virtual desktops. The list, names and current desktop are read from the registry; a
 * window's desktop comes from the documented IVirtualDesktopManager; moving windows, switching and
 * creating desktops go through the shell's undocumented IVirtualDesktopManagerInternal, whose
 * layout is only known for some builds. Every COM object is created once, on first use, and every
 * failure becomes "", false or an empty list, so a machine without them (or a system without COM
 * and the registry) simply reports no desktop support.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SnapBackHelper;

internal static class VirtualDesktops
{
    /// <summary>
    /// Both registry readers open this key under the current user; ReadDesktops and
    /// CurrentDesktopId reopen it on every call instead of caching it.
    /// </summary>
    private const string DesktopsKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops";

    private static readonly Guid CLSID_ImmersiveShell = new("C2F03A33-21F5-47FA-B4BB-156362A2F239");
    /// <summary>
    /// This id is passed to the shell object's QueryService as the service id. No COM class is
    /// created from it directly.
    /// </summary>
    private static readonly Guid CLSID_VirtualDesktopManagerInternal = new("C5E0CDCA-7B6E-41B2-9FC4-D93975CC467B");
    private static readonly Guid CLSID_VirtualDesktopManager = new("AA509086-5CA9-4C25-8F95-589D3C07B48A");

    /// <summary>
    /// These fields are created lazily. Each "Tried" flag makes sure its creation is attempted at
    /// most once per process.
    /// </summary>
    private static IVirtualDesktopManager? _manager;
    private static bool _managerTried;
    private static IVirtualDesktopManagerInternal? _internal;
    private static IApplicationViewCollection? _views;
    private static bool _internalTried;

    public static int OsBuild => Environment.OSVersion.Version.Build;

    /// <summary>The internal interfaces below follow Windows 11 24H2 and 25H2 (builds 26100, 26200).</summary>
    public static bool InternalAllowed => OsBuild is 26100 or 26200;

    /// <summary>Why the last COM object could not be created; null while nothing failed.</summary>
    public static string? InitError { get; private set; }

    /// <summary>Reports what is already up; only the documented manager is created here.</summary>
    public static string VdSupport => _internal != null ? "full" : Manager != null ? "basic" : "none";

    public static bool HasFullSupport
    {
        get
        {
            // On builds outside InternalAllowed no COM call is made at all, and HasFullSupport
            // stays false.
            if (!_internalTried && InternalAllowed)
            {
                // The flag is set before the try. A failed creation is therefore not retried on
                // every later read, and HasFullSupport keeps returning false.
                _internalTried = true;
                try
                {
                    // GetTypeFromCLSID is called with throwOnError true, so a missing class throws
                    // here and lands in the catch instead of giving null.
                    var shell = (IServiceProvider10)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ImmersiveShell, true)!)!;
                    Guid service = CLSID_VirtualDesktopManagerInternal, iid = typeof(IVirtualDesktopManagerInternal).GUID;
                    var manager = (IVirtualDesktopManagerInternal)shell.QueryService(ref service, ref iid);
                    Guid views = typeof(IApplicationViewCollection).GUID;
                    // The interface's own GUID is passed as both the service id and the interface
                    // id.
                    _views = (IApplicationViewCollection)shell.QueryService(ref views, ref views);
                    // _internal is assigned only after the view collection was obtained. So
                    // whenever _internal is non-null, _views is non-null too, which
                    // MoveWindowToDesktop relies on.
                    _internal = manager;
                }
                catch (Exception ex)
                {
                    // InitError is shared with Manager, so whichever creation failed last is the
                    // one reported.
                    InitError = ex.Message;
                }
            }
            return _internal != null;
        }
    }

    private static IVirtualDesktopManager? Manager
    {
        get
        {
            if (!_managerTried)
            {
                _managerTried = true;
                try
                {
                    _manager = (IVirtualDesktopManager)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_VirtualDesktopManager, true)!)!;
                }
                catch (Exception ex)
                {
                    InitError = ex.Message;
                }
            }
            return _manager;
        }
    }

    /// <summary>The desktops in their order, with "" for an unnamed one; empty when anything is missing.</summary>
    public static List<DesktopEntry> ReadDesktops()
    {
        var desktops = new List<DesktopEntry>();
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(DesktopsKey);
            // A missing key, or a value that is not binary, gives an empty list.
            if (key?.GetValue("VirtualDesktopIDs") is not byte[] ids) return desktops;
            // The value holds 16 bytes per desktop, and trailing bytes that do not fill a whole
            // GUID are skipped. For example, 40 bytes gives offsets 0 and 16, and then stops
            // because 32 + 16 > 40.
            for (int offset = 0; offset + 16 <= ids.Length; offset += 16)
            {
                // Ids are stored in braced "B" form, which IndexOf callers and Program's
                // comparisons also use.
                string id = new Guid(ids.AsSpan(offset, 16)).ToString("B");
                using var desktop = key.OpenSubKey(@"Desktops\" + id);
                // Index follows the byte position, so the GUID at offset 32 gets index 2.
                desktops.Add(new DesktopEntry { Id = id, Name = desktop?.GetValue("Name") as string ?? "", Index = offset / 16 });
            }
            return desktops;
        }
        catch
        {
            // Entries already read are discarded, so a failure part-way through never returns a
            // partial list.
            return new List<DesktopEntry>();
        }
    }

    public static string CurrentDesktopId()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(DesktopsKey);
            // Only a value of exactly 16 bytes is accepted; any other length or type gives "".
            return key?.GetValue("CurrentVirtualDesktop") is byte[] { Length: 16 } id ? new Guid(id).ToString("B") : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The lookup ignores case and returns -1 when the id is absent, so callers must pass the
    /// braced form to find a match.
    /// </summary>
    public static int IndexOf(List<DesktopEntry> desktops, string id) =>
        desktops.FindIndex(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));

    public static string WindowDesktopId(nint hwnd)
    {
        try
        {
            // When the documented manager could not be created this gives "". That never equals a
            // braced target id, so restore then attempts a move.
            return Manager?.GetWindowDesktopId(hwnd).ToString("B") ?? "";
        }
        catch
        {
            return "";
        }
    }

    public static bool MoveWindowToDesktop(nint hwnd, Guid desktopId)
    {
        try
        {
            // The window's view is looked up first and then the target desktop. Any failed COM
            // call in either step throws and ends as false.
            _views!.GetViewForHwnd(hwnd, out var view);
            _internal!.MoveViewToDesktop(view, _internal.FindDesktop(ref desktopId));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool SwitchToDesktop(Guid desktopId)
    {
        try
        {
            _internal!.SwitchDesktop(_internal.FindDesktop(ref desktopId));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool EnsureDesktopCount(int count)
    {
        // When the count is already reached, nothing is created. RestoreDesktops ignores the
        // result and re-reads the registry list instead.
        try
        {
            while (_internal!.GetCount() < count) _internal.CreateDesktop();
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Slots that are never called keep their place in the vtable, without their parameters.

    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider10
    {
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object QueryService(ref Guid service, ref Guid riid);
    }

    /// <summary>
    /// Declaration order is vtable order. Inserting, removing or reordering members changes which
    /// native method each call reaches.
    /// </summary>
    [ComImport, Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        void IsWindowOnCurrentVirtualDesktop();
        Guid GetWindowDesktopId(nint topLevelWindow);
    }

    /// <summary>
    /// Both empty interfaces serve only as opaque references that are handed back to the internal
    /// manager's methods.
    /// </summary>
    [ComImport, Guid("372E1D3B-38D3-42E4-A15B-8AB2B178F513"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationView
    {
    }

    [ComImport, Guid("3F07F4BE-B107-441A-AF0F-39D82529072C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktop
    {
    }

    [ComImport, Guid("1841C6D7-4F9D-42C0-AF41-8747538F10E5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationViewCollection
    {
        void GetViews();
        void GetViewsByZOrder();
        void GetViewsByAppUserModelId();
        /// <summary>
        /// With the default PreserveSig behaviour, a failing HRESULT is thrown as an exception
        /// rather than returned.
        /// </summary>
        void GetViewForHwnd(nint hwnd, out IApplicationView view);
    }

    [ComImport, Guid("53F5CA0B-158F-4124-900C-057158060B27"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManagerInternal
    {
        int GetCount();
        void MoveViewToDesktop(IApplicationView view, IVirtualDesktop desktop);
        void CanViewMoveDesktops();
        void GetCurrentDesktop();
        void GetDesktops();
        void GetAdjacentDesktop();
        void SwitchDesktop(IVirtualDesktop desktop);
        void SwitchDesktopAndMoveForegroundView();
        /// <summary>
        /// EnsureDesktopCount discards the desktop returned here and checks GetCount again.
        /// </summary>
        IVirtualDesktop CreateDesktop();
        void MoveDesktop();
        void RemoveDesktop();
        /// <summary>
        /// Both the move and the switch resolve the GUID to a desktop object through this call
        /// before acting.
        /// </summary>
        IVirtualDesktop FindDesktop(ref Guid desktopId);
    }
}
