using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.IO.Compression;

namespace Fortress.Defense.Intel;

/// <summary>
/// Offline IP → ISO 3166-1 country lookup: a static IPv4 range table, binary searched per
/// query. No network call, so no latency, no rate limit and no third party involved.
/// </summary>
public sealed class GeoIpCountry
{
    /// <summary>
    /// Range starts must stay sorted ascending, because the binary search in Lookup depends on that
    /// order.
    /// </summary>
    private readonly uint[] _start;   // IP range starts, ascending, as big-endian uints
    private readonly uint[] _end;     // matching range ends
    /// <summary>
    /// All three arrays share one index: entry i describes the range _start[i].._end[i], both ends
    /// inclusive.
    /// </summary>
    private readonly string[] _country; // parallel ISO codes

    private GeoIpCountry(uint[] start, uint[] end, string[] country)
    {
        _start = start;
        _end = end;
        _country = country;
    }

    /// <summary>Number of ranges in the table (0 = nothing to look up against).</summary>
    public int Count => _start.Length;

    /// <summary>Decompresses and parses a gzipped CSV range table.</summary>
    public static GeoIpCountry Load(string csvGz)
    {
        using FileStream file = File.OpenRead(csvGz);
        using GZipStream gz = new(file, CompressionMode.Decompress);
        // Load(Stream) reads the stream to the end before returning, so closing the gzip and file
        // streams here afterwards is fine.
        return Load(gz);
    }

    /// <summary>Parses a table from an already-decompressed stream of lines.</summary>
    public static GeoIpCountry Load(Stream csv)
    {
        // The capacity only presizes the list. Larger tables still load, because the list grows as
        // needed.
        List<(uint Start, uint End, string Code)> rows = new(400_000);
        // One interned string per country code instead of one per range row.
        Dictionary<string, string> interned = new(StringComparer.Ordinal);
        // The reader disposes the stream passed in, so callers cannot reuse it after Load.
        using (StreamReader reader = new(csv))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // A plain comma split: any row with more or fewer than three fields is dropped,
                // including quoted fields that contain commas.
                string[] f = line.Split(',');
                if (f.Length != 3 || f[0].Contains(':', StringComparison.Ordinal))
                {
                    continue; // IPv6 rows skipped: the table holds IPv4 only.
                }
                if (!IPAddress.TryParse(f[0], out IPAddress? lo) ||
                    !IPAddress.TryParse(f[1], out IPAddress? hi) ||
                    lo.AddressFamily != AddressFamily.InterNetwork ||
                    hi.AddressFamily != AddressFamily.InterNetwork)
                {
                    // This also skips a header row and any row whose two addresses are not both
                    // IPv4.
                    continue;
                }
                string code = f[2].Trim().ToUpperInvariant();
                // Codes are normalised to upper case, and anything that is not two letters long is
                // discarded.
                if (code.Length != 2)
                {
                    continue;
                }
                if (!interned.TryGetValue(code, out string? canon))
                {
                    interned[code] = canon = code;
                }
                rows.Add((ToUInt(lo), ToUInt(hi), canon));
            }
        }
        // Rows are sorted by start only, so the file may list them in any order. Rows with equal
        // starts end up in no fixed order, and a query may land on either one.
        rows.Sort((x, y) => x.Start.CompareTo(y.Start));
        return new GeoIpCountry(
            rows.Select(r => r.Start).ToArray(),
            rows.Select(r => r.End).ToArray(),
            rows.Select(r => r.Code).ToArray());
    }

    /// <summary>ISO code for <paramref name="ip"/>, or null when unmapped/private.</summary>
    public string? Lookup(IPAddress ip)
    {
        ArgumentNullException.ThrowIfNull(ip);
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }
        if (ip.AddressFamily != AddressFamily.InterNetwork || _start.Length == 0)
        {
            return null;
        }
        uint v = ToUInt(ip);
        // An exact start match returns its index. Otherwise BinarySearch returns the complement of
        // the first start that is greater than v.
        int idx = Array.BinarySearch(_start, v);
        if (idx < 0)
        {
            // Starts [10, 20, 30] with v = 25 give ~2, so idx = 1 (range 20..). With v = 5 the
            // result is ~0, so idx = -1 and there is no match.
            idx = ~idx - 1; // insertion point minus one = the range whose start precedes v
        }
        // The range just below v may end before v, leaving v in a gap between ranges, which maps
        // to null.
        if (idx < 0 || v > _end[idx] || _country[idx] == "ZZ")
        {
            return null; // "ZZ" = reserved/unassigned in the source data
        }
        return _country[idx];
    }

    private static uint ToUInt(IPAddress ip)
    {
        // Only called with IPv4 addresses, so exactly four bytes are written and the success flag
        // can be ignored.
        Span<byte> b = stackalloc byte[4];
        ip.TryWriteBytes(b, out _);
        return BinaryPrimitives.ReadUInt32BigEndian(b);
    }
}
