namespace Fortress.Engine.Scanning;

/// <summary>El acceso a los archivos que usan el análisis, la cuarentena y la bóveda: el disco real o el de quien pide.</summary>
public interface IFileAccess
{
    FileStream OpenRead(string path);
    FileAttributes GetAttributes(string path);
    IEnumerable<FileSystemInfo> List(string directory);
    void Delete(string path);
    void CreateNew(string path, ReadOnlySpan<byte> content);
    void Move(string source, string destination);
}

/// <summary>El disco real, sin intermediarios.</summary>
public sealed class DirectFileAccess : IFileAccess
{
    public static readonly DirectFileAccess Instance = new();

    // Abrir para leer comparte lectura, escritura y borrado: otro proceso puede tener el archivo abierto
    // y leerlo no debe impedir que se borre.
    private static readonly FileShare Sharing = FileShare.ReadWrite | FileShare.Delete;

    /// <summary>
    /// BufferSize 0 turns off FileStream's own buffering. SequentialScan hints that the file is
    /// read front to back.
    /// </summary>
    public FileStream OpenRead(string path) => new(path, new FileStreamOptions
    {
        Mode = FileMode.Open, Access = FileAccess.Read, Share = Sharing,
        Options = FileOptions.SequentialScan, BufferSize = 0,
    });

    /// <summary>Atributos del archivo sin abrirlo.</summary>
    public FileAttributes GetAttributes(string path) => File.GetAttributes(path);

    /// <summary>
    /// ToList enumerates right away. Hidden and system entries are included, and inaccessible ones
    /// are skipped.
    /// </summary>
    public IEnumerable<FileSystemInfo> List(string directory) => new DirectoryInfo(directory)
        .EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None, ReturnSpecialDirectories = false })
        .ToList();

    public void Delete(string path) => File.Delete(path);

    public void CreateNew(string path, ReadOnlySpan<byte> content)
    {
        // CreateNew throws if the file already exists, so an existing file is never replaced.
        using var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        f.Write(content);
    }

    // Nunca sobrescribe un destino que ya exista.
    public void Move(string source, string destination) => File.Move(source, destination, overwrite: false);
}
