using System.Runtime.InteropServices;

namespace Fortress.Realtime;

/// <summary>
/// Who spawned what — read on demand, for the processes that were running before we connected and for the
/// ones whose start event arrived without a parent.
/// </summary>
/// <remarks>
/// The parent pid is read through NtQueryInformationProcess, which is not documented, so it is behind one
/// method with one meaning and nothing else: the parent pid, or 0 where the question cannot be answered.
/// </remarks>
internal static partial class ProcessTree
{
    private const int ProcessBasicInformation = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct BasicInformation
    {
        /// <summary>
        /// Field order and width must match the native PROCESS_BASIC_INFORMATION layout; nint keeps
        /// each field pointer-sized on both 32- and 64-bit, giving 24 or 48 bytes.
        /// </summary>
        public nint ExitStatus;
        public nint PebBaseAddress;
        public nint AffinityMask;
        public nint BasePriority;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
    }

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtQueryInformationProcess(
        nint process,
        int infoClass,
        void* info,
        uint length,
        out uint returned);

    /// <summary>
    /// The parent pid of the process behind this handle, or 0 where that cannot be said.
    /// </summary>
    public static unsafe int ParentPid(nint processHandle)
    {
        var info = new BasicInformation();
        // Any nonzero NTSTATUS, including an access-denied handle, becomes the documented 0 rather
        // than an exception.
        if (NtQueryInformationProcess(
                processHandle,
                ProcessBasicInformation,
                &info,
                (uint)sizeof(BasicInformation),
                out _) != 0)
            return 0;

        // The value is pointer-sized but pids fit in an int, so the narrowing keeps the number
        // unchanged.
        return (int)info.InheritedFromUniqueProcessId;
    }
}
