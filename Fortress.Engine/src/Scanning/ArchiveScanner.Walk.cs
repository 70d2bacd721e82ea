using SharpCompress.Archives;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Xz;
using SharpCompress.Readers;

namespace Fortress.Engine.Scanning;

public static partial class ArchiveScanner
{
    /// <summary>
    /// Abre un comprimido (zip, rar, 7z, tar, gz, bz2, xz) y pasa cada elemento a <see cref="Entry"/>.
    /// Un comprimido que no se deja abrir o que se corta a la mitad deja el resultado incompleto.
    /// </summary>
    private static void Walk(Stream archive, string where, int depth,
        Func<string, ReadOnlyMemory<byte>, CancellationToken, FileScanResult> scan, State s, List<Finding> findings, CancellationToken ct)
    {
        try
        {
            IArchive? opened = null;
            try { opened = ArchiveFactory.Open(archive, new ReaderOptions { LeaveStreamOpen = true }); }
            catch (InvalidOperationException) { archive.Position = 0; }

            if (opened is null)
            {
                // bz2 y xz comprimen un solo archivo, sin lista de elementos: es uno, con el nombre
                // sin la extensión (un .tar.bz2 da un .tar, que se vuelve a abrir como comprimido).
                Func<Stream>? single = BZip2Stream.IsBZip2(archive)
                    ? () => new BZip2Stream(archive, CompressionMode.Decompress, true) : null;
                archive.Position = 0;
                if (single is null && XZStream.IsXZStream(archive))
                    single = () => new XZStream(archive);
                archive.Position = 0;
                if (single is null) { s.Incomplete = true; return; }
                Entry(Path.GetFileNameWithoutExtension(where), false, single, where, depth, scan, s, findings, ct);
                return;
            }

            using (opened)
                foreach (var entry in opened.Entries.Where(e => !e.IsDirectory))
                    if (!Entry(entry.Key, entry.IsEncrypted, entry.OpenEntryStream, where, depth, scan, s, findings, ct))
                        return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // Dañado, truncado o de un formato que no se sabe leer: lo que no se vio no cuenta como limpio.
            s.Incomplete = true;
        }
    }
}
