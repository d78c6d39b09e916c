/*
 * Starts setup. With no arguments, or /extension-id:ID, it installs for the current user: copies the
 * helper and setup into the install folder, writes Chrome's native-messaging manifest and registers
 * it, and adds the uninstall entry. With /uninstall it asks through UninstallForm and, when the user
 * agrees, removes the keys and the installed files. Every step goes to setup.log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SnapBack.Setup;

internal static class Program
{
    /// <summary>
    /// Everything after this prefix, trimmed, is taken as the extension id. The match is
    /// case-insensitive, so "/Extension-Id:abc" also works.
    /// </summary>
    private const string ExtensionIdArg = "/extension-id:";
    /// <summary>
    /// This path and UninstallKey are relative to HKEY_CURRENT_USER. Install creates them,
    /// Uninstall deletes them, and SetupTests reads the same constants.
    /// </summary>
    internal const string NativeMessagingKey = HostConstants.NativeMessagingKeyRoot + @"\" + HostConstants.HostName;
    internal const string UninstallKey = HostConstants.UninstallKeyRoot + @"\" + HostConstants.UninstallKeyName;

    /// <summary>
    /// Windows Forms expects a single-threaded apartment, and the uninstall path shows
    /// UninstallForm.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        var paths = SetupPaths.ForCurrentUser();
        // The log is created before the try so that the catch below can record any failure from
        // either path.
        var log = SetupLog.Create(paths.LogPath, true);
        try
        {
            // "/uninstall" anywhere in the arguments, in any case, selects uninstall. Any other
            // arguments, such as an extension id, are then ignored.
            return args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
                ? Uninstall(paths, log)
                : Install(paths, log, args);
        }
        catch (Exception ex)
        {
            // Main's exit codes are 0 when done or cancelled, 1 for any exception that reaches
            // here, and 2 when no extension id is found.
            log("setup failed: " + ex);
            return 1;
        }
    }

    private static int Install(SetupPaths paths, Action<string> log, string[] args)
    {
        log("install into " + paths.InstallDir);
        var (id, source) = FindExtensionId(args);
        // This returns before any copy or registry write, so a failed lookup leaves no files or
        // keys behind. SetupTests checks this.
        if (id == null)
        {
            log("no extension id: pass /extension-id:ID or install the " + HostConstants.ExtensionName + " extension in Chrome first; nothing installed");
            return 2;
        }
        log($"extension id {id} ({source})");

        Directory.CreateDirectory(paths.InstallDir);
        // The helper is expected beside the running setup executable. Both copies overwrite, so
        // running install again replaces earlier files.
        var setupDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        File.Copy(Path.Combine(setupDir, HostConstants.HelperExeName), paths.HelperExePath, true);
        log("copied helper to " + paths.HelperExePath);
        // Setup copies itself into the install folder so that the UninstallString written below
        // points at a file under InstallDir rather than at wherever setup was started.
        File.Copy(typeof(Program).Assembly.Location, paths.SetupExePath, true);
        log("copied setup to " + paths.SetupExePath);

        var manifest = new Dictionary<string, object>
        {
            ["name"] = HostConstants.HostName,
            ["description"] = HostConstants.ProductName,
            ["path"] = paths.HelperExePath,
            ["type"] = "stdio",
            ["allowed_origins"] = new[] { $"chrome-extension://{id}/" },
        };
        // The manifest is rewritten on every install, so a new id replaces the old origin.
        File.WriteAllText(paths.ManifestPath, new JavaScriptSerializer().Serialize(manifest));
        log("wrote manifest " + paths.ManifestPath);

        using (var key = Registry.CurrentUser.CreateSubKey(NativeMessagingKey))
        {
            // The key's default value (empty name) holds the manifest path. This is how Chrome's
            // native messaging finds a host's manifest on Windows.
            key.SetValue("", paths.ManifestPath);
        }
        log(@"registered HKCU\" + NativeMessagingKey);

        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", HostConstants.ProductName);
            key.SetValue("Publisher", HostConstants.Publisher);
            key.SetValue("DisplayVersion", typeof(Program).Assembly.GetName().Version.ToString(3));
            key.SetValue("InstallLocation", paths.InstallDir);
            // The path is quoted so that an install folder containing spaces still parses as one
            // executable followed by /uninstall.
            key.SetValue("UninstallString", $"\"{paths.SetupExePath}\" /uninstall");
            // A DWORD of 1 for NoModify and NoRepair leaves only uninstall offered for this entry.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        log(@"wrote uninstall entry HKCU\" + UninstallKey);
        log("install done");
        return 0;
    }

    /// <summary>The id given on the command line, else the store id built in, else the one in Chrome's profiles.</summary>
    private static (string id, IdSource source) FindExtensionId(string[] args)
    {
        // For example, "/extension-id: abc " gives "abc". A prefix followed by nothing or only
        // spaces gives an empty string and falls through to the next source.
        var manual = args.FirstOrDefault(a => a.StartsWith(ExtensionIdArg, StringComparison.OrdinalIgnoreCase))?.Substring(ExtensionIdArg.Length).Trim();
        if (!string.IsNullOrEmpty(manual))
        {
            return (manual, IdSource.Manual);
        }

        // This reads the AssemblyMetadata whose key is StoreExtensionIdMetadata. A missing, blank
        // or StoreExtensionIdPlaceholder value falls through to scanning Chrome's profiles.
        var store = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == HostConstants.StoreExtensionIdMetadata)?.Value;
        if (!string.IsNullOrWhiteSpace(store) && store != HostConstants.StoreExtensionIdPlaceholder)
        {
            return (store, IdSource.Store);
        }

        // Chrome's per-user data lives under LocalApplicationData. If that folder is absent,
        // detection is skipped and no id is returned.
        var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
        if (Directory.Exists(userData))
        {
            // User Data\<profile>\Extensions\<id>\<version>\manifest.json
            foreach (var manifest in Directory.GetDirectories(userData)
                .Select(profile => Path.Combine(profile, "Extensions"))
                .Where(Directory.Exists)
                .SelectMany(Directory.GetDirectories)
                .SelectMany(Directory.GetDirectories)
                .Select(version => Path.Combine(version, "manifest.json"))
                .Where(File.Exists))
            {
                // The first manifest whose name matches wins. When several profiles hold the
                // extension, directory enumeration order decides which id is used.
                try
                {
                    // Invalid JSON raises ArgumentException here and is skipped. Other failures,
                    // such as read errors, propagate to Main's catch and end setup with 1.
                    var fields = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest));
                    // The name is compared exactly and case-sensitively against ExtensionName.
                    if (fields.TryGetValue("name", out var name) && (name as string) == HostConstants.ExtensionName)
                    {
                        // The path goes from manifest to version folder to id folder. For example,
                        // …\Extensions\abc\1.0.0_0\manifest.json yields "abc".
                        return (Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(manifest))), IdSource.Detected);
                    }
                }
                catch (ArgumentException)
                {
                    // Not JSON: not the extension's manifest.
                }
            }
        }
        // The source value is irrelevant here; Install checks only for a null id.
        return (null, IdSource.Detected);
    }

    private static int Uninstall(SetupPaths paths, Action<string> log)
    {
        log("uninstall asked");
        // Declining returns 0, with nothing removed and the log kept.
        if (!UninstallForm.Confirm())
        {
            log("uninstall cancelled");
            return 0;
        }

        // Passing false means a missing key is not an error, so uninstalling twice, or after a
        // partial install, still proceeds.
        Registry.CurrentUser.DeleteSubKeyTree(NativeMessagingKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        log("removed the registry keys");
        File.Delete(paths.HelperExePath);
        File.Delete(paths.ManifestPath);
        log("removed the helper and the manifest; uninstall done");
        // The log is deleted last, after its final line. Nothing logged from here on would be
        // kept.
        File.Delete(paths.LogPath);
        return 0;
    }
}
