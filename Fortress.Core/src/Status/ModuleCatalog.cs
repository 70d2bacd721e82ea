using Fortress.Contracts;

namespace Fortress.Core.Status;

/// <summary>
/// La ficha de módulos del equipo, armada con el estado vivo de los hosts: cada módulo con su id
/// y un estado de <see cref="ModuleStates"/>. La usan el agente de la nube y <c>status.get</c>.
/// </summary>
public static class ModuleCatalog
{
    /// <summary>
    /// Lo que se puede tener es <see cref="ModuleStates.NotImplemented"/> mientras no está; lo que
    /// se enciende y apaga, <see cref="ModuleStates.Disabled"/> cuando está apagado.
    /// </summary>
    public static IReadOnlyList<ModuleStatus> Current(
        bool realtimeAvailable, bool quarantineAvailable, bool watchingFiles, bool watchingProcesses,
        bool processShieldEnabled, bool protectedFolderAvailable, bool firewallAvailable, bool networkShieldEnabled,
        bool usbShieldEnabled, bool antiRansomwareEnabled, bool scanSchedulerAvailable, bool updateAvailable,
        bool sourceUpdatesInstalled, bool urlFilterEnabled)
    {
        static string Available(bool on) => on ? ModuleStates.Active : ModuleStates.NotImplemented;
        static string Enabled(bool on) => on ? ModuleStates.Active : ModuleStates.Disabled;

        return
        [
            new("realtime", realtimeAvailable ? Enabled(watchingFiles || watchingProcesses) : ModuleStates.NotImplemented),
            new("file_watch", Enabled(watchingFiles)),
            new("process_watch", Enabled(watchingProcesses)),
            new("process_shield", Enabled(processShieldEnabled)),
            new("quarantine", Available(quarantineAvailable)),
            new("protected_folders", Enabled(protectedFolderAvailable)),
            new("firewall", Enabled(firewallAvailable)),
            new("network_shield", Enabled(networkShieldEnabled)),
            new("usb_shield", Enabled(usbShieldEnabled)),
            new("anti_ransomware", antiRansomwareEnabled ? Enabled(protectedFolderAvailable) : ModuleStates.NotImplemented),
            new("scan_scheduler", Available(scanSchedulerAvailable)),
            new("update", Available(updateAvailable)),
            new("source_updates", Available(sourceUpdatesInstalled)),
            new("url_filter", urlFilterEnabled ? ModuleStates.Active : ModuleStates.NotImplemented),
        ];
    }
}
