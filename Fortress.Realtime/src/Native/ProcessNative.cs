using System.Runtime.InteropServices;

namespace Fortress.Realtime.Native;

/// <summary>Lo que se pregunta a Windows de un proceso por su pid. Fuera de Windows no hay respuesta.</summary>
public static partial class ProcessNative
{
    internal const uint QueryLimitedInformation = 0x1000;

    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, int pid);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CloseHandle(nint handle);

    [LibraryImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool QueryFullProcessImageName(nint process, uint flags, char* name, ref uint size);

    /// <summary>La ruta completa del ejecutable del proceso, o null si no se puede saber.</summary>
    public static unsafe string? ImagePath(int pid)
    {
        if (!OperatingSystem.IsWindows() || pid <= 4) return null;
        var process = OpenProcess(QueryLimitedInformation, false, pid);
        if (process == 0) return null;
        try
        {
            var buffer = stackalloc char[1024];
            uint size = 1024;
            return QueryFullProcessImageName(process, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
        }
        finally { CloseHandle(process); }
    }
}
