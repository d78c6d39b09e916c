/*
 * Calls setup's Program.Main in-process and checks the files, the log and the registry it leaves.
 * xUnit makes a new instance per test, so the constructor clears the install folder, Chrome's user
 * data folder and both registry keys before each test. AddChromeExtension writes minimal extension
 * manifests into that user data folder for detection to find. Answer drives UninstallForm by
 * clicking a button when the application goes idle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SnapBack.Setup.Tests;

/// <summary>
/// Runs setup's Main as Windows would start it. build.sh runs these under Mono with HOME at a
/// temporary folder, so the install folder, Chrome's profile and Mono's registry are private.
/// </summary>
public sealed class SetupTests
{
    private const string HostKey = Program.NativeMessagingKey;
    private const string UninstallKey = Program.UninstallKey;
    private static readonly string UserData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
    private readonly SetupPaths _paths = SetupPaths.ForCurrentUser();

    public SetupTests()
    {
        // Directory.Delete throws for a missing folder, so only existing ones are deleted.
        foreach (var dir in new[] { _paths.InstallDir, UserData }.Where(Directory.Exists)) Directory.Delete(dir, true);
        Registry.CurrentUser.DeleteSubKeyTree(HostKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
    }

    [Fact]
    public void Install_RegistersTheHelperForTheDetectedOrGivenExtension()
    {
        // The Default profile holds a differently named extension, so detection has to skip it and
        // find the id in Profile 1.
        AddChromeExtension("Default", "otherextensionidotherextensionid", "Another Extension");
        AddChromeExtension("Profile 1", "detectedextensionidaaaaaaaaaaaaa", HostConstants.ExtensionName);

        // A "(Detected)" source with no arguments also means this build's store id metadata is
        // blank or StoreExtensionIdPlaceholder.
        Assert.Equal(0, Program.Main(new string[0]));

        Assert.True(File.Exists(_paths.HelperExePath));
        Assert.True(File.Exists(_paths.SetupExePath));
        var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(_paths.ManifestPath));
        Assert.Equal(HostConstants.HostName, manifest["name"]);
        Assert.Equal(_paths.HelperExePath, manifest["path"]);
        Assert.Equal("stdio", manifest["type"]);
        // JavaScriptSerializer turns a JSON array into an ArrayList, hence the cast.
        Assert.Equal(new object[] { "chrome-extension://detectedextensionidaaaaaaaaaaaaa/" }, ((System.Collections.ArrayList)manifest["allowed_origins"]).ToArray());
        Assert.Contains("extension id detectedextensionidaaaaaaaaaaaaa (Detected)", File.ReadAllText(_paths.LogPath));
        using (var host = Registry.CurrentUser.OpenSubKey(HostKey))
        {
            Assert.Equal(_paths.ManifestPath, host.GetValue(""));
        }
        using (var entry = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal(HostConstants.ProductName, entry.GetValue("DisplayName"));
            Assert.Equal($"\"{_paths.SetupExePath}\" /uninstall", entry.GetValue("UninstallString"));
            // A DWORD value reads back as a boxed int, so it compares equal to 1.
            Assert.Equal(1, entry.GetValue("NoModify"));
        }

        // Installing again with a manual id must replace the detected origin in the manifest.
        Assert.Equal(0, Program.Main(new[] { "/extension-id:givenextensionidbbbbbbbbbbbbbbbb" }));
        Assert.Contains("chrome-extension://givenextensionidbbbbbbbbbbbbbbbb/", File.ReadAllText(_paths.ManifestPath));
        Assert.Contains("(Manual)", File.ReadAllText(_paths.LogPath));
    }

    [Fact]
    public void Install_WithoutAnExtensionIdInstallsNothing()
    {
        AddChromeExtension("Default", "otherextensionidotherextensionid", "Another Extension");

        // Main returns 2 here, before anything is copied or registered.
        Assert.NotEqual(0, Program.Main(new string[0]));

        Assert.Contains("no extension id", File.ReadAllText(_paths.LogPath));
        Assert.False(File.Exists(_paths.HelperExePath));
        Assert.False(File.Exists(_paths.ManifestPath));
        Assert.Null(Registry.CurrentUser.OpenSubKey(HostKey));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }

    [Fact]
    public void Uninstall_CancelKeepsEverythingAndRemoveTakesItAway()
    {
        Assert.Equal(0, Program.Main(new[] { "/extension-id:givenextensionidbbbbbbbbbbbbbbbb" }));

        // Cancel is tried first, so the accept below still has an install to remove. Cancel must
        // leave even the log in place.
        Assert.Equal(0, Answer(form => form.CancelButton, "/uninstall"));
        Assert.True(File.Exists(_paths.HelperExePath) && File.Exists(_paths.ManifestPath) && File.Exists(_paths.LogPath));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(HostKey));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(UninstallKey));

        Assert.Equal(0, Answer(form => form.AcceptButton, "/uninstall"));
        Assert.False(File.Exists(_paths.HelperExePath) || File.Exists(_paths.ManifestPath) || File.Exists(_paths.LogPath));
        Assert.Null(Registry.CurrentUser.OpenSubKey(HostKey));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }

    private static void AddChromeExtension(string profile, string id, string name)
    {
        var version = Directory.CreateDirectory(Path.Combine(UserData, profile, "Extensions", id, "1.0.0_0"));
        // The doubled braces are escapes in the interpolated string, producing a JSON object with
        // only manifest_version, name and version.
        File.WriteAllText(Path.Combine(version.FullName, "manifest.json"), $"{{\"manifest_version\": 3, \"name\": \"{name}\", \"version\": \"1.0.0\"}}");
    }

    /// <summary>Runs setup and presses the dialog's button that <paramref name="button"/> picks once it shows.</summary>
    private static int Answer(Func<Form, IButtonControl> button, params string[] args)
    {
        // Idle fires once the dialog's modal message loop is waiting. The first visible open form
        // is taken as the dialog, and the chosen button is clicked.
        EventHandler press = (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
            if (dialog != null) button(dialog).PerformClick();
        };
        Application.Idle += press;
        try
        {
            return Program.Main(args);
        }
        finally
        {
            // Unsubscribing stops later Main calls, in this or another test, from having their
            // dialog answered automatically.
            Application.Idle -= press;
        }
    }
}
