using System.Runtime.InteropServices;

namespace DALVALIX;

/// <summary>
/// Mono has no System.Runtime.InteropServices.NativeLibrary: the smallest replacement that the Regula loaders call,
/// through LoadLibrary/GetProcAddress on Windows and dlopen/dlsym elsewhere. 006 compiles this file too.
/// </summary>
internal static class NativeLibrary
{
    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    public static nint Load(string path, int dlopenFlags = 2)
    {
        nint handle = IsWindows ? LoadLibrary(path) : dlopen(path, dlopenFlags);
        if (handle == 0) throw new DllNotFoundException(IsWindows ? path : path + ": " + Marshal.PtrToStringAnsi(dlerror()));
        return handle;
    }

    public static nint GetExport(nint handle, string name)
    {
        nint address = IsWindows ? GetProcAddress(handle, name) : dlsym(handle, name);
        if (address == 0) throw new EntryPointNotFoundException(name);
        return address;
    }

    public static void Free(nint handle)
    {
        if (IsWindows) FreeLibrary(handle); else dlclose(handle);
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint LoadLibrary(string path);
    [DllImport("kernel32", CharSet = CharSet.Ansi)] private static extern nint GetProcAddress(nint module, string name);
    [DllImport("kernel32")] private static extern bool FreeLibrary(nint module);
    [DllImport("libdl.so.2")] private static extern nint dlopen(string path, int flags);
    [DllImport("libdl.so.2")] private static extern nint dlsym(nint handle, string name);
    [DllImport("libdl.so.2")] private static extern int dlclose(nint handle);
    [DllImport("libdl.so.2")] private static extern nint dlerror();
}
