// Stand-in for Windows' named kernel objects, built only off Windows: Mono's named Mutex and
// EventWaitHandle are seen inside one process only. Each name is a lock file in the temp folder
// held with flock, which the kernel releases when its holder exits, crash included. A wake is a
// second file that Set writes and WaitOne takes away.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal abstract class NamedLock : IDisposable
{
    [DllImport("libc")] private static extern int open(string path, int flags, int mode);
    [DllImport("libc")] private static extern int flock(int fd, int operation);
    [DllImport("libc")] private static extern int close(int fd);
    protected readonly string path;
    private int fd;
    protected NamedLock(string name)
    {
        path = Path.Combine(Path.GetTempPath(), name.Replace('\\', '_'));
        // O_RDWR | O_CREAT | O_CLOEXEC, mode 0600; the lock stays out of the child processes.
        fd = open(path + ".lock", 0x80042, 0x180);
        if (fd < 0) throw new IOException(path);
    }
    // LOCK_EX, with LOCK_NB unless wait; true when this process now holds the lock.
    protected bool Take(bool wait) { return flock(fd, wait ? 2 : 6) == 0; }
    public void Dispose() { if (fd >= 0) close(fd); fd = -1; }
}

internal sealed class Mutex : NamedLock
{
    public Mutex(bool initiallyOwned, string name, out bool createdNew) : base(name) { createdNew = Take(false); }
}

internal sealed class EventWaitHandle : NamedLock
{
    private EventWaitHandle(string name) : base(name) { }
    // Always unsignalled and auto-reset. The holder waits out a later copy's OpenExisting
    // probe, which holds the lock a moment.
    public EventWaitHandle(bool initialState, EventResetMode mode, string name) : base(name)
    {
        Take(true);
        File.Delete(path + ".set");
    }
    public static EventWaitHandle OpenExisting(string name)
    {
        var handle = new EventWaitHandle(name);
        if (!handle.Take(false)) return handle;
        handle.Dispose();
        throw new WaitHandleCannotBeOpenedException();
    }
    public void Set() { File.WriteAllText(path + ".set", ""); }
    public bool WaitOne(int milliseconds)
    {
        for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(20))
        {
            if (File.Exists(path + ".set")) { File.Delete(path + ".set"); return true; }
            if (clock.ElapsedMilliseconds >= milliseconds) return false;
        }
    }
}
