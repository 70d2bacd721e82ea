/*
 * Reads process and machine state from Windows for the monitor through native calls, and falls
 * back to System.Diagnostics.Process on other systems. Take lists every process in one
 * NtQuerySystemInformation buffer by walking its linked entries into RawProcess records. The other
 * helpers each open a limited-query handle to one pid, ask one question and close the handle in a
 * finally block. Most helpers return null, false or (0, 0) when Windows refuses or the platform is
 * not Windows, instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Fortress.Realtime.Native;

namespace Fortress.Realtime.Monitor;

/// <summary>Un proceso en una muestra: tiempos en unidades de 100 ns y la hora de arranque como FILETIME.</summary>
public sealed record RawProcess(int Pid, int ParentPid, string Name, long CreateTime, long CpuTime, long IoBytes, long PrivateMemory);

/// <summary>
/// Lo que el monitor pregunta a Windows: todos los procesos de una sola vez
/// (NtQuerySystemInformation), la memoria del equipo, el dueño, la ruta, la línea de orden y la firma.
/// </summary>
public static partial class ProcessSnapshot
{
    private const int SystemProcessInformation = 5;
    private const int ProcessCommandLineInformation = 60;
    /// <summary>
    /// This is unchecked because, read as unsigned, the value is above int.MaxValue. It stays an
    /// int so it compares directly with the int status that ntdll returns.
    /// </summary>
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);
    private const uint TokenQuery = 0x0008;

    /// <summary>SYSTEM_PROCESS_INFORMATION hasta los contadores de E/S.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        /// <summary>
        /// The struct is only read through a pointer into the query buffer and is never copied by
        /// size, so declaring fields up to the transfer counts is enough. The order and width of
        /// each field must match the native layout, or every later field reads the wrong bytes.
        /// </summary>
        public uint NextEntryOffset;
        public uint NumberOfThreads;
        public long WorkingSetPrivateSize;
        public uint HardFaultCount;
        public uint NumberOfThreadsHighWatermark;
        public ulong CycleTime;
        public long CreateTime;
        /// <summary>
        /// CreateTime, UserTime and KernelTime count 100 ns units. TakeNative adds the last two
        /// together to get the CPU time.
        /// </summary>
        public long UserTime;
        public long KernelTime;
        public ushort NameLength;
        public ushort NameMaximumLength;
        /// <summary>
        /// NameBuffer points at UTF-16 text, and NameLength counts bytes, not characters.
        /// </summary>
        public nint NameBuffer;
        public int BasePriority;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
        public uint HandleCount;
        public uint SessionId;
        public nint UniqueProcessKey;
        public nint PeakVirtualSize;
        public nint VirtualSize;
        public uint PageFaultCount;
        public nint PeakWorkingSetSize;
        public nint WorkingSetSize;
        public nint QuotaPeakPagedPoolUsage;
        public nint QuotaPagedPoolUsage;
        public nint QuotaPeakNonPagedPoolUsage;
        public nint QuotaNonPagedPoolUsage;
        public nint PagefileUsage;
        public nint PeakPagefileUsage;
        public nint PrivatePageCount;
        public long ReadOperationCount;
        public long WriteOperationCount;
        public long OtherOperationCount;
        public long ReadTransferCount;
        public long WriteTransferCount;
        public long OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        /// <summary>
        /// The call requires Length to hold the struct size first, which Memory sets.
        /// </summary>
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtQuerySystemInformation(int infoClass, void* info, int length, out int returned);

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtQueryInformationProcess(nint process, int infoClass, void* info, int length, out int returned);

    [LibraryImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalMemoryStatus(ref MemoryStatus status);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(nint process, uint access, out nint token);

    /// <summary>Todos los procesos; fuera de Windows, lo que dice <see cref="Process"/>.</summary>
    public static IReadOnlyList<RawProcess> Take() => OperatingSystem.IsWindows() ? TakeNative() : TakeManaged();

    private static unsafe List<RawProcess> TakeNative()
    {
        // The buffer starts at 1 MiB and only ever grows.
        var size = 1 << 20;
        while (true)
        {
            var buffer = new byte[size];
            fixed (byte* p = buffer)
            {
                // On a length mismatch, the next size is the larger of double the size and needed
                // plus 64 KiB. With 1 MiB and needed = 1.1 MiB, the retry uses 2 MiB. With needed
                // = 3 MiB, it uses 3 MiB + 64 KiB.
                var status = NtQuerySystemInformation(SystemProcessInformation, p, size, out var needed);
                // La lista crece entre la pregunta y la respuesta: se pide con margen y se repite.
                if (status == StatusInfoLengthMismatch) { size = Math.Max(size * 2, needed + (64 << 10)); continue; }
                // Any other non-zero status is not retried.
                if (status != 0) throw new Win32Exception($"NtQuerySystemInformation 0x{status:X8}");

                var list = new List<RawProcess>();
                for (var offset = 0; ; )
                {
                    // NextEntryOffset is relative to the current entry, so the offsets add up as
                    // the walk goes from one entry to the next.
                    var info = (ProcessInformation*)(p + offset);
                    var pid = (int)info->UniqueProcessId;
                    // An entry with no name buffer is named Idle for pid 0 and System otherwise.
                    // For a named entry, NameLength is halved to get characters, so 24 bytes give
                    // a 12-character name.
                    var name = info->NameBuffer == 0 ? (pid == 0 ? "Idle" : "System")
                        : new string((char*)info->NameBuffer, 0, info->NameLength / 2);
                    // CpuTime adds user and kernel time, IoBytes adds the read, write and other
                    // transfer counts, and private memory comes from PrivatePageCount.
                    list.Add(new RawProcess(pid, (int)info->InheritedFromUniqueProcessId, name, info->CreateTime,
                        info->UserTime + info->KernelTime,
                        info->ReadTransferCount + info->WriteTransferCount + info->OtherTransferCount,
                        (long)info->PrivatePageCount));
                    // An offset of zero marks the last entry.
                    if (info->NextEntryOffset == 0) return list;
                    offset += (int)info->NextEntryOffset;
                }
            }
        }
    }

    /// <summary>
    /// In this fallback, the parent pid and the I/O bytes are always 0. A process whose name, start
    /// time or CPU time throws one of the listed exceptions is left out.
    /// </summary>
    private static List<RawProcess> TakeManaged()
    {
        var list = new List<RawProcess>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    list.Add(new RawProcess(p.Id, 0, p.ProcessName, p.StartTime.ToFileTimeUtc(),
                        p.TotalProcessorTime.Ticks, 0, p.PrivateMemorySize64));
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }
        return list;
    }

    /// <summary>Memoria física en uso y libre, en bytes; (0, 0) si no se puede saber.</summary>
    public static (long Used, long Available) Memory()
    {
        if (!OperatingSystem.IsWindows()) return (0, 0);
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        // Used is total minus available physical memory, so 16 GiB total with 6 GiB free gives (10
        // GiB, 6 GiB).
        return GlobalMemoryStatus(ref status)
            ? ((long)(status.TotalPhys - status.AvailPhys), (long)status.AvailPhys)
            : (0, 0);
    }

    /// <summary>El SID y la cuenta del dueño del proceso; (null, null) si Windows no lo deja ver.</summary>
    public static (string? Sid, string? Account) Owner(int pid)
    {
        if (!OperatingSystem.IsWindows()) return (null, null);
        // A limited-query handle is enough to open the token. A result of 0 means Windows refused
        // or the pid no longer exists.
        var process = ProcessNative.OpenProcess(ProcessNative.QueryLimitedInformation, false, pid);
        if (process == 0) return (null, null);
        try
        {
            // The token handle is closed in its own finally, before the outer finally closes the
            // process handle.
            if (!OpenProcessToken(process, TokenQuery, out var token)) return (null, null);
            try
            {
                using var identity = new WindowsIdentity(token);
                string? account = null;
                // Translating the SID to an account name can fail on its own; the SID is still
                // returned, with a null account.
                try { account = identity.Name; }
                catch (SystemException) { }
                return (identity.User?.Value, account);
            }
            finally { ProcessNative.CloseHandle(token); }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or ArgumentException or SystemException) { return (null, null); }
        finally { ProcessNative.CloseHandle(process); }
    }

    /// <summary>
    /// This delegates to ProcessNative.ImagePath, which returns null off Windows and for pids up to
    /// 4.
    /// </summary>
    public static string? ImagePath(int pid) => ProcessNative.ImagePath(pid);

    /// <summary>Si la firma digital del ejecutable es válida; false si no se puede comprobar.</summary>
    public static bool HasValidSignature(string path)
    {
        try
        {
            // Sharing read, write and delete lets a file that another program holds open still be
            // checked. The open handle goes to WinTrust together with the path.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Fortress.Engine.Native.WinTrust.IsValidlySigned(path, f.SafeFileHandle);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>La hora de arranque (FILETIME, UTC) como fecha.</summary>
    public static DateTimeOffset ToDate(long createTime) =>
        createTime <= 0 ? DateTimeOffset.UnixEpoch : DateTimeOffset.FromFileTime(createTime).ToUniversalTime();

    /// <summary>La línea de orden con que se abrió el proceso, o null si no se puede leer.</summary>
    public static unsafe string? CommandLine(int pid)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var process = ProcessNative.OpenProcess(ProcessNative.QueryLimitedInformation, false, pid);
        if (process == 0) return null;
        try
        {
            // La respuesta es un UNICODE_STRING seguido de su texto, dentro del mismo búfer.
            var buffer = stackalloc byte[8192];
            // Any non-zero status returns null, and nothing retries with a buffer larger than 8192
            // bytes.
            if (NtQueryInformationProcess(process, ProcessCommandLineInformation, buffer, 8192, out _) != 0) return null;
            // The first two bytes hold the length of the text in bytes.
            var length = *(ushort*)buffer;
            // The text pointer follows the two ushort lengths, padded to pointer alignment, so it
            // is read at offset nint.Size: 8 on 64-bit and 4 on 32-bit.
            var text = *(nint*)(buffer + nint.Size);
            // Halving the byte count gives characters, so a Length of 40 yields 20 characters.
            return text == 0 ? null : new string((char*)text, 0, length / 2);
        }
        finally { ProcessNative.CloseHandle(process); }
    }
}
