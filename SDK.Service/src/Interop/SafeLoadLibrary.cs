using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SDK.Service.Interop;

/// <summary>
/// A loaded native library, freed on Dispose. Loading a library by its full path first means a
/// later DllImport of the same file name binds to it.
/// </summary>
internal sealed class SafeLoadLibrary : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// LOAD_WITH_ALTERED_SEARCH_PATH: the library's own folder is searched for its dependencies.
    /// </summary>
    private const uint LoadWithAlteredSearchPath = 0x00000008;

    private SafeLoadLibrary()
        : base(true)
    {
    }

    /// <summary>
    /// Throws Win32Exception when the library cannot be loaded.
    /// </summary>
    internal static SafeLoadLibrary LoadLibrary(string fullPath, bool alteredSearchPath)
    {
        var library = UnsafeNativeMethods.LoadLibraryEx(fullPath, IntPtr.Zero, alteredSearchPath ? LoadWithAlteredSearchPath : 0);
        if (library.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot load '{fullPath}'.");
        }

        return library;
    }

    protected override bool ReleaseHandle()
    {
        return UnsafeNativeMethods.FreeLibrary(handle);
    }
}
