/*
 * Checks a file's Authenticode signature with WinVerifyTrust's generic verify action. It passes
 * the path together with the already-open handle, without UI or revocation checking and with
 * cache-only URL retrieval. A second call with the close action releases the state that the check
 * opened. The handle is reference-counted for the whole call so that it cannot be closed while
 * native code holds its raw value.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Fortress.Engine.Native;

/// <summary>
/// Authenticode check of a file through WinVerifyTrust, on the handle the scanner already holds,
/// so the file that is checked is the one that was read.
/// </summary>
public static partial class WinTrust
{
    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// The UI, revocation, union, and state-action codes written into the Data fields.
    /// </summary>
    private const uint UiNone = 2, RevokeNone = 0, ChoiceFile = 1, StateVerify = 1, StateClose = 2;
    /// <summary>
    /// These provider flags skip revocation checks and restrict URL retrieval to the cache.
    /// </summary>
    private const uint RevocationCheckNone = 0x10, CacheOnlyUrlRetrieval = 0x1000;

    /// <summary>
    /// FileInfo and Data follow the native WINTRUST_FILE_INFO and WINTRUST_DATA layouts. Each Size
    /// field is set from sizeof, so adding or reordering fields changes what native code reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo
    {
        public uint Size;
        public nint FilePath;
        public nint File;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Data
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [LibraryImport("wintrust.dll", EntryPoint = "WinVerifyTrust")]
    private static partial int WinVerifyTrust(nint window, ref Guid action, ref Data data);

    /// <summary>True only when Windows trusts the file's signature; false off Windows or on any failure.</summary>
    public static unsafe bool IsValidlySigned(string path, SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows() || handle.IsInvalid)
            return false;

        var added = false;
        var name = Marshal.StringToHGlobalUni(path);
        try
        {
            // The added flag records whether the AddRef succeeded, so finally releases only a
            // reference that was actually taken.
            handle.DangerousAddRef(ref added);
            // Data.File points to this stack local, which stays valid across both native calls.
            var file = new FileInfo { Size = (uint)sizeof(FileInfo), FilePath = name, File = handle.DangerousGetHandle() };
            var data = new Data
            {
                Size = (uint)sizeof(Data), UiChoice = UiNone, RevocationChecks = RevokeNone, UnionChoice = ChoiceFile,
                File = (nint)(&file), StateAction = StateVerify, ProvFlags = RevocationCheckNone | CacheOnlyUrlRetrieval,
            };
            var action = GenericVerifyV2;
            var result = WinVerifyTrust(-1, ref action, ref data);
            // The state opened by the check is always released.
            data.StateAction = StateClose;
            // The close call's result is ignored; only the verification result decides the answer.
            WinVerifyTrust(-1, ref action, ref data);
            return result == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without wintrust.dll or its entry point, the file counts as unsigned.
            return false;
        }
        finally
        {
            if (added) handle.DangerousRelease();
            Marshal.FreeHGlobal(name);
        }
    }
}
