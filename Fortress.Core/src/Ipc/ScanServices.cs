using System.Collections.Generic;
using System.Runtime.Versioning;
using Fortress.Core.Quarantine;
using Fortress.Core.Scanning;
using Fortress.Core.Storage;
using Fortress.Engine;

namespace Fortress.Core.Ipc;

/// <summary>Grouped dependencies for scan pipeline handlers.</summary>
[SupportedOSPlatform("windows")]
public sealed record ScanServices(
    ScanJobManager Jobs,
    QuarantineStore Quarantine,
    SignatureStore Signatures,
    IReadOnlyList<IScanEngine> Engines);
