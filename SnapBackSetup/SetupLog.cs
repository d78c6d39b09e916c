/*
 * Builds the setup logging callback. It appends timestamped UTF-8 lines to one file, or does
 * nothing when logging is off or the path is blank.
 */
using System;
using System.IO;
using System.Text;

namespace SnapBack.Setup;

public static class SetupLog
{
    private const int MaxBytes = 64 * 1024;

    public static Action<string> Create(string logPath, bool enabled)
    {
        if (!enabled || string.IsNullOrWhiteSpace(logPath))
        {
            return _ => { };
        }

        return message =>
        {
            try
            {
                var dir = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Once the file passes 64 KiB it is deleted before the next append, so the log
                // starts over instead of growing without bound.
                if (File.Exists(logPath) && new FileInfo(logPath).Length > MaxBytes)
                {
                    File.Delete(logPath);
                }

                File.AppendAllText(
                    logPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}",
                    Encoding.UTF8);
            }
            catch
            {
                // Never break setup over logging.
            }
        };
    }
}
