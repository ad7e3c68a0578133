// Stand-in for Windows' Process.CloseMainWindow, built only off Windows. Windows asks the main
// window to close; Mono sends SIGTERM instead, on which chromium ends as at a session's end and
// leaves lock links in its profile. SIGINT asks chromium for the same graceful close.
using System.Diagnostics;
using System.Runtime.InteropServices;

internal sealed class Process : System.Diagnostics.Process
{
    [DllImport("libc")] private static extern int kill(int pid, int signal);
    public static new Process Start(ProcessStartInfo startInfo)
    {
        var process = new Process { StartInfo = startInfo };
        process.Start();
        return process;
    }
    public new bool CloseMainWindow() { return kill(Id, 2) == 0; }
}
