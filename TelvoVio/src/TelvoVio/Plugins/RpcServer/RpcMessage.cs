/*
 * Defines the base of incoming RPC requests and a converter that lets JSON be deserialized as the
 * abstract RpcMessage. Every request carries a CorrelationId that the response echoes, and a
 * MessageType written as an enum name. The converter reads the JSON into a token, picks the
 * concrete subclass from MessageType and populates it from the same token; it only reads.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;

namespace TelvoVio.Plugins.RpcServer
{
    [JsonConverter(typeof(RpcMessageConverter))]
    public abstract class RpcMessage
    {
        public Guid CorrelationId { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]   // automatically reads/writes RpcMessageType enum as strings instead of numbers
        public abstract RpcMessageType MessageType { get; }
        
        public RpcMessage()
        {
            // A fresh id is set here, and Populate overwrites it when the incoming JSON has a
            // CorrelationId.
            CorrelationId = Guid.NewGuid();
        }
    }

    public class RpcMessageConverter : JsonConverter
    {
        /// <summary>
        /// Returning false makes serialization use default behaviour, so WriteJson is not reached.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.ReadFrom(reader);

            // A missing MessageType makes the indexer return null and this line throw, which
            // RpcServer reports as a decode failure.
            var msgType = token["MessageType"].ToObject<RpcMessageType>();
            RpcMessage msg;

            switch (msgType)
            {
                case RpcMessageType.NoOp:
                    msg = new Messages.NoOpRpcMessage();
                    break;
                case RpcMessageType.InvokeMethod:
                    msg = new Messages.InvokeMethodRpcMessage();
                    break;
                default:
                    // Any other enum value fails deserialization, so RpcServer only receives the
                    // two subclasses listed here.
                    throw new ArgumentOutOfRangeException();
            }

            // Populate fills the instance already created, so the concrete type does not need to
            // be deserialized by type a second time.
            serializer.Populate(token.CreateReader(), msg);

            return msg;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type objectType)
        {
            throw new NotSupportedException();
        }
    }
}
