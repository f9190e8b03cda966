/*
 * Checks the wire format used by the API client and the agent. ApiProtocol turns an ApiWireMessage
 * into one JSON line and back, and LsaActionContext.FromWire builds a callback context from an
 * incoming message. Neither test needs the pipe or the static client.
 */
using System.Collections.Generic;
using System.Linq;
using LosSantosAlive.API.Internal;
using LosSantosAlive.API.Models;
using Xunit;

namespace LosSantosAlive.API.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void MessagesTravelAsOneLineOfCamelCaseJson()
        {
            // Content holds a newline. The serialized form must escape it so that one message
            // stays on one line, because the agent's end reads messages with ReadLine.
            string line = ApiProtocol.Serialize(new ApiWireMessage
            {
                Type = "defineAction", Content = "two\nlines", Groups = new[] { "a" }, Enabled = true, Lifecycle = false,
                Arguments = new Dictionary<string, string> { ["k"] = "v" }
            });
            Assert.DoesNotContain("\n", line);
            var values = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(line);
            // Only the set members appear, in camelCase. Lifecycle = false is missing while
            // Enabled = true is present, so the false value is left out along with every unset
            // member.
            Assert.Equal(new[] { "arguments", "content", "enabled", "groups", "type" }, values.Keys.OrderBy(k => k));
            Assert.Equal("two\nlines", values["content"]);

            // The key TYPE is still matched as type, and the numeric turnId 3 comes back as the
            // string "3".
            var back = ApiProtocol.Deserialize("{\"TYPE\":\"speechStarted\",\"generationId\":7,\"success\":true,\"groups\":[\"x\"],\"turnId\":3}");
            Assert.Equal("speechStarted", back.Type);
            Assert.Equal(7, back.GenerationId);
            Assert.True(back.Success);
            Assert.Equal(new[] { "x" }, back.Groups);
            Assert.Equal("3", back.TurnId);
            // Input that isn't a JSON object, whether it can't be parsed or is an array, gives
            // null instead of throwing.
            Assert.Null(ApiProtocol.Deserialize("not json"));
            Assert.Null(ApiProtocol.Deserialize("[1,2]"));
        }

        [Fact]
        public void ContextFromTheWireKeepsExplicitArgumentsFirst()
        {
            // Arguments holds a "Parameter" key that clashes with the Parameter property, a null
            // value and a key made only of whitespace.
            var context = LsaActionContext.FromWire(new ApiWireMessage
            {
                Parameter = "from parameter", Arguments = new Dictionary<string, string> { ["Parameter"] = "explicit", ["a"] = null, [" "] = "dropped" },
                SourcePedId = "no-such-ped", Lifecycle = true
            });
            // Lookup ignores case, and the explicit argument wins over the Parameter property. The
            // null value reads as "", and the blank key is dropped, which leaves 2 entries.
            Assert.Equal("explicit", context.GetArgument("parameter"));
            Assert.Equal("", context.GetArgument("a"));
            Assert.Equal(2, context.Arguments.Count);
            // A ped id that resolves to no ped gives a null SourcePed. A null message still gives
            // a context, with an empty ActionName.
            Assert.Null(context.SourcePed);
            Assert.True(context.IsLifecycleAction);
            Assert.Equal("", LsaActionContext.FromWire(null).ActionName);
        }
    }
}
