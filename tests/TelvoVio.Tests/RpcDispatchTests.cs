/*
 * Checks how the RPC server turns an InvokeMethod message into a call and an answer. It covers
 * converting arguments to the parameter types, filling default values and the method listing. It
 * also covers the error answers for failing, unknown and badly formed requests. Each test goes
 * through RasHost, so the answers are the JSON the server would send a client.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static TelvoVio.Tests.RasHost;

namespace TelvoVio.Tests
{
    public class RpcDispatchTests
    {
        [Fact]
        public void ArgumentsAreConvertedToTheParameterTypesAndDefaultsFilled()
        {
            // "40" reaches Add(long, long) as a string and 2 as a long.
            var add = Invoke("Add", "40", 2);
            Assert.False((bool)add["IsException"]);
            // The arguments are added after conversion, so 40 + 2 gives 42 as a long.
            Assert.Equal(42L, (long)add["Result"]);

            // fullyAnnotate is given, the separator takes its default "\n".
            var list = ((string)Invoke("GetDefinedMethodList", true)["Result"]).Split('\n');
            // Signatures show CLR type names such as Int64 and String[] together with the
            // parameter names.
            Assert.Contains("Int64 Add(Int64 x, Int64 y)", list);
            Assert.Contains("PlatformUpdateResult RunPlatformUpdateService(String[] updateBlacklist)", list);
            Assert.Contains("Boolean SetSystemTimeZone(String ianaTimezone)", list);
        }

        [Fact]
        public void AnExceptionOfTheMethodIsAnsweredWithItsMessage()
        {
            var id = Guid.NewGuid();
            // The message is built by hand with no Parameters field, which shows that a
            // parameterless method needs none.
            var answer = Send($"{{\"MessageType\":\"InvokeMethod\",\"CorrelationId\":\"{id}\",\"MethodName\":\"ThrowException\"}}");
            Assert.True((bool)answer["IsException"]);
            Assert.Equal("an error doth appeared", (string)answer["ExceptionMessage"]);
            // The answer carries the request's CorrelationId so a client can match it to its
            // request.
            Assert.Equal(id, (Guid)answer["CorrelationId"]);
        }

        [Fact]
        public void UnknownMethodsMissingArgumentsAndUndecodableMessagesAreAnsweredAsErrors()
        {
            var unknown = Invoke("NoSuchMethod");
            Assert.True((bool)unknown["IsException"]);
            Assert.Equal("no definition found for method named 'NoSuchMethod'", (string)unknown["ExceptionMessage"]);

            var missing = Invoke("Add", 1);
            Assert.True((bool)missing["IsException"]);
            Assert.Equal("argument 'y' of type Int64 at index 1 was not provided and does not have a default value", (string)missing["ExceptionMessage"]);

            var garbage = Send("this is not JSON");
            Assert.True((bool)garbage["IsException"]);
            // No CorrelationId can be read from text that is not JSON, so the answer carries
            // Guid.Empty.
            Assert.Equal(Guid.Empty, (Guid)garbage["CorrelationId"]);

            var id = Guid.NewGuid();
            // A NoOp message is answered without error and echoes its CorrelationId.
            var noOp = Send($"{{\"MessageType\":\"NoOp\",\"CorrelationId\":\"{id}\"}}");
            Assert.False((bool)noOp["IsException"]);
            Assert.Equal(id, (Guid)noOp["CorrelationId"]);
        }
    }
}
