using Fortress.Realtime.Native;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace Fortress.Realtime.Sources;

/// <summary>
/// Programas y archivos, contados por el propio núcleo de Windows (ETW del kernel): quién abrió qué
/// programa y qué programa creó, escribió, renombró o borró cada archivo.
/// </summary>
public sealed class EtwActivitySource(string sessionName) : IActivitySource
{
    /// <summary>CreateDisposition de los que crean o reemplazan el archivo (no los que solo lo abren).</summary>
    private static readonly HashSet<int> Creating = [0 /* SUPERSEDE */, 2 /* CREATE */, 4 /* OVERWRITE */, 5 /* OVERWRITE_IF */];

    public string Id => "etw";
    public string Name => "Núcleo de Windows (ETW)";
    public bool ProvidesProcessIds => true;

    public Task RunAsync(Action<ActivityEvent> emit, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(emit);

        // Sin administrador no hay sesión del kernel; se dice antes de lanzar el hilo.
        if (!OperatingSystem.IsWindows() || TraceEventSession.IsElevated() != true)
            throw new SourceUnavailableException("Ver programas y archivos desde el núcleo solo funciona con el programa instalado (o abierto como administrador).");

        // Process() no vuelve hasta que se para la sesión: todo en un hilo propio.
        return Task.Factory.StartNew(() =>
        {
            // Una sesión que quedó de otro arranque da «ya se está ejecutando»: se cierra esa.
            TraceEventSession.GetActiveSession(sessionName)?.Stop(noThrow: true);

            using var session = new TraceEventSession(sessionName) { StopOnDispose = true };
            session.EnableKernelProvider(
                KernelTraceEventParser.Keywords.Process | KernelTraceEventParser.Keywords.FileIOInit | KernelTraceEventParser.Keywords.FileIO);

            var kernel = session.Source.Kernel;
            kernel.ProcessStart += (ProcessTraceData d) => emit(new ProcessStarted(d.ProcessID, d.ParentID,
                ProcessNative.ImagePath(d.ProcessID) ?? d.ImageFileName, d.CommandLine, d.TimeStamp.ToUniversalTime()));
            kernel.ProcessStop += (ProcessTraceData d) => emit(new ProcessExited(d.ProcessID, d.TimeStamp.ToUniversalTime()));
            kernel.FileIOCreate += (FileIOCreateTraceData d) =>
            {
                if (Creating.Contains((int)d.CreateDisposition) && d.FileName.Length > 0)
                    emit(new FileActivity(FileChange.Created, d.FileName, null, d.ProcessID, d.TimeStamp.ToUniversalTime()));
            };
            kernel.FileIOWrite += (FileIOReadWriteTraceData d) => File(emit, FileChange.Changed, d.FileName, d.ProcessID, d.TimeStamp);
            kernel.FileIODelete += (FileIOInfoTraceData d) => File(emit, FileChange.Deleted, d.FileName, d.ProcessID, d.TimeStamp);
            kernel.FileIORename += (FileIOInfoTraceData d) => File(emit, FileChange.Renamed, d.FileName, d.ProcessID, d.TimeStamp);

            using var reg = ct.Register(() => session.Stop(noThrow: true));
            session.Source.Process();
            ct.ThrowIfCancellationRequested();
            throw new InvalidOperationException("La sesión ETW del núcleo se cerró sola.");
        }, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private static void File(Action<ActivityEvent> emit, FileChange change, string name, int pid, DateTime time)
    {
        // Las operaciones sin nombre resuelto (archivos abiertos antes de la sesión) no se pueden atribuir a una ruta.
        if (name.Length > 0)
            emit(new FileActivity(change, name, null, pid > 0 ? pid : null, time.ToUniversalTime()));
    }
}
