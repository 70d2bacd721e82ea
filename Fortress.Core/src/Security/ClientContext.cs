using System.Runtime.Versioning;
using System.Security.Principal;
using Fortress.Engine.Scanning;
using Microsoft.Win32.SafeHandles;

namespace Fortress.Core.Security;

/// <summary>
/// Quien está al otro lado de la tubería: su SID, si es administrador y un nombre para el registro.
/// <see cref="FileAccess"/> lee y escribe como esa persona (en Windows, suplantando al cliente de la
/// tubería); hecho con valores sueltos, como lo hace una prueba o el puente del navegador, lee y
/// escribe como el propio servicio.
/// </summary>
public sealed class ClientContext
{
    private readonly SafeAccessTokenHandle? _token;

    public ClientContext(string userSid, bool isAdministrator, string displayName, SafeAccessTokenHandle? token = null)
    {
        UserSid = userSid;
        IsAdministrator = isAdministrator;
        DisplayName = displayName;
        _token = token;
    }

    public string UserSid { get; }
    public bool IsAdministrator { get; }

    /// <summary>Cómo se nombra a esta persona en el registro de eventos («DOMINIO\usuario»).</summary>
    public string DisplayName { get; }

    /// <summary>El acceso a los archivos con los permisos de quien pide.</summary>
    public IFileAccess FileAccess() =>
        _token is { IsInvalid: false } t && OperatingSystem.IsWindows() ? new ImpersonatedFileAccess(t) : DirectFileAccess.Instance;

    /// <summary>El cliente de Windows: su identidad, su token y si está en el grupo de administradores.</summary>
    [SupportedOSPlatform("windows")]
    public static ClientContext FromIdentity(WindowsIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var admin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
            || identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;
        return new ClientContext(identity.User?.Value ?? "", admin, identity.Name, identity.AccessToken);
    }

    /// <summary>Cada operación corre suplantando al cliente: Windows decide con sus permisos, no con los del servicio.</summary>
    [SupportedOSPlatform("windows")]
    private sealed class ImpersonatedFileAccess(SafeAccessTokenHandle token) : IFileAccess
    {
        public FileStream OpenRead(string path) => WindowsIdentity.RunImpersonated(token, () => DirectFileAccess.Instance.OpenRead(path));
        public FileAttributes GetAttributes(string path) => WindowsIdentity.RunImpersonated(token, () => DirectFileAccess.Instance.GetAttributes(path));
        public IEnumerable<FileSystemInfo> List(string directory) => WindowsIdentity.RunImpersonated(token, () => DirectFileAccess.Instance.List(directory));
        public void Delete(string path) => WindowsIdentity.RunImpersonated(token, () => DirectFileAccess.Instance.Delete(path));
        public void Move(string source, string destination) => WindowsIdentity.RunImpersonated(token, () => DirectFileAccess.Instance.Move(source, destination));

        public void CreateNew(string path, ReadOnlySpan<byte> content)
        {
            var copy = content.ToArray();
            WindowsIdentity.RunImpersonated(token, () => DirectFileAccess.Instance.CreateNew(path, copy));
        }
    }
}
