using System.Runtime.InteropServices;

namespace Cyrerix.Services.Detection;

/// <summary>
/// Puts detection below the threads that serve requests, so a busy model slows itself rather than the
/// web pages and the ingest. On Linux a thread's priority is its nice value, which the threads it
/// starts inherit; elsewhere the managed thread priority is used.
/// </summary>
internal static class InferenceThreadPriority
{
    /// <summary>The nice value detection threads get on Linux (0 is normal, 19 the lowest).</summary>
    public const int LinuxNice = 10;

    private const int PrioProcess = 0;

    [DllImport("libc", SetLastError = true)]
    private static extern int setpriority(int which, uint who, int prio);

    /// <summary>Lowers the calling thread; returns how it now runs, for the log.</summary>
    public static string LowerCurrentThread(ILogger log)
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // With who = 0 Linux changes the calling thread only, not the whole process.
                if (setpriority(PrioProcess, 0, LinuxNice) == 0)
                    return $"at nice {LinuxNice}";
                log.LogDebug("Could not lower the detection thread (errno {Errno}).", Marshal.GetLastPInvokeError());
                return "at normal priority";
            }
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            return "below normal priority";
        }
        catch (Exception ex)
        {
            log.LogDebug(ex, "Could not lower the detection thread.");
            return "at normal priority";
        }
    }

    /// <summary>
    /// Lowers ONNX Runtime's pool threads, which the session started from the calling thread and which
    /// therefore carry its name (Linux only). Returns how many threads were lowered.
    /// </summary>
    public static int LowerOnnxRuntimeThreads(ILogger log)
    {
        if (!OperatingSystem.IsLinux())
            return 0;
        try
        {
            var self = Path.GetFileName(new DirectoryInfo("/proc/thread-self").LinkTarget);
            var name = File.ReadAllText("/proc/thread-self/comm");
            var lowered = 0;
            foreach (var task in Directory.GetDirectories("/proc/self/task"))
            {
                var id = Path.GetFileName(task);
                if (id == self || !uint.TryParse(id, out var tid))
                    continue;
                string comm;
                try { comm = File.ReadAllText(Path.Combine(task, "comm")); }
                catch (IOException) { continue; } // the thread ended meanwhile
                if (comm == name && setpriority(PrioProcess, tid, LinuxNice) == 0)
                    lowered++;
            }
            return lowered;
        }
        catch (Exception ex)
        {
            log.LogDebug(ex, "Could not lower ONNX Runtime's threads.");
            return 0;
        }
    }
}
