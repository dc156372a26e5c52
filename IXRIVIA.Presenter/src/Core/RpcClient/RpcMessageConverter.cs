/*
 * Turns JSON into the matching concrete RpcMessage subclass: the whole object is buffered, its
 * MessageType field picks the class, and the serializer then fills that new instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// Converter to allow the opertion JSON->C# message types
    /// </summary>
    public class RpcMessageConverter : JsonConverter
    {
        /// <inheritdoc />
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken jsonObject = JToken.ReadFrom(reader);
            // Accepts the enum name written by StringEnumConverter or its number; a missing
            // MessageType field yields a null token and throws.
            var type = jsonObject["MessageType"].ToObject<RpcMessageType>();

            RpcMessage message;
            switch (type)
            {
                case RpcMessageType.NoOp:
                    message = new NoOpRpcMessage();
                    break;
                case RpcMessageType.InvokeMethod:
                    message = new InvokeMethodRpcMessage();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // A fresh reader over the buffered token is needed because the original reader is
            // already consumed; any CorrelationId in the JSON overwrites the one the constructor
            // generated.
            serializer.Populate(jsonObject.CreateReader(), message);
            return message;
        }

        /// <inheritdoc />
        public override bool CanWrite => false; // Only used when deserializing

        /// <inheritdoc />
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public override bool CanConvert(Type objectType)
        {
            throw new NotSupportedException();
        }
    }
}
