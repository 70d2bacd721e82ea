namespace Fortress.Engine;

/// <summary>
/// Que cosa es un archivo se decide mirando primero dentro de los propios bytes.
/// La extension solo cuenta para reconocer scripts.
/// </summary>
public static class FileClassifier
{
    /// <summary>
    /// Entries include the leading dot to match Path.GetExtension. Matching ignores case, so ".PS1"
    /// also counts.
    /// </summary>
    public static readonly IReadOnlySet<string> ScriptExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".ps1", ".psm1", ".psd1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".bat", ".cmd",
    };

    // PE empieza por "MZ"; con menos de 64 bytes no cabe la cabecera DOS.
    public static FileKind Classify(string path, ReadOnlySpan<byte> head)
    {
        if (head.Length >= 64 && head[0] == 'M' && head[1] == 'Z')
            return FileKind.PortableExecutable;
        if (head.StartsWith("PK\x03\x04"u8) || head.StartsWith("Rar!"u8) || head.StartsWith<byte>([0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C])
            || head.StartsWith<byte>([0x1F, 0x8B]) || head.StartsWith("BZh"u8) || head.StartsWith<byte>([0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00])
            || (head.Length > 262 && head.Slice(257, 5).SequenceEqual("ustar"u8)))
            return FileKind.Archive;
        if (head.StartsWith("%PDF"u8) || head.StartsWith<byte>([0xD0, 0xCF, 0x11, 0xE0]))
            return FileKind.Document;
        // The extension is checked only after every byte signature, so a ".js" file whose bytes
        // start with "PK\x03\x04" is classified as an archive.
        if (ScriptExtensions.Contains(Path.GetExtension(path)) || head.StartsWith("#!"u8))
            return FileKind.Script;
        return FileKind.Unknown;
    }
}
