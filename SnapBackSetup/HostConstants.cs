/*
 * Holds the fixed names setup uses for host registration, the install folder, the uninstall entry
 * and the extension ID.
 */
namespace SnapBack.Setup;

public static class HostConstants
{
    public const string HostName = "org.example.snapback_helper";
    /// <summary>
    /// Derived from the host name, so both change together: org.example.snapback_helper.json.
    /// </summary>
    public const string ManifestFileName = HostName + ".json";
    public const string HelperExeName = "SnapBackHelper.exe";
    public const string SetupExeName = "SnapBackHelperSetup.exe";

    public const string InstallDirRelative = @"SnapBack\helper";

    public const string ProductName = "SnapBack Tab Sessions Helper";
    public const string Publisher = "Example Software";
    public const string ExtensionName = "SnapBack Tab Sessions";

    /// <summary>
    /// These registry paths name no hive, so the hive they are opened under is chosen where they
    /// are used.
    /// </summary>
    public const string NativeMessagingKeyRoot = @"Software\Google\Chrome\NativeMessagingHosts";
    public const string UninstallKeyRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    public const string UninstallKeyName = "SnapBackHelper";

    public const string StoreExtensionIdMetadata = "StoreExtensionId";
    public const string StoreExtensionIdPlaceholder = "REPLACE_WITH_STORE_ID";
}

public enum IdSource
{
    Store,
    Detected,
    Manual,
}
