using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RalmeRo.Contracts;

public sealed partial class ContractsJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Builds metadata for the three members of PluginSetRequest. Array indices 0 to 2 must line up
    /// with the Position values in PluginSetRequestCtorParamInit. Every setter throws because the
    /// members are init-only and can only be filled through the argument array.
    /// </summary>
    private static JsonPropertyInfo[] PluginSetRequestPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[3];
        var info0 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RalmeRo.Contracts.PluginSetRequest),
            Converter = null,
            Getter = static obj => ((global::RalmeRo.Contracts.PluginSetRequest)obj).Plugin,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Plugin",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PluginSetRequest).GetProperty("Plugin", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // The setter is marked non-nullable to follow the annotation on Plugin. This flag applies
        // when the deserializer honours nullable annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RalmeRo.Contracts.PluginSetRequest),
            Converter = null,
            Getter = static obj => ((global::RalmeRo.Contracts.PluginSetRequest)obj).Enabled,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Enabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PluginSetRequest).GetProperty("Enabled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(bool), System.Array.Empty<System.Type>(), null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        // This entry describes Id, which is declared on PipeRequest rather than on
        // PluginSetRequest. The getter therefore casts to the base type, and the
        // AttributeProviderFactory reflects over PipeRequest.
        var info2 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RalmeRo.Contracts.PipeRequest),
            Converter = null,
            Getter = static obj => ((global::RalmeRo.Contracts.PipeRequest)obj).Id,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PipeRequest).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<System.Type>(), null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

        return properties;
    }

    private void PluginSetRequestSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::RalmeRo.Contracts.PluginSetRequest? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        var value__Plugin = value.Plugin;
        // A null Plugin is skipped entirely rather than written as JSON null, even though the
        // metadata marks the property as non-nullable. Enabled and Id are value types and are
        // always written.
        if (value__Plugin != null)
        {
            writer.WriteString(PropName_plugin, value__Plugin);
        }
        // Enabled and Id are always emitted. False and 0 appear explicitly, because bool and int
        // have no null state to test.
        writer.WriteBoolean(PropName_enabled, value.Enabled);
        // Id is declared on PipeRequest, the base type, yet it is written after the derived
        // members, so the output order is Plugin, Enabled, Id. Anything that compares raw payloads
        // must expect that order.
        writer.WriteNumber(PropName_id, value.Id);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Every entry is a member initializer, not a real constructor parameter. Plugin, Enabled and
    /// Id are init-only, so the deserializer collects them into the argument array by Position, 0
    /// to 2. Positions must match the property order in PluginSetRequestPropInit.
    /// </summary>
    private static JsonParameterInfoValues[] PluginSetRequestCtorParamInit() => new JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Plugin",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Enabled",
            ParameterType = typeof(bool),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Id",
            ParameterType = typeof(int),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true,
        },
    };

    /// <summary>
    /// The type info is fetched from Options once and cached in the field. If two threads race on
    /// first use, each may fetch it, and the last write wins.
    /// </summary>
    public JsonTypeInfo<global::RalmeRo.Contracts.PluginStatusMessage> PluginStatusMessage => _PluginStatusMessage ?? (_PluginStatusMessage = (JsonTypeInfo<global::RalmeRo.Contracts.PluginStatusMessage>)Options.GetTypeInfo(typeof(global::RalmeRo.Contracts.PluginStatusMessage)));

    private JsonTypeInfo<global::RalmeRo.Contracts.PluginStatusMessage> Create_PluginStatusMessage(JsonSerializerOptions options)
    {
        // If a converter for PluginStatusMessage is registered at runtime, that converter's type
        // info is used and this generated metadata is not built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalmeRo.Contracts.PluginStatusMessage>(options, out JsonTypeInfo<global::RalmeRo.Contracts.PluginStatusMessage> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::RalmeRo.Contracts.PluginStatusMessage>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::RalmeRo.Contracts.PluginStatusMessage((string)args[0], (bool)args[1], (JsonElement?)args[2], (JsonElement?)args[3], (JsonElement?)args[4], (bool)args[5]) { ReplyTo = (int?)args[6] },
                PropertyMetadataInitializer = _ => PluginStatusMessagePropInit(options),
                ConstructorParameterMetadataInitializer = PluginStatusMessageCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PluginStatusMessage).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new System.Type[] { typeof(string), typeof(bool), typeof(JsonElement?), typeof(JsonElement?), typeof(JsonElement?), typeof(bool) }, null),
                SerializeHandler = PluginStatusMessageSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::RalmeRo.Contracts.PluginStatusMessage>(options, objectInfo);
            // The null setting means this type has no number handling of its own, so the
            // options-level setting applies.
            jsonTypeInfo.NumberHandling = null;
        }

        // The resolver is marked as this context whether the type info came from a runtime
        // converter or from the generated metadata.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds metadata for the seven members of PluginStatusMessage. Index n here corresponds to
    /// constructor argument n in Create_PluginStatusMessage, so the two lists have to be reordered
    /// together.
    /// </summary>
    private static JsonPropertyInfo[] PluginStatusMessagePropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[7];
        var info0 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RalmeRo.Contracts.PluginStatusMessage),
            Converter = null,
            Getter = static obj => ((global::RalmeRo.Contracts.PluginStatusMessage)obj).Plugin,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Plugin",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PluginStatusMessage).GetProperty("Plugin", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RalmeRo.Contracts.PluginStatusMessage),
            Converter = null,
            Getter = static obj => ((global::RalmeRo.Contracts.PluginStatusMessage)obj).Enabled,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Enabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PluginStatusMessage).GetProperty("Enabled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(bool), System.Array.Empty<System.Type>(), null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        var info2 = new JsonPropertyInfoValues<JsonElement?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RalmeRo.Contracts.PluginStatusMessage),
            Converter = null,
            Getter = static obj => ((global::RalmeRo.Contracts.PluginStatusMessage)obj).Info,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Info",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PluginStatusMessage).GetProperty("Info", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(JsonElement?), System.Array.Empty<System.Type>(), null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        var info3 = new JsonPropertyInfoValues<JsonElement?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RalmeRo.Contracts.PluginStatusMessage),
            Converter = null,
            Getter = static obj => ((global::RalmeRo.Contracts.PluginStatusMessage)obj).Manifest,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Manifest",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PluginStatusMessage).GetProperty("Manifest", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(JsonElement?), System.Array.Empty<System.Type>(), null),
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
        var info4 = new JsonPropertyInfoValues<JsonElement?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RalmeRo.Contracts.PluginStatusMessage),
            Converter = null,
            Getter = static obj => ((global::RalmeRo.Contracts.PluginStatusMessage)obj).Compile,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Compile",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PluginStatusMessage).GetProperty("Compile", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(JsonElement?), System.Array.Empty<System.Type>(), null),
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
        var info5 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RalmeRo.Contracts.PluginStatusMessage),
            Converter = null,
            Getter = static obj => ((global::RalmeRo.Contracts.PluginStatusMessage)obj).Updating,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Updating",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PluginStatusMessage).GetProperty("Updating", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(bool), System.Array.Empty<System.Type>(), null),
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
        // ReplyTo is declared on PipeMessage, the base type, so the getter and the attribute
        // lookup both go through PipeMessage. It stays last in the array, at index 6, which
        // matches constructor argument 6.
        var info6 = new JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RalmeRo.Contracts.PipeMessage),
            Converter = null,
            Getter = static obj => ((global::RalmeRo.Contracts.PipeMessage)obj).ReplyTo,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ReplyTo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PipeMessage).GetProperty("ReplyTo", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int?), System.Array.Empty<System.Type>(), null),
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

        return properties;
    }

    private void PluginStatusMessageSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::RalmeRo.Contracts.PluginStatusMessage? value)
    {
        // A null message becomes the literal JSON null, not an empty object.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        var value__Plugin = value.Plugin;
        if (value__Plugin != null)
        {
            writer.WriteString(PropName_plugin, value__Plugin);
        }
        writer.WriteBoolean(PropName_enabled, value.Enabled);
        var value__Info = value.Info;
        // The null-check on each JsonElement? drops the property from the output when it has no
        // value. A reply therefore omits Info, Manifest and Compile when they are null, rather
        // than writing JSON null. The constructor defaults restore null when the message is read
        // back.
        if (value__Info.HasValue)
        {
            writer.WritePropertyName(PropName_info);
            // This goes through the NullableJsonElement type info so that the element's own JSON
            // is copied as it stands. The value is non-null here, so this never writes a null.
            JsonSerializer.Serialize(writer, value__Info, NullableJsonElement);
        }
        var value__Manifest = value.Manifest;
        if (value__Manifest.HasValue)
        {
            writer.WritePropertyName(PropName_manifest);
            JsonSerializer.Serialize(writer, value__Manifest, NullableJsonElement);
        }
        var value__Compile = value.Compile;
        if (value__Compile.HasValue)
        {
            writer.WritePropertyName(PropName_compile);
            JsonSerializer.Serialize(writer, value__Compile, NullableJsonElement);
        }
        // Updating is always written, even when it is false. This differs from the optional
        // JsonElement members above, which are skipped when null.
        writer.WriteBoolean(PropName_updating, value.Updating);
        var value__ReplyTo = value.ReplyTo;
        // ReplyTo is omitted when it is null, which is the case for messages that answer no
        // request. When it is present it is written as a plain number through NullableInt32, for
        // example "reply_to": 7.
        if (value__ReplyTo.HasValue)
        {
            writer.WritePropertyName(PropName_reply_to);
            JsonSerializer.Serialize(writer, value__ReplyTo, NullableInt32);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Positions 0 to 5 follow the order of the PluginStatusMessage constructor. If a parameter is
    /// missing from the JSON, its DefaultValue is used. That is null for Info, Manifest and
    /// Compile, and false for Updating. Plugin and Enabled have no default.
    /// </summary>
    private static JsonParameterInfoValues[] PluginStatusMessageCtorParamInit() => new JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Plugin",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Enabled",
            ParameterType = typeof(bool),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Info",
            ParameterType = typeof(JsonElement?),
            Position = 2,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Manifest",
            ParameterType = typeof(JsonElement?),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Compile",
            ParameterType = typeof(JsonElement?),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Updating",
            ParameterType = typeof(bool),
            Position = 5,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        },
        new()
        {
            Name = "ReplyTo",
            ParameterType = typeof(int?),
            Position = 6,
            IsNullable = true,
            IsMemberInitializer = true,
        },
    };

    public JsonTypeInfo<global::RalmeRo.Contracts.PluginStatusRequest> PluginStatusRequest => _PluginStatusRequest ?? (_PluginStatusRequest = (JsonTypeInfo<global::RalmeRo.Contracts.PluginStatusRequest>)Options.GetTypeInfo(typeof(global::RalmeRo.Contracts.PluginStatusRequest)));

    private JsonTypeInfo<global::RalmeRo.Contracts.PluginStatusRequest> Create_PluginStatusRequest(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalmeRo.Contracts.PluginStatusRequest>(options, out JsonTypeInfo<global::RalmeRo.Contracts.PluginStatusRequest> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::RalmeRo.Contracts.PluginStatusRequest>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::RalmeRo.Contracts.PluginStatusRequest() { Plugin = (string)args[0], Id = (int)args[1] },
                PropertyMetadataInitializer = _ => PluginStatusRequestPropInit(options),
                ConstructorParameterMetadataInitializer = PluginStatusRequestCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::RalmeRo.Contracts.PluginStatusRequest).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, System.Array.Empty<System.Type>(), null),
                SerializeHandler = PluginStatusRequestSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::RalmeRo.Contracts.PluginStatusRequest>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
