using Microsoft.Win32.SafeHandles;
using System.Buffers;
using System.Security.Cryptography;

namespace Fortress.Engine.Scanning;
