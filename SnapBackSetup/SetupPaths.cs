/*
 * Derives every file location setup touches from a single install folder, computing them once so
 * callers share fixed paths.
 */
using System;
using System.IO;

namespace SnapBack.Setup;

public sealed class SetupPaths
{
    public SetupPaths(string installDir)
    {
        InstallDir = installDir;
        HelperExePath = Path.Combine(installDir, HostConstants.HelperExeName);
        ManifestPath = Path.Combine(installDir, HostConstants.ManifestFileName);
        SetupExePath = Path.Combine(installDir, HostConstants.SetupExeName);
        LogPath = Path.Combine(installDir, "setup.log");
    }

    public string InstallDir { get; }
    public string HelperExePath { get; }
    public string ManifestPath { get; }
    public string SetupExePath { get; }
    public string LogPath { get; }

    /// <summary>
    /// With local application data at X, the install folder becomes X\SnapBack\helper, which holds
    /// the helper, manifest, setup program and setup.log.
    /// </summary>
    public static SetupPaths ForCurrentUser()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var installDir = Path.Combine(localAppData, HostConstants.InstallDirRelative);
        return new SetupPaths(installDir);
    }
}
