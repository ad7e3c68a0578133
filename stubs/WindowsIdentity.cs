// Stand-in for the Windows user identity, built only off Windows: Mono's WindowsIdentity.GetCurrent
// has no User, so the SID is made from the Unix user id under the authority S-1-22-1.
using System.Runtime.InteropServices;
using System.Security.Principal;

internal sealed class WindowsIdentity
{
    [DllImport("libc")] private static extern uint getuid();
    public SecurityIdentifier User { get { return new SecurityIdentifier("S-1-22-1-" + getuid()); } }
    public static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
}
