/*
 * Appends each message as a local-time-stamped line to one log file in the platform log directory,
 * and ignores any failure to write it.
 */
using System;
using System.IO;
using static GaldaLor.Platform.PlatformServices;

namespace GaldaLor.App;

public static class Diagnostics
{
    private static readonly object Sync = new();

    public static void Log(string message)
    {
        try
        {
            // The shared lock stops threads in this process from appending at the same time, so
            // their lines do not interleave.
            lock (Sync)
            {
                File.AppendAllText(Path.Combine(Paths.LogDirectory, "bulut-imza.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [uygulama] {message}{Environment.NewLine}");
            }
        }
        catch { /* never let logging break a flow */ }
    }
}
