using System.Text.Json.Nodes;
using Obletia.Core;

namespace Obletia.Tests;

public class EngineClientTests {
    [Fact]
    public async Task A_call_returns_the_engines_result() {
        await using StandIn e = new();
        EngineClient c = await e.ConnectAsync();
        JsonNode? v = await c.CallAsync("version");
        Assert.Equal("1", v?["api"]?.ToString());
        await c.DisposeAsync();
    }
}
