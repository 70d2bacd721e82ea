// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists only on
// Windows. Off Windows the core builds with this file instead of the NuGet package: the same types
// and the two members the code calls. It protects for real, with AES-256-GCM under a random key of
// its own per scope, kept in a file readable only by its owner; the optional entropy is bound as
// associated data, so the wrong entropy or scope fails like DPAPI does, with a CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private static readonly object Gate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[userData.Length];
        using (var aes = new AesGcm(Key(scope), 16))
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 28)
            throw new CryptographicException("Datos protegidos no válidos.");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(scope), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }

    /// <summary>The scope's key: the machine's is shared by every process of this machine, the user's by that user.</summary>
    private static byte[] Key(DataProtectionScope scope)
    {
        var folder = scope == DataProtectionScope.LocalMachine
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), "fortress-dpapi")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "fortress-dpapi");
        try { Directory.CreateDirectory(folder); }
        catch (UnauthorizedAccessException) { folder = Path.Combine(Path.GetTempPath(), "fortress-dpapi-" + Environment.UserName); Directory.CreateDirectory(folder); }
        var file = Path.Combine(folder, scope == DataProtectionScope.LocalMachine ? "machine.key" : "user.key");
        lock (Gate)
        {
            if (File.Exists(file))
                return File.ReadAllBytes(file);
            var key = RandomNumberGenerator.GetBytes(32);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            try
            {
                using var f = new FileStream(file, options);
                f.Write(key);
                return key;
            }
            catch (IOException) when (File.Exists(file))
            {
                // Another process created it first: that one is the key.
                return File.ReadAllBytes(file);
            }
        }
    }
}
