/*
 * Runs the built helper assembly through dotnet with LD_LIBRARY_PATH aimed at stubs/win32/bin and
 * WIN32_STUB_WINDOWS at a per-instance temp copy of windows.txt, so any changes the helper makes
 * to the window table stay in that copy. Send writes one frame, a 4-byte length in native byte
 * order followed by the UTF-8 body, then blocks until it has read one reply frame of the same
 * shape. Dispose kills a still-running helper and deletes the copy.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SnapBackHelper.Tests;

/// <summary>
/// Runs the built helper as Chrome does, on the Windows stand-in (stubs/win32) over a private copy
/// of the sample window table, and exchanges length-prefixed frames with it.
/// </summary>
internal sealed class HelperProcess : IDisposable
{
    private static readonly string Root = FindRoot();
    private readonly Process _process;

    public HelperProcess(params string[] args)
    {
        // WindowsFile's initializer has already run before this body, so the sample table
        // overwrites the empty temp file that GetTempFileName created.
        File.Copy(Path.Combine(Root, "stubs", "win32", "windows.txt"), WindowsFile, true);
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // The helper is located through the assembly that defines ChromeWindows, which the test
        // project references.
        start.ArgumentList.Add(typeof(ChromeWindows).Assembly.Location);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "win32", "bin");
        start.Environment["WIN32_STUB_WINDOWS"] = WindowsFile;
        _process = Process.Start(start)!;
    }

    public string WindowsFile { get; } = Path.GetTempFileName();

    public Stream Input => _process.StandardInput.BaseStream;

    public JsonElement Send(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        Input.Write(BitConverter.GetBytes(body.Length));
        Input.Write(body);
        Input.Flush();
        var output = _process.StandardOutput.BaseStream;
        var header = new byte[4];
        // ReadExactly waits for all requested bytes and throws if the helper closes its output
        // first.
        output.ReadExactly(header);
        var reply = new byte[BitConverter.ToInt32(header)];
        output.ReadExactly(reply);
        return JsonDocument.Parse(reply).RootElement;
    }

    public string ReadToEnd() => _process.StandardOutput.ReadToEnd();

    public int WaitForExit()
    {
        // The process gets 20 seconds; a helper still running after that fails the test.
        Assert.True(_process.WaitForExit(20000), "the helper did not exit");
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
        File.Delete(WindowsFile);
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "SnapBack.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
