/*
 * Opens a viewing session between two clients of one StandIn engine and attaches a MediaClient
 * with input to its media socket. The test reads records until the native H.264 decoder yields a
 * picture, then sends a pointer move and waits for the cursor record that echoes it. One 30-second
 * token bounds every read.
 */
using Obletia.Core;

namespace Obletia.Tests;

public class MediaTests {
    [Fact]
    public async Task The_stream_decodes_to_the_primary_monitor_and_echoes_the_pointer() {
        await using StandIn e = new();
        await using EngineClient tech = await e.ConnectAsync(), customer = await e.ConnectAsync();
        ViewSession vs = await StandIn.OpenSessionAsync(tech, customer);
        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(30));
        await using MediaClient m = await MediaClient.AttachAsync(vs.Id, e.Socket, cts.Token, input: true);
        Assert.True(m.HasInput);

        using NativeDecoder dec = new("h264");
        (byte[] Bgra, int Width, int Height, int Stride)? pic = null;
        // Non-frame records are skipped, and Decode can come back with null. The loop keeps
        // reading until a picture comes out, and a closed stream throws.
        while (pic == null) {
            MediaRecord r = await m.ReadAsync(cts.Token) ?? throw new EndOfStreamException();
            if (r.IsFrame) pic = dec.Decode(r.Payload);
        }
        Assert.Equal((1280, 720), (pic.Value.Width, pic.Value.Height));

        Assert.True(m.SendInput(new InputEvent { T = "move", X = 0.25, Y = 0.75 }));
        while (true) {
            MediaRecord r = await m.ReadAsync(cts.Token) ?? throw new EndOfStreamException();
            if (!r.IsCursor) continue;
            // The move's 0.25 and 0.75 come back as floats, with the cursor marked visible.
            Assert.Equal((0.25f, 0.75f, true), r.Cursor);
            break;
        }
    }
}
