using Fortress.Engine.Engines;

namespace Fortress.Defense.Ransomware;

/// <summary>Una versión guardada en la bóveda: qué ruta, qué contenido, cuánto ocupa y de cuándo es.</summary>
public sealed record VaultVersion(long Id, string Path, string Sha256, long Size, DateTimeOffset Time);

/// <summary>
/// ¿El documento sigue siendo lo que dice su extensión? Se mira la cabecera: un formato conocido
/// cuyos bytes se volvieron opacos (datos al azar, como los que deja un cifrado) está roto.
/// </summary>
public static class DocumentIntegrity
{
    /// <summary>Las cabeceras de los formatos que se reconocen, por extensión.</summary>
    private static readonly Dictionary<string, byte[][]> Magic = new(StringComparer.OrdinalIgnoreCase)
    {
        [".docx"] = [[0x50, 0x4B, 0x03, 0x04]], [".xlsx"] = [[0x50, 0x4B, 0x03, 0x04]], [".pptx"] = [[0x50, 0x4B, 0x03, 0x04]],
        [".odt"] = [[0x50, 0x4B, 0x03, 0x04]], [".ods"] = [[0x50, 0x4B, 0x03, 0x04]], [".odp"] = [[0x50, 0x4B, 0x03, 0x04]],
        [".zip"] = [[0x50, 0x4B, 0x03, 0x04], [0x50, 0x4B, 0x05, 0x06]],
        [".doc"] = [[0xD0, 0xCF, 0x11, 0xE0]], [".xls"] = [[0xD0, 0xCF, 0x11, 0xE0]], [".ppt"] = [[0xD0, 0xCF, 0x11, 0xE0]],
        [".pdf"] = ["%PDF"u8.ToArray()], [".rtf"] = ["{\\rtf"u8.ToArray()],
        [".jpg"] = [[0xFF, 0xD8, 0xFF]], [".jpeg"] = [[0xFF, 0xD8, 0xFF]], [".png"] = [[0x89, 0x50, 0x4E, 0x47]],
        [".gif"] = ["GIF8"u8.ToArray()], [".bmp"] = ["BM"u8.ToArray()], [".psd"] = ["8BPS"u8.ToArray()],
        [".tif"] = [[0x49, 0x49, 0x2A, 0x00], [0x4D, 0x4D, 0x00, 0x2A]], [".tiff"] = [[0x49, 0x49, 0x2A, 0x00], [0x4D, 0x4D, 0x00, 0x2A]],
        [".rar"] = ["Rar!"u8.ToArray()], [".7z"] = [[0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C]],
    };

    /// <summary>Texto plano: no tiene cabecera, pero tampoco bytes al azar.</summary>
    private static readonly HashSet<string> Text = new(StringComparer.OrdinalIgnoreCase) { ".txt", ".csv", ".md", ".sql" };

    /// <summary>
    /// Intacto si la cabecera es la de su formato (o, si es texto, no es opaco); roto si no lo es y
    /// su contenido es opaco; desconocido si no hay con qué comparar.
    /// </summary>
    public static DocumentState Check(string path, ReadOnlySpan<byte> content)
    {
        if (content.IsEmpty)
            return DocumentState.Unknown;
        var ext = Path.GetExtension(path);
        if (Magic.TryGetValue(ext, out var heads))
        {
            foreach (var head in heads)
                if (content.StartsWith(head))
                    return DocumentState.Intact;
            return Opaque(content) ? DocumentState.Broken : DocumentState.Unknown;
        }
        if (Text.Contains(ext))
            return Opaque(content) ? DocumentState.Broken : DocumentState.Intact;
        return DocumentState.Unknown;
    }

    /// <summary>
    /// Datos casi al azar: la entropía de los primeros 4 KB roza el máximo que permite su tamaño.
    /// Con menos de 128 bytes no se puede decir.
    /// </summary>
    private static bool Opaque(ReadOnlySpan<byte> content)
    {
        var head = content[..Math.Min(content.Length, 4096)];
        if (head.Length < 128)
            return false;
        return PeAnalyzer.Entropy(head) >= Math.Min(7.0, Math.Log2(head.Length) - 1.0);
    }
}
