/*
 * Writes log entries at Information level and above to a file in a given directory, one JSON
 * object per line, and rotates it into numbered backups when the next line would pass the size
 * limit. Each logger created for a category hands its message to the provider's Write. Write
 * serializes the entry outside the lock, then appends it under one shared lock. That same lock
 * also guards rotation, the size total and disposal. IO and permission errors while writing are
 * swallowed.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Logging;

public sealed class JsonFileLoggerProvider : ILoggerProvider
{
    public const string FileName = "fortress.log";

    private readonly string _directory;
    private readonly long _maxBytes;
    private readonly object _lock = new();
    private StreamWriter? _writer;
    private bool _disposed;

    public JsonFileLoggerProvider(string directory, long maxBytes = 5 * 1024 * 1024, int maxFiles = 10)
    {
        // A maxBytes below 1024 or a maxFiles below 1 throws here. The directory is created up
        // front so that Open can append without checking for it.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1024L);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFiles, 1);

        _directory = directory;
        _maxBytes = maxBytes;
        MaxFiles = maxFiles;
        System.IO.Directory.CreateDirectory(directory);
    }

    /// <summary>Cantidad máxima de archivos: el actual más los respaldos rotados.</summary>
    public int MaxFiles { get; }

    /// <summary>Archivo que recibe las escrituras.</summary>
    public string CurrentFile => Path.Combine(_directory, FileName);

    /// <summary>Directorio de los registros.</summary>
    public string Directory => _directory;

    /// <summary>Tamaño total en disco: el archivo activo más todos los respaldos rotados.</summary>
    public long TotalBytes()
    {
        lock (_lock)
        {
            _writer?.Flush();
            // After the flush, the open stream's length is exact. With no writer yet, the file on
            // disk is measured, or 0 is used if it is absent.
            long current = _writer?.BaseStream.Length
                ?? (File.Exists(CurrentFile) ? new FileInfo(CurrentFile).Length : 0);
            // The pattern fortress*.log also matches fortress.log itself, so that file is excluded
            // by name to avoid counting it twice. For example, a 300-byte active file and a
            // 5000-byte fortress.1.log give 5300.
            return current + new DirectoryInfo(_directory)
                .EnumerateFiles("fortress*.log")
                .Where(f => !string.Equals(f.Name, FileName, StringComparison.OrdinalIgnoreCase))
                .Sum(f => f.Length);
        }
    }

    public ILogger CreateLogger(string categoryName) => new JsonFileLogger(this, categoryName);

    internal void Write(LogLevel level, string category, EventId eventId, string message, Exception? exception)
    {
        // Serializing before taking the lock keeps the locked section limited to file work.
        string line = Serialize(level, category, eventId, message, exception);

        lock (_lock)
        {
            // After Dispose, writes are dropped, so a logger still held during shutdown cannot
            // reopen the file.
            if (_disposed)
            {
                return;
            }

            try
            {
                _writer ??= Open();
                // Two bytes are allowed for the line end. With maxBytes 1024, a 1000-byte file and
                // a 30-byte line give 1032, which is over the limit, so the file rotates before
                // the write.
                if (_writer.BaseStream.Length + Encoding.UTF8.GetByteCount(line) + 2 > _maxBytes)
                {
                    Rotate();
                }
                _writer.WriteLine(line);
                _writer.Flush();
            }
            catch (IOException)
            {
                // El registro no debe derribar al programa.
            }
            catch (UnauthorizedAccessException)
            {
                // Sin permiso de escritura no hay registro; tampoco debe romperse nada.
            }
        }
    }

    private static string Serialize(LogLevel level, string category, EventId eventId, string message, Exception? exception)
    {
        using MemoryStream stream = new();
        // The JSON writer is disposed in its own block so its buffered output reaches the stream
        // before ToArray reads it.
        using (Utf8JsonWriter w = new(stream))
        {
            w.WriteStartObject();
            w.WriteString("t", DateTimeOffset.UtcNow);
            w.WriteString("level", level.ToString());
            w.WriteString("category", category);
            // An event id of 0 is left out of the object, just as a missing exception is.
            if (eventId.Id != 0)
            {
                w.WriteNumber("eventId", eventId.Id);
            }
            w.WriteString("message", message);
            if (exception is not null)
            {
                w.WriteString("exception", exception.ToString());
            }
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Append mode creates the file if it is missing and writes at its end. Sharing read, write and
    /// delete lets other processes read or remove the log while it is open. UTF-8 without a BOM
    /// keeps every line plain JSON.
    /// </summary>
    private StreamWriter Open() => new(
        new FileStream(CurrentFile, FileMode.Append, FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete),
        new UTF8Encoding(false));

    private void Rotate()
    {
        // Se elimina fortress.{MaxFiles-1}.log, los demás respaldos suben un número
        // ({i}.log -> {i+1}.log) y el que venía escribiendo pasa a ser el 1.log, salvo
        // que con un solo archivo permitido solo hay que empezar uno nuevo.
        _writer?.Dispose();
        // The writer is cleared before any file is moved, so if a move or delete throws, the next
        // Write reopens the file through ??= instead of using a disposed writer.
        _writer = null;

        string oldest = Path.Combine(_directory, $"fortress.{MaxFiles - 1}.log");
        if (File.Exists(oldest))
        {
            File.Delete(oldest);
        }
        // Counting down frees each target name before the move into it. With MaxFiles 3,
        // fortress.2.log is deleted, fortress.1.log becomes fortress.2.log and fortress.log
        // becomes fortress.1.log.
        for (int i = MaxFiles - 2; i >= 1; i--)
        {
            string from = Path.Combine(_directory, $"fortress.{i}.log");
            if (File.Exists(from))
            {
                File.Move(from, Path.Combine(_directory, $"fortress.{i + 1}.log"));
            }
        }
        if (MaxFiles > 1)
        {
            File.Move(CurrentFile, Path.Combine(_directory, "fortress.1.log"));
        }
        else
        {
            File.Delete(CurrentFile);
        }

        _writer = Open();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Setting the flag under the write lock guarantees that no write is in progress or can
            // start once the writer is closed.
            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }

    private sealed class JsonFileLogger : ILogger
    {
        private readonly JsonFileLoggerProvider _provider;
        private readonly string _category;

        public JsonFileLogger(JsonFileLoggerProvider provider, string category)
        {
            _provider = provider;
            _category = category;
        }

        /// <summary>
        /// Scopes are ignored, so no scope state reaches the output.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            ArgumentNullException.ThrowIfNull(formatter);
            // The formatter runs only for enabled levels, so filtered messages cost no string
            // building.
            if (IsEnabled(logLevel))
            {
                _provider.Write(logLevel, _category, eventId, formatter(state, exception), exception);
            }
        }
    }
}
