#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS8601
#pragma warning disable CS8602
#pragma warning disable CS8604
#pragma warning disable CA1018
#pragma warning disable SYSLIB1223
namespace RalmeRo.Contracts
{
    /// <summary>
    /// Provides a <see cref="global::System.Text.Json.Serialization.JsonSerializerContext"/> customized for specific serialization using <see cref="global::System.Text.Json.JsonSerializerOptions"/>.
    /// </summary>
    public sealed partial class ContractsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.OutboundTestRequest> Create_OutboundTestRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalmeRo.Contracts.OutboundTestRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.OutboundTestRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalmeRo.Contracts.OutboundTestRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalmeRo.Contracts.OutboundTestRequest
                    {
                        Outbound = ((global::System.Text.Json.JsonElement)args[0]),
                        Target = ((string?)args[1]),
                        Id = ((int)args[2])
                    },
                    PropertyMetadataInitializer = _ => OutboundTestRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = OutboundTestRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.OutboundTestRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = OutboundTestRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalmeRo.Contracts.OutboundTestRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] OutboundTestRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.JsonElement>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.Contracts.OutboundTestRequest),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.Contracts.OutboundTestRequest)obj).Outbound,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Outbound",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.OutboundTestRequest).GetProperty("Outbound", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Text.Json.JsonElement), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Text.Json.JsonElement>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.Contracts.OutboundTestRequest),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.Contracts.OutboundTestRequest)obj).Target,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Target",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.OutboundTestRequest).GetProperty("Target", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.Contracts.PipeRequest),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.Contracts.PipeRequest)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PipeRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            return properties;
        }

        private void OutboundTestRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalmeRo.Contracts.OutboundTestRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_outbound);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Outbound, JsonElement);
            var __valueTarget = value.Target;
            if (__valueTarget != null)
            {
                writer.WriteString(PropName_target, __valueTarget);
            }

            writer.WriteNumber(PropName_id, value.Id);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] OutboundTestRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Outbound",
                ParameterType = typeof(global::System.Text.Json.JsonElement),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Target",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Id",
                ParameterType = typeof(int),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PauseRequest> PauseRequest
        {
            get => _PauseRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PauseRequest>)Options.GetTypeInfo(typeof(global::RalmeRo.Contracts.PauseRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PauseRequest> Create_PauseRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalmeRo.Contracts.PauseRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PauseRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalmeRo.Contracts.PauseRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalmeRo.Contracts.PauseRequest
                    {
                        Until = ((global::System.DateTimeOffset?)args[0]),
                        Id = ((int)args[1])
                    },
                    PropertyMetadataInitializer = _ => PauseRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = PauseRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PauseRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = PauseRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalmeRo.Contracts.PauseRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PauseRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.Contracts.PauseRequest),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.Contracts.PauseRequest)obj).Until,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Until",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PauseRequest).GetProperty("Until", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.Contracts.PipeRequest),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.Contracts.PipeRequest)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PipeRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            return properties;
        }

        private void PauseRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalmeRo.Contracts.PauseRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __valueUntil = value.Until;
            if (__valueUntil != null)
            {
                writer.WritePropertyName(PropName_until);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __valueUntil, NullableDateTimeOffset);
            }

            writer.WriteNumber(PropName_id, value.Id);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PauseRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Until",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Id",
                ParameterType = typeof(int),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PipeMessage> PipeMessage
        {
            get => _PipeMessage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PipeMessage>)Options.GetTypeInfo(typeof(global::RalmeRo.Contracts.PipeMessage));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PipeMessage> Create_PipeMessage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalmeRo.Contracts.PipeMessage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PipeMessage> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalmeRo.Contracts.PipeMessage>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PipeMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalmeRo.Contracts.PipeMessage>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PipeMessagePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.Contracts.PipeMessage),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.Contracts.PipeMessage)obj).ReplyTo,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ReplyTo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PipeMessage).GetProperty("ReplyTo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info0);

            return properties;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PipeRequest> PipeRequest
        {
            get => _PipeRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PipeRequest>)Options.GetTypeInfo(typeof(global::RalmeRo.Contracts.PipeRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PipeRequest> Create_PipeRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalmeRo.Contracts.PipeRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PipeRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalmeRo.Contracts.PipeRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PipeRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalmeRo.Contracts.PipeRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PipeRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.Contracts.PipeRequest),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.Contracts.PipeRequest)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PipeRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            return properties;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PluginSetRequest> PluginSetRequest
        {
            get => _PluginSetRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PluginSetRequest>)Options.GetTypeInfo(typeof(global::RalmeRo.Contracts.PluginSetRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PluginSetRequest> Create_PluginSetRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalmeRo.Contracts.PluginSetRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.Contracts.PluginSetRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalmeRo.Contracts.PluginSetRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalmeRo.Contracts.PluginSetRequest
                    {
                        Plugin = ((string)args[0]),
                        Enabled = ((bool)args[1]),
                        Id = ((int)args[2])
                    },
                    PropertyMetadataInitializer = _ => PluginSetRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = PluginSetRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PluginSetRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = PluginSetRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalmeRo.Contracts.PluginSetRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CA1018
#pragma warning restore CS8604
#pragma warning restore CS8602
#pragma warning restore CS8601
#pragma warning restore CS0219
#pragma warning restore CS0162
#pragma warning restore SYSLIB1223
