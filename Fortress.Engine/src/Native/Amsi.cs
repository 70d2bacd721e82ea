using System.Runtime.InteropServices;

namespace Fortress.Engine.Native;

/// <summary>
/// Entry points of the Antimalware Scan Interface, used to hand a buffer to the antivirus
/// installed on the machine. As with every signature engine here, an absent result is not
/// an acquittal.
/// </summary>
internal static partial class Amsi
{
    /// <summary>Results at or above this value mean the content was detected as malware.</summary>
    public const int ResultDetected = 32768;

    /// <summary>
    /// AMSI takes wide strings, so names are marshalled as UTF-16.
    /// </summary>
    [LibraryImport("amsi.dll", EntryPoint = "AmsiInitialize", StringMarshalling = StringMarshalling.Utf16)]
    public static partial int Initialize(string appName, out nint context);

    [LibraryImport("amsi.dll", EntryPoint = "AmsiOpenSession")]
    public static partial int OpenSession(nint context, out nint session);

    /// <summary>
    /// The caller must keep the buffer pinned for the whole call. A result of ResultDetected or
    /// higher means the content was detected as malware.
    /// </summary>
    [LibraryImport("amsi.dll", EntryPoint = "AmsiScanBuffer", StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial int ScanBuffer(
        nint context, byte* buffer, uint length, string contentName, nint session, out int result);

    [LibraryImport("amsi.dll", EntryPoint = "AmsiUninitialize")]
    public static partial void Uninitialize(nint context);

    [LibraryImport("amsi.dll", EntryPoint = "AmsiCloseSession")]
    public static partial void CloseSession(nint context, nint session);
}
