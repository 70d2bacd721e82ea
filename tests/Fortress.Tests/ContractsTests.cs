using System.Text.Json;
using Fortress.Contracts;

namespace Fortress.Tests;

public class ContractsTests
{
    [Fact]
    public void CloudPolicyWithoutUsbModeReadsNullAndRoundTrips()
    {
        var p = JsonSerializer.Deserialize("""{"version":3,"realtimeRequired":true}""", CloudJsonContext.Default.CloudPolicy)!;
        Assert.Null(p.UsbMode);
        Assert.Equal(3, p.Version);
        var again = JsonSerializer.Deserialize(JsonSerializer.Serialize(p with { UsbMode = "Block" }, CloudJsonContext.Default.CloudPolicy), CloudJsonContext.Default.CloudPolicy)!;
        Assert.Equal("Block", again.UsbMode);
        Assert.True(again.RealtimeRequired);
    }
}
