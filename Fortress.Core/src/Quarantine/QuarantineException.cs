/*
 * Signals a failed quarantine with a message and an optional inner exception, so callers can catch
 * it separately from I/O and access errors.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Fortress.Engine.Scanning;
using Microsoft.Data.Sqlite;

namespace Fortress.Core.Quarantine;

public sealed class QuarantineException : Exception
{
    public QuarantineException(string message, Exception? inner = null) : base(message, inner) { }
}
