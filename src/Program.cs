/*
 * Starts a bundled Node server as a child process, reads its loopback URL from the first output
 * line, confirms it answers HTTP 200, and opens that URL in an Edge app window with a fresh
 * temporary profile. A per-user named mutex allows one running copy. A later copy signals a named
 * wake event instead, and the running copy's polling loop brings its Edge window forward. The loop
 * pings the server over standard input about every half second until the server exits or the Edge
 * window stays gone. The finally block then stops both processes and deletes the profile folder.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher
{
    /// <summary>
    /// Callback signature for EnumWindows; returning false stops the enumeration.
    /// </summary>
    private delegate bool EnumProc(IntPtr window, IntPtr param);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback, IntPtr param);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    /// <summary>
    /// Returns the first visible top-level window owned by pid, or IntPtr.Zero when there is none;
    /// the anonymous method writes into result, which it captures from the enclosing scope.
    /// </summary>
    private static IntPtr WindowFor(int pid)
    {
        IntPtr result = IntPtr.Zero;
        EnumWindows(delegate(IntPtr window, IntPtr param)
        {
            uint owner;
            GetWindowThreadProcessId(window, out owner);
            if (owner == pid && IsWindowVisible(window)) { result = window; return false; }
            return true;
        }, IntPtr.Zero);
        return result;
    }
    [STAThread]
    private static void Main()
    {
        // The user's SID string makes both object names per user, and the Local prefix scopes them
        // to the current session.
        string user = WindowsIdentity.GetCurrent().User.Value;
        string wakeName = "Local\\MiveRexWake-" + user;
        bool first;
        // first is true only for the copy that created the mutex, and that copy holds it until the
        // using block ends.
        using (var guard = new Mutex(true, "Local\\MiveRexConnect-" + user, out first))
        {
            if (!first)
            {
                // The running copy creates the wake event only after it takes the mutex. A second
                // copy therefore retries up to 20 times at 100 ms each, about two seconds, before
                // it reports that an older version is still open.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    try
                    {
                        using (var wake = EventWaitHandle.OpenExisting(wakeName)) wake.Set();
                        return;
                    }
                    catch (WaitHandleCannotBeOpenedException) { Thread.Sleep(100); }
                }
                MessageBox.Show("Uma versao anterior ainda esta aberta. Feche-a antes de abrir esta versao.", "MiveRex Connect");
                return;
            }
            // With AutoReset, each Set wakes the loop's WaitOne once and then clears itself.
            using (var wake = new EventWaitHandle(false, EventResetMode.AutoReset, wakeName))
            {
                Process node = null;
                Process edge = null;
                string profile = null;
                try
                {
                    string folder = AppDomain.CurrentDomain.BaseDirectory;
                    string runtime = Path.Combine(folder, "node.exe");
                    string server = Path.Combine(folder, "app", "desktop", "server.js");
                    if (!File.Exists(runtime) || !File.Exists(server)) throw new Exception("Instalacao incompleta. Execute o instalador novamente.");
                    string edgePath = null;
                    // The roots are checked in this order and the first existing msedge.exe wins:
                    // 32-bit Program Files, Program Files, then the per-user local app data
                    // folder.
                    foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
                    {
                        string candidate = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
                        if (File.Exists(candidate)) { edgePath = candidate; break; }
                    }
                    if (edgePath == null) throw new Exception("Instale o Microsoft Edge para abrir o aplicativo.");

                    // Redirected input is what the ping loop writes to and what the finally block
                    // closes to ask the server to stop.
                    var startInfo = new ProcessStartInfo(runtime, "\"" + server + "\"")
                    {
                        WorkingDirectory = folder,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        RedirectStandardInput = true
                    };
                    startInfo.EnvironmentVariables["DRACO_DESKTOP_SUPERVISED"] = "1";
                    node = Process.Start(startInfo);
                    // Reading standard error asynchronously keeps the child from blocking on a
                    // full error pipe; the lines themselves are discarded.
                    node.ErrorDataReceived += delegate { };
                    node.BeginErrorReadLine();
                    // Only the first output line is used. It must arrive within 15 seconds and is
                    // taken as the server's URL.
                    var readLine = node.StandardOutput.ReadLineAsync();
                    if (!readLine.Wait(15000)) throw new Exception("O conector local demorou para iniciar.");
                    string url = readLine.Result;
                    Uri address;
                    if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out address) ||
                        address.Scheme != "http" || address.Host != "127.0.0.1" ||
                        address.AbsolutePath.Length != 66) throw new Exception("Nao foi possivel iniciar o conector local.");

                    // Clearing the proxy sends the check straight to loopback. A non-success
                    // status makes GetResponse throw WebException, which the outer catch reports.
                    var request = WebRequest.Create(address);
                    request.Proxy = null;
                    request.Timeout = 5000;
                    using (var response = (HttpWebResponse)request.GetResponse())
                        if (response.StatusCode != HttpStatusCode.OK) throw new Exception("A interface local nao respondeu.");

                    // A new GUID in N form gives each run its own empty profile folder under the
                    // temp directory.
                    profile = Path.Combine(Path.GetTempPath(), "MiveRexConnectSessions", Guid.NewGuid().ToString("N"));
                    edge = Process.Start(new ProcessStartInfo(edgePath,
                        "--app=\"" + url + "\" --user-data-dir=\"" + profile + "\" --disable-gpu --disable-background-mode --no-proxy-server --no-first-run --no-default-browser-check --window-size=620,760")
                    { UseShellExecute = false, CreateNoWindow = true });
                    // foundWindow records that Edge has shown a window at least once; hiddenChecks
                    // counts consecutive passes without one after that.
                    bool foundWindow = false;
                    int hiddenChecks = 0;
                    Stopwatch startup = Stopwatch.StartNew();
                    while (!node.HasExited)
                    {
                        IntPtr window = WindowFor(edge.Id);
                        if (window != IntPtr.Zero)
                        {
                            foundWindow = true;
                            hiddenChecks = 0;
                        }
                        else if (foundWindow && ++hiddenChecks >= 4) break;
                        // Before any window appears, Edge exiting or 30 seconds passing counts as
                        // a failed start.
                        if (!foundWindow && (edge.HasExited || startup.ElapsedMilliseconds > 30000))
                            throw new Exception("A janela nao abriu. Confira se o Microsoft Edge esta funcionando neste PC.");
                        node.StandardInput.WriteLine("ping");
                        node.StandardInput.Flush();
                        // Waiting on the wake event also serves as the half-second loop delay. A
                        // signal raises the window only if one was found on this pass.
                        if (wake.WaitOne(500) && window != IntPtr.Zero)
                        {
                            // Command 9 restores the minimized window before it is brought to the
                            // foreground.
                            if (IsIconic(window)) ShowWindow(window, 9);
                            SetForegroundWindow(window);
                        }
                    }
                }
                catch (Exception error) { MessageBox.Show(error.Message, "MiveRex Connect", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                finally
                {
                    // Closing standard input asks the server to finish, and it gets 5 seconds
                    // before it is killed. Cleanup errors are ignored so the later steps still
                    // run.
                    if (node != null) { try { if (!node.HasExited) { node.StandardInput.Close(); if (!node.WaitForExit(5000)) node.Kill(); } } catch { } node.Dispose(); }
                    // Edge's main window is asked to close and given 3 seconds before a kill.
                    if (edge != null) { try { if (!edge.HasExited) { edge.CloseMainWindow(); if (!edge.WaitForExit(3000)) edge.Kill(); } } catch { } edge.Dispose(); }
                    // This runs after Edge has been stopped. Any failure leaves the folder in
                    // place without a message.
                    if (profile != null) { try { RemoveSession(profile); } catch { } }
                }
            }
        }
    }
    /// <summary>
    /// Deletes depth-first: files, then each subfolder recursively, then the folder itself. A
    /// reparse point on the folder or on a file throws IOException, so the walk stops instead of
    /// following the link. A missing folder returns silently.
    /// </summary>
    private static void RemoveSession(string folder)
    {
        if (!Directory.Exists(folder)) return;
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new IOException();
        foreach (string file in Directory.GetFiles(folder))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException();
            File.Delete(file);
        }
        foreach (string child in Directory.GetDirectories(folder)) RemoveSession(child);
        Directory.Delete(folder);
    }
}
