// Stand-in for remotyd: the media socket (placeholder until the picture stream lands).
using System.Text.Json.Nodes;

namespace Remotyd;

sealed partial class Engine {
    public Task AttachMedia(Conn c, int id, JsonObject args) => c.Reply(id, new Fail("No picture yet."));
}
