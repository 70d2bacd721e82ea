/*
 * Holds one enrollment request as settable string properties: install code, client name, OS
 * version, machine-id hash, device token and three Tpm-prefixed strings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

public sealed class EnrollRequestTpm
{
  public string InstallCode { get; set; }
  public string ClientName { get; set; }
  public string OsVersion { get; set; }
  public string MachineIdHash { get; set; }
  public string DeviceToken { get; set; }
  public string TpmQuote { get; set; }
  public string TpmPcrs { get; set; }
  public string TpmEkPub { get; set; }
}
