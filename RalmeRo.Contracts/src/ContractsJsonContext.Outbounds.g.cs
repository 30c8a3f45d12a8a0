using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RalmeRo.Contracts
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    
    public sealed partial class ContractsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Property metadata for FlowsRequest. The array holds exactly three entries, and their
        /// indexes must match the order in FlowsRequestCtorParamInit. Id is declared on PipeRequest
        /// and is reached through that base type.
        /// </summary>
        private static JsonPropertyInfo[] FlowsRequestPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];
            JsonPropertyInfoValues<ulong> values = new JsonPropertyInfoValues<ulong>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FlowsRequest),
                Converter = null,
                Getter = static obj => ((FlowsRequest)obj).AfterId,
                Setter = ((Action<object, ulong>)((obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); })),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AfterId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FlowsRequest).GetProperty("AfterId", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, typeof(ulong), [], null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<ulong>(options, values);
            JsonPropertyInfoValues<uint> values1 = new JsonPropertyInfoValues<uint>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FlowsRequest),
                Converter = null,
                Getter = static obj => ((FlowsRequest)obj).Max,
                Setter = ((Action<object, uint>)((obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); })),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Max",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FlowsRequest).GetProperty("Max", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, typeof(uint), [], null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<uint>(options, values1);
            JsonPropertyInfoValues<int> values2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PipeRequest),
                Converter = null,
                Getter = static obj => ((PipeRequest)obj).Id,
                Setter = ((Action<object, int>)((obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); })),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PipeRequest).GetProperty("Id", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, typeof(int), [], null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, values2);
            return properties;
        }

        /// <summary>
        /// Fast-path writer for a paged flow query. The three fields are always written, in the
        /// order "after_id", "max", "id", because none of them can be null. A zero AfterId or Max
        /// is still written as 0, not left out.
        /// </summary>
        private void FlowsRequestSerializeHandler(Utf8JsonWriter writer, FlowsRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // The PropName_ fields hold the snake-case names, so a request with AfterId 500, Max
            // 100 and Id 7 is written as {"after_id":500,"max":100,"id":7}.
            writer.WriteNumber(PropName_after_id, value.AfterId);
            writer.WriteNumber(PropName_max, value.Max);
            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Constructor-parameter metadata for FlowsRequest. The Position values 0–2 index into the
        /// args array that the creator receives. All three entries are member initializers rather
        /// than real constructor parameters, so reordering them would hand values to the wrong
        /// properties.
        /// </summary>
        private static JsonParameterInfoValues[] FlowsRequestCtorParamInit()
        {
            return new JsonParameterInfoValues[] {
                new JsonParameterInfoValues
                {
                    Name = "AfterId",
                    ParameterType = typeof(ulong),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "Max",
                    ParameterType = typeof(uint),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "Id",
                    ParameterType = typeof(int),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true
                }};
        }

        /// <summary>
        /// Lazily fetches the type info through Options and caches it in the field. Concurrent
        /// first calls can each resolve it, but they are assigning an equivalent result, so the
        /// field settles on one value.
        /// </summary>
        public JsonTypeInfo<OutboundParseMessage> OutboundParseMessage
        {
            get => _OutboundParseMessage ??= (JsonTypeInfo<OutboundParseMessage>)Options.GetTypeInfo(typeof(OutboundParseMessage));
        }
        
        private JsonTypeInfo<OutboundParseMessage> Create_OutboundParseMessage(JsonSerializerOptions options)
        {
            // If the options register a custom converter for this type, that converter's type info
            // is used as it is, and none of the generated metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<OutboundParseMessage>(options, out JsonTypeInfo<OutboundParseMessage> jsonTypeInfo))
            {
                JsonObjectInfoValues<OutboundParseMessage> info = new JsonObjectInfoValues<OutboundParseMessage>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new OutboundParseMessage((global::System.Text.Json.JsonElement)args[0]!) { ReplyTo = (int?)args[1] },
                    PropertyMetadataInitializer = _ => OutboundParseMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = OutboundParseMessageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(OutboundParseMessage).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, [typeof(global::System.Text.Json.JsonElement)], null),
                    SerializeHandler = OutboundParseMessageSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<OutboundParseMessage>(options, info);
                // Leaving NumberHandling null means the options-wide setting applies to this type,
                // rather than a per-type override.
                jsonTypeInfo.NumberHandling = null;
            }
            // The resolver is recorded whichever branch was taken, so every type info returned
            // here points back to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private static JsonPropertyInfo[] OutboundParseMessagePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            // Result is a struct, so it can never be null. A default JsonElement, though, has no
            // backing document and cannot be written.
            JsonPropertyInfoValues<global::System.Text.Json.JsonElement> values = new JsonPropertyInfoValues<global::System.Text.Json.JsonElement>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OutboundParseMessage),
                Converter = null,
                Getter = static obj => ((OutboundParseMessage)obj).Result,
                Setter = ((Action<object, global::System.Text.Json.JsonElement>)((obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); })),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Result",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OutboundParseMessage).GetProperty("Result", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, typeof(global::System.Text.Json.JsonElement), [], null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Text.Json.JsonElement>(options, values);
            JsonPropertyInfoValues<int?> values1 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PipeMessage),
                Converter = null,
                Getter = static obj => ((PipeMessage)obj).ReplyTo,
                Setter = ((Action<object, int?>)((obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); })),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReplyTo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PipeMessage).GetProperty("ReplyTo", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, typeof(int?), [], null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<int?>(options, values1);
            return properties;
        }

        /// <summary>
        /// Writes the reply as a JSON object: "result" always, then "reply_to" only when ReplyTo
        /// has a value; a null ReplyTo leaves the key out entirely instead of writing null. A
        /// reader must therefore treat a missing "reply_to" the same as null.
        /// </summary>
        private void OutboundParseMessageSerializeHandler(Utf8JsonWriter writer, OutboundParseMessage? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_result);
            // Result is written through the context's JsonElement type info, so the element's own
            // JSON (object, array or primitive) is copied as it is under "result".
            global::System.Text.Json.JsonSerializer.Serialize<global::System.Text.Json.JsonElement>(writer, value.Result, JsonElement);
            int? valueReplyTo = value.ReplyTo;
            if (valueReplyTo != null)
            {
                writer.WritePropertyName(PropName_reply_to);
                // ReplyTo has already been checked to be non-null, so the nullable converter
                // writes a plain number here and never a JSON null.
                global::System.Text.Json.JsonSerializer.Serialize<int?>(writer, valueReplyTo, NullableInt32);
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Result is a true constructor parameter with no default, listed at Position 0. ReplyTo is
        /// an optional initializer at Position 1 and is nullable. These positions must stay in step
        /// with the args indexes used by the creator above.
        /// </summary>
        private static JsonParameterInfoValues[] OutboundParseMessageCtorParamInit()
        {
            return new JsonParameterInfoValues[] {
                new JsonParameterInfoValues
                {
                    Name = "Result",
                    ParameterType = typeof(global::System.Text.Json.JsonElement),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new JsonParameterInfoValues
                {
                    Name = "ReplyTo",
                    ParameterType = typeof(int?),
                    Position = 1,
                    IsNullable = true,
                    IsMemberInitializer = true
                }};
        }
        
        public JsonTypeInfo<OutboundParseRequest> OutboundParseRequest
        {
            // Cached on first access, in the same way as the other type-info properties on this
            // context.
            get => _OutboundParseRequest ??= (JsonTypeInfo<OutboundParseRequest>)Options.GetTypeInfo(typeof(OutboundParseRequest));
        }
        
        private JsonTypeInfo<OutboundParseRequest> Create_OutboundParseRequest(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<OutboundParseRequest>(options, out JsonTypeInfo<OutboundParseRequest> jsonTypeInfo))
            {
                JsonObjectInfoValues<OutboundParseRequest> info = new JsonObjectInfoValues<OutboundParseRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new OutboundParseRequest() { Text = (string)args[0]!, Id = (int)args[1]! },
                    PropertyMetadataInitializer = _ => OutboundParseRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = OutboundParseRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(OutboundParseRequest).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, [], null),
                    SerializeHandler = OutboundParseRequestSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<OutboundParseRequest>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private static JsonPropertyInfo[] OutboundParseRequestPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            JsonPropertyInfoValues<string> values = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OutboundParseRequest),
                Converter = null,
                Getter = static obj => ((OutboundParseRequest)obj).Text,
                Setter = ((Action<object, string>)((obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); })),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OutboundParseRequest).GetProperty("Text", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, typeof(string), [], null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, values);
            // Marks Text as non-nullable in both directions, so with nullable-annotation checks
            // enabled in the options a JSON null for "text" is rejected on read. This is separate
            // from the serialize handler, which just skips a null Text.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            JsonPropertyInfoValues<int> values1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PipeRequest),
                Converter = null,
                Getter = static obj => ((PipeRequest)obj).Id,
                Setter = ((Action<object, int>)((obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); })),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PipeRequest).GetProperty("Id", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, typeof(int), [], null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, values1);
            return properties;
        }

        /// <summary>
        /// Writes "text" only when Text is non-null, then always "id". A request built with a null
        /// Text produces {"id": n} with no "text" key, even though the metadata below marks Text as
        /// non-nullable.
        /// </summary>
        private void OutboundParseRequestSerializeHandler(Utf8JsonWriter writer, OutboundParseRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            string valueText = value.Text;
            if (valueText != null)
            {
                writer.WriteString(PropName_text, valueText);
            }
            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] OutboundParseRequestCtorParamInit()
        {
            return new JsonParameterInfoValues[] {
                new JsonParameterInfoValues
                {
                    Name = "Text",
                    ParameterType = typeof(string),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "Id",
                    ParameterType = typeof(int),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true
                }};
        }

        public JsonTypeInfo<OutboundTestMessage> OutboundTestMessage
        {
            get => _OutboundTestMessage ??= (JsonTypeInfo<OutboundTestMessage>)Options.GetTypeInfo(typeof(OutboundTestMessage));
        }
        
        private JsonTypeInfo<OutboundTestMessage> Create_OutboundTestMessage(JsonSerializerOptions options)
        {
            // Same pattern as the parse reply: a custom converter in the options takes priority
            // over the generated metadata.
            if (!TryGetTypeInfoForRuntimeCustomConverter<OutboundTestMessage>(options, out JsonTypeInfo<OutboundTestMessage> jsonTypeInfo))
            {
                JsonObjectInfoValues<OutboundTestMessage> info = new JsonObjectInfoValues<OutboundTestMessage>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new OutboundTestMessage((global::System.Text.Json.JsonElement)args[0]!) { ReplyTo = (int?)args[1] },
                    PropertyMetadataInitializer = _ => OutboundTestMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = OutboundTestMessageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(OutboundTestMessage).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, [typeof(global::System.Text.Json.JsonElement)], null),
                    SerializeHandler = OutboundTestMessageSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<OutboundTestMessage>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private static JsonPropertyInfo[] OutboundTestMessagePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            JsonPropertyInfoValues<global::System.Text.Json.JsonElement> values = new JsonPropertyInfoValues<global::System.Text.Json.JsonElement>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OutboundTestMessage),
                Converter = null,
                Getter = static obj => ((OutboundTestMessage)obj).Result,
                Setter = ((Action<object, global::System.Text.Json.JsonElement>)((obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); })),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Result",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OutboundTestMessage).GetProperty("Result", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, typeof(global::System.Text.Json.JsonElement), [], null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Text.Json.JsonElement>(options, values);
            JsonPropertyInfoValues<int?> values1 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PipeMessage),
                Converter = null,
                Getter = static obj => ((PipeMessage)obj).ReplyTo,
                Setter = ((Action<object, int?>)((obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); })),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReplyTo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PipeMessage).GetProperty("ReplyTo", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, typeof(int?), [], null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<int?>(options, values1);
            return properties;
        }

        /// <summary>
        /// Same layout as the parse reply: "result" first, and "reply_to" only when ReplyTo is set.
        /// A message with no ReplyTo serializes as just {"result": ...}.
        /// </summary>
        private void OutboundTestMessageSerializeHandler(Utf8JsonWriter writer, OutboundTestMessage? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_result);
            global::System.Text.Json.JsonSerializer.Serialize<global::System.Text.Json.JsonElement>(writer, value.Result, JsonElement);
            int? valueReplyTo = value.ReplyTo;
            if (valueReplyTo != null)
            {
                writer.WritePropertyName(PropName_reply_to);
                global::System.Text.Json.JsonSerializer.Serialize<int?>(writer, valueReplyTo, NullableInt32);
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// The test reply uses the same parameter layout as the parse reply. Result sits at
        /// Position 0 as a required constructor argument, and ReplyTo sits at Position 1 as a
        /// nullable initializer.
        /// </summary>
        private static JsonParameterInfoValues[] OutboundTestMessageCtorParamInit()
        {
            return new JsonParameterInfoValues[] {
                new JsonParameterInfoValues
                {
                    Name = "Result",
                    ParameterType = typeof(global::System.Text.Json.JsonElement),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new JsonParameterInfoValues
                {
                    Name = "ReplyTo",
                    ParameterType = typeof(int?),
                    Position = 1,
                    IsNullable = true,
                    IsMemberInitializer = true
                }};
        }
        
        public JsonTypeInfo<OutboundTestRequest> OutboundTestRequest
        {
            // Cached in the same way as the other type-info properties on this context.
            get => _OutboundTestRequest ??= (JsonTypeInfo<OutboundTestRequest>)Options.GetTypeInfo(typeof(OutboundTestRequest));
        }
    }
}
