using Microsoft.Win32.SafeHandles;
using SDK.Service.Interop;
using System.ComponentModel;

namespace SDK.Service.Tunnel.Wireguard.Interop;

/// <summary>
///     Instance of a WireGuard adapter on the system.
/// </summary>
internal sealed class Adapter
{
    private UInt32 lastGetGuess;
    private IntPtr handle;

    /// <summary>
    ///     Create a new Wireguard Adapter instance.
    /// </summary>
    /// <param name="name">Name of the interface.</param>
    public Adapter(string name)
    {
        this.lastGetGuess = 1024;
        this.handle = UnsafeNativeMethods.openAdapter(name);
        // openAdapter returns zero on failure. The parameterless Win32Exception reads the last
        // Win32 error code.
        if (this.handle == IntPtr.Zero)
        {
            throw new Win32Exception();
        }
    }

    /// <summary>
    /// Only the finalizer frees the native handle, so it stays open until garbage collection.
    /// </summary>
    ~Adapter()
    {
        UnsafeNativeMethods.freeAdapter(this.handle);
        this.handle = IntPtr.Zero;
    }
}
