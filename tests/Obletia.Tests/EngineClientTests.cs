/*
 * Drives EngineClient against a StandIn engine process to check how calls come back. Each test
 * starts its own engine, connects one client and disposes both with await using, so nothing
 * carries over between tests. Results arrive as JSON or typed values, and pushed events reach the
 * Event handler. Error replies, timeouts and a lost connection all surface as EngineException,
 * told apart by Code.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Obletia.Core;

namespace Obletia.Tests;

public class EngineClientTests {
    [Fact]
    public async Task A_call_returns_the_engines_result() {
        await using StandIn e = new();
        await using EngineClient c = await e.ConnectAsync();
        JsonNode? v = await c.CallAsync("version");
        Assert.Equal("1", v?["api"]?.ToString());
    }

    [Fact]
    public async Task An_error_reply_is_raised_with_its_code() {
        await using StandIn e = new();
        await using EngineClient c = await e.ConnectAsync();
        EngineException ex = await Assert.ThrowsAsync<EngineException>(() => c.CallAsync<JoinInfo>("host.join", new { code = "000000" }));
        Assert.Equal("bad_code", ex.Code);
    }

    [Fact]
    public async Task Switching_access_on_pushes_the_status_with_an_id() {
        await using StandIn e = new();
        await using EngineClient c = await e.ConnectAsync();
        TaskCompletionSource<HostStatus> pushed = new();
        // The handler is attached before subscribe, so no host.status push can be missed.
        // TrySetResult lets a second push arrive without throwing.
        c.Event += (name, d) => { if (name == "host.status") pushed.TrySetResult(d.Deserialize<HostStatus>(Json.Options)!); };
        Assert.False((await c.CallAsync<HostStatus>("subscribe"))!.AllowIncoming);
        await c.CallAsync("host.set_allow", new { on = true });
        HostStatus st = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(st.AllowIncoming);
        Assert.Matches("^[0-9]{9}$", st.DorbenorId);
    }

    [Fact]
    public async Task A_call_past_its_timeout_or_its_connection_fails_as_an_engine_error() {
        await using StandIn e = new();
        await using EngineClient c = await e.ConnectAsync();
        CodeInfo code = (await c.CallAsync<CodeInfo>("code.create"))!;
        // No one joins the new code, so code.wait cannot finish within the 300 ms limit and fails
        // with Code timeout.
        EngineException late = await Assert.ThrowsAsync<EngineException>(() => c.CallAsync("code.wait", new { code.CodeId }, TimeSpan.FromMilliseconds(300)));
        Assert.Equal("timeout", late.Code);

        // This wait has no timeout of its own, so only the engine's exit can end it.
        Task<JsonNode?> waiting = c.CallAsync("code.wait", new { code.CodeId });
        // Killing the engine while the call is pending must fault the call with Code closed rather
        // than leave it waiting forever.
        e.Process.Kill();
        EngineException lost = await Assert.ThrowsAsync<EngineException>(() => waiting);
        Assert.Equal("closed", lost.Code);
    }
}
