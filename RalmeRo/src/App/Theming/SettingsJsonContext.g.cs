#pragma warning disable CS0162, CS0219, CS1591, CS8073, CS8597, IL2026, IL2072, IL3050, SYSLIB1219
namespace App.Theming
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::RalmeRo.App.Services;
    using global::RalmeRo.App.Services.Hosts;
    using global::RalmeRo.App.Services.Routing;

    internal sealed partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Metadata for a six-argument constructor. Each entry's Position must equal the argument's
        /// index in the constructor signature, because the serializer fills the argument array by
        /// Position, not by Name. Reordering entries without renumbering them binds JSON values to
        /// the wrong arguments.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateConstructorParameters()
        {
            return [
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // The name comes from ResourceKeys.Ka() rather than a literal, so the JSON key
                // matched to this argument is whatever that call returns at run time. IsNullable
                // is false here, so a list argument is expected.
                Name = global::Resources2.ResourceKeys.Ka(),
                ParameterType = typeof(global::System.Collections.Generic.IList<string>),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // This argument is int? with IsNullable true, so a JSON null or an absent key
                // leaves it null instead of 0.
                Name = global::Resources2.ResourceKeys.KB(),
                ParameterType = typeof(int?),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // IsNullable is false for this string argument and the next one. An
                // annotation-aware serializer may therefore reject null, while a null-tolerant
                // configuration passes it through.
                Name = global::Resources2.ResourceKeys.Kb(),
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = global::Resources2.ResourceKeys.KC(),
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // This is the second nullable int argument, and it follows the same null and
                // absent-key rule as Position 1.
                Name = global::Resources2.ResourceKeys.Kc(),
                ParameterType = typeof(int?),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // This argument takes a raw JsonObject, so its content is kept as a mutable node
                // tree instead of being bound to a typed model. IsNullable is true, so it may be
                // null.
                Name = global::Resources2.ResourceKeys.KD(),
                ParameterType = typeof(global::System.Text.Json.Nodes.JsonObject),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            ];
        }

        /// <summary>
        /// The JsonTypeInfo is resolved through Options once and then cached in the field. If two
        /// threads race here, both may call GetTypeInfo, and the last write to the field wins.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.App.Services.SettingsData> SettingsData => this._SettingsData ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.App.Services.SettingsData>)Options.GetTypeInfo(typeof(global::RalmeRo.App.Services.SettingsData));

        /// <summary>
        /// Builds the metadata for SettingsData. It uses the parameterless constructor and property
        /// setters, not the constructor described by CreateConstructorParameters.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.App.Services.SettingsData> CreateSettingsDataInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            // TryCreateValueInfo succeeds when the options already supply a converter for
            // SettingsData. In that case the converter is used as is, and none of the object
            // metadata below is built.
            if (!TryCreateValueInfo<global::RalmeRo.App.Services.SettingsData>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalmeRo.App.Services.SettingsData> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalmeRo.App.Services.SettingsData> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalmeRo.App.Services.SettingsData>
                {
                    // Deserialization always starts from a default-constructed SettingsData. Any
                    // key missing from the JSON therefore keeps whatever value that constructor
                    // assigns.
                    ObjectCreator = static () => new global::RalmeRo.App.Services.SettingsData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SettingsJsonContext.CreatePropertyInfos(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [], modifiers: null),
                    SerializeHandler = this.WriteSettingsData,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalmeRo.App.Services.SettingsData>(options, objectInfo);
                // A null value means no per-type override, so number handling falls back to
                // whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }
            // Marks this context as the owner of the info. This lets the serializer tell that the
            // info belongs to this resolver when options combine several resolvers.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreatePropertyInfos(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length of 16 must equal the number of info blocks below. Each block writes
            // to its own fixed index from 0 to 15, so adding a property without growing the array
            // throws IndexOutOfRangeException.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[16];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).DnsProviderId,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).DnsProviderId = value!,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "DnsProviderId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("DnsProviderId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).BypassAll,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).BypassAll = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "BypassAll",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("BypassAll", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Boolean), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).BlockQuic,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).BlockQuic = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "BlockQuic",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("BlockQuic", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Boolean), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).StepsJson,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).StepsJson = value!,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "StepsJson",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("StepsJson", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // These flags declare the getter and setter as non-nullable. When the options respect
            // nullable annotations, serializing or deserializing a null for this property throws
            // JsonException. When they do not, the flags have no effect.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).DesyncList,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).DesyncList = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "DesyncList",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("DesyncList", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::System.String>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The same non-nullable rule covers each collection property that follows it with
            // these two flags set. A JSON null for the list is rejected only when the options
            // respect nullable annotations.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).BlockList,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).BlockList = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "BlockList",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("BlockList", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::System.String>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).AllowList,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).AllowList = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "AllowList",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("AllowList", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::System.String>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).BlockApps,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).BlockApps = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "BlockApps",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("BlockApps", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::System.String>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::RalmeRo.App.Services.Hosts.HostEntry>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).Hosts,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).Hosts = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Hosts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("Hosts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::RalmeRo.App.Services.Hosts.HostEntry>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::RalmeRo.App.Services.Routing.ProxyProfile>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).Proxies,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).Proxies = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Proxies",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("Proxies", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::RalmeRo.App.Services.Routing.ProxyProfile>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).ActiveRouteId,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).ActiveRouteId = value!,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ActiveRouteId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("ActiveRouteId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::RalmeRo.App.Services.Routing.RouteRule>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).RouteRules,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).RouteRules = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "RouteRules",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("RouteRules", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::RalmeRo.App.Services.Routing.RouteRule>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            properties[11].IsGetNullable = false;
            properties[11].IsSetNullable = false;

            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).PauseMinutes,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).PauseMinutes = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "PauseMinutes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("PauseMinutes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Int32), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);

            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).AlertsUnreachable,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).AlertsUnreachable = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "AlertsUnreachable",
                JsonPropertyName = "alerts_unreachable_v2",
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("AlertsUnreachable", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Boolean), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);

            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).DebugLog,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).DebugLog = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "DebugLog",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("DebugLog", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Boolean), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);

            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalmeRo.App.Services.SettingsData),
                Converter = null,
                Getter = static obj => ((global::RalmeRo.App.Services.SettingsData)obj).RequesterLog,
                Setter = static (obj, value) => ((global::RalmeRo.App.Services.SettingsData)obj).RequesterLog = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "RequesterLog",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalmeRo.App.Services.SettingsData).GetProperty("RequesterLog", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Boolean), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info15);

            return properties;
        }

        private void WriteSettingsData(global::System.Text.Json.Utf8JsonWriter writer, global::RalmeRo.App.Services.SettingsData? value)
        {
            // A null SettingsData is written as a JSON null literal, not an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Keys are emitted in this fixed order. Any reader that relies on key position depends
            // on it.
            writer.WriteStartObject();
            // WriteString writes JSON null when the string is null, so an unset provider id
            // appears as null, not as an empty string.
            writer.WriteString(PropName_dns_provider_id, value.DnsProviderId);
            writer.WriteBoolean(PropName_bypass_all, value.BypassAll);
            writer.WriteBoolean(PropName_block_quic, value.BlockQuic);
            writer.WriteString(PropName_steps_json, value.StepsJson);
            writer.WritePropertyName(PropName_desync_list);
            this.WriteHostEntryList(writer, value.DesyncList);
            writer.WritePropertyName(PropName_block_list);
            this.WriteHostEntryList(writer, value.BlockList);
            writer.WritePropertyName(PropName_allow_list);
            this.WriteHostEntryList(writer, value.AllowList);
            writer.WritePropertyName(PropName_block_apps);
            this.WriteHostEntryList(writer, value.BlockApps);
            writer.WritePropertyName(PropName_hosts);
            this.WriteHostEntryList(writer, value.Hosts);
            writer.WritePropertyName(PropName_proxies);
            this.WriteHostEntryList(writer, value.Proxies);
            // As with the provider id, a null ActiveRouteId is written as a JSON null value.
            writer.WriteString(PropName_active_route_id, value.ActiveRouteId);
            writer.WritePropertyName(PropName_route_rules);
            this.WriteHostEntryList(writer, value.RouteRules);
            // Written as a bare JSON number. For example, a value of 15 appears as 15, not "15".
            writer.WriteNumber(PropName_pause_minutes, value.PauseMinutes);
            writer.WriteBoolean(PropName_alerts_unreachable_v2, value.AlertsUnreachable);
            writer.WriteBoolean(PropName_debug_log, value.DebugLog);
            writer.WriteBoolean(PropName_requester_log, value.RequesterLog);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached type info for IList&lt;string&gt;, the type of constructor argument 0. It is
        /// resolved lazily through Options the same way as SettingsData.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<string>> IListString => this._IListString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IList<string>));
    }
}
#pragma warning restore CS0162, CS0219, CS1591, CS8073, CS8597, IL2026, IL2072, IL3050, SYSLIB1219
