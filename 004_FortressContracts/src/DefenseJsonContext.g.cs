#pragma warning disable CS8019
#pragma warning disable CS1573
#pragma warning disable CS1591
#pragma warning disable CS0612
#pragma warning disable IL2026
#pragma warning disable IL2111
#pragma warning disable IL2118
#pragma warning disable CA2263

namespace Fortress.Contracts
{
    using global::System;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class DefenseJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] NetworkInfoPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[8];

            JsonPropertyInfoValues<bool> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NetworkInfo),
                Converter = null,
                Getter = static obj => ((NetworkInfo)obj).FirewallAvailable,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FirewallAvailable",
                JsonPropertyName = "firewallAvailable",
                AttributeProviderFactory = static () => typeof(NetworkInfo).GetProperty("FirewallAvailable", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NetworkInfo),
                Converter = null,
                Getter = static obj => ((NetworkInfo)obj).FirewallDetail,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FirewallDetail",
                JsonPropertyName = "firewallDetail",
                AttributeProviderFactory = static () => typeof(NetworkInfo).GetProperty("FirewallDetail", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<FirewallRuleInfo>> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NetworkInfo),
                Converter = null,
                Getter = static obj => ((NetworkInfo)obj).Rules,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Rules",
                JsonPropertyName = "rules",
                AttributeProviderFactory = static () => typeof(NetworkInfo).GetProperty("Rules", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<FirewallRuleInfo>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            JsonPropertyInfoValues<int> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NetworkInfo),
                Converter = null,
                Getter = static obj => ((NetworkInfo)obj).ListedDomains,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ListedDomains",
                JsonPropertyName = "listedDomains",
                AttributeProviderFactory = static () => typeof(NetworkInfo).GetProperty("ListedDomains", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            JsonPropertyInfoValues<int> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NetworkInfo),
                Converter = null,
                Getter = static obj => ((NetworkInfo)obj).ListedIps,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ListedIps",
                JsonPropertyName = "listedIps",
                AttributeProviderFactory = static () => typeof(NetworkInfo).GetProperty("ListedIps", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            JsonPropertyInfoValues<string> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NetworkInfo),
                Converter = null,
                Getter = static obj => ((NetworkInfo)obj).ListsFolder,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ListsFolder",
                JsonPropertyName = "listsFolder",
                AttributeProviderFactory = static () => typeof(NetworkInfo).GetProperty("ListsFolder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            JsonPropertyInfoValues<long> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NetworkInfo),
                Converter = null,
                Getter = static obj => ((NetworkInfo)obj).BlockedConnections,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "BlockedConnections",
                JsonPropertyName = "blockedConnections",
                AttributeProviderFactory = static () => typeof(NetworkInfo).GetProperty("BlockedConnections", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            JsonPropertyInfoValues<long> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(NetworkInfo),
                Converter = null,
                Getter = static obj => ((NetworkInfo)obj).BlockedDomains,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "BlockedDomains",
                JsonPropertyName = "blockedDomains",
                AttributeProviderFactory = static () => typeof(NetworkInfo).GetProperty("BlockedDomains", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            return properties;
        }

        private void NetworkInfoSerializeHandler(Utf8JsonWriter writer, NetworkInfo? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_firewallAvailable, value.FirewallAvailable);
            string firewallDetailValue = value.FirewallDetail;
            if (firewallDetailValue != null)
            {
                writer.WriteString(PropName_firewallDetail, firewallDetailValue);
            }

            global::System.Collections.Generic.IReadOnlyList<FirewallRuleInfo> rulesValue = value.Rules;
            if (rulesValue != null)
            {
                writer.WritePropertyName(PropName_rules);
                IReadOnlyListFirewallRuleInfoSerializeHandler(writer, rulesValue);
            }

            writer.WriteNumber(PropName_listedDomains, value.ListedDomains);
            writer.WriteNumber(PropName_listedIps, value.ListedIps);
            string listsFolderValue = value.ListsFolder;
            if (listsFolderValue != null)
            {
                writer.WriteString(PropName_listsFolder, listsFolderValue);
            }

            writer.WriteNumber(PropName_blockedConnections, value.BlockedConnections);
            writer.WriteNumber(PropName_blockedDomains, value.BlockedDomains);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] NetworkInfoCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "FirewallAvailable",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "FirewallDetail",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Rules",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<FirewallRuleInfo>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "ListedDomains",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "ListedIps",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "ListsFolder",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "BlockedConnections",
                ParameterType = typeof(long),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "BlockedDomains",
                ParameterType = typeof(long),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        public JsonTypeInfo<PathsParams> PathsParams
        {
            get => _PathsParams ??= (JsonTypeInfo<PathsParams>)Options.GetTypeInfo(typeof(PathsParams));
        }

        private JsonTypeInfo<PathsParams> Create_PathsParams(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<PathsParams>(options, out JsonTypeInfo<PathsParams> jsonTypeInfo))
            {
                JsonObjectInfoValues<PathsParams> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new PathsParams((global::System.Collections.Generic.IReadOnlyList<string>?)args[0]),
                    PropertyMetadataInitializer = _ => PathsParamsPropInit(options),
                    ConstructorParameterMetadataInitializer = PathsParamsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(PathsParams).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, new global::System.Type[] { typeof(global::System.Collections.Generic.IReadOnlyList<string>) }, null),
                    SerializeHandler = PathsParamsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<PathsParams>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PathsParamsPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PathsParams),
                Converter = null,
                Getter = static obj => ((PathsParams)obj).Paths,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Paths",
                JsonPropertyName = "paths",
                AttributeProviderFactory = static () => typeof(PathsParams).GetProperty("Paths", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;
        }

        private void PathsParamsSerializeHandler(Utf8JsonWriter writer, PathsParams? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            global::System.Collections.Generic.IReadOnlyList<string> pathsValue = value.Paths;
            if (pathsValue != null)
            {
                writer.WritePropertyName(PropName_paths);
                IReadOnlyListStringSerializeHandler(writer, pathsValue);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] PathsParamsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Paths",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        public JsonTypeInfo<ProtectedSitesParams> ProtectedSitesParams
        {
            get => _ProtectedSitesParams ??= (JsonTypeInfo<ProtectedSitesParams>)Options.GetTypeInfo(typeof(ProtectedSitesParams));
        }

        private JsonTypeInfo<ProtectedSitesParams> Create_ProtectedSitesParams(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ProtectedSitesParams>(options, out JsonTypeInfo<ProtectedSitesParams> jsonTypeInfo))
            {
                JsonObjectInfoValues<ProtectedSitesParams> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new ProtectedSitesParams((global::System.Collections.Generic.IReadOnlyList<string>?)args[0]),
                    PropertyMetadataInitializer = _ => ProtectedSitesParamsPropInit(options),
                    ConstructorParameterMetadataInitializer = ProtectedSitesParamsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(ProtectedSitesParams).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, new global::System.Type[] { typeof(global::System.Collections.Generic.IReadOnlyList<string>) }, null),
                    SerializeHandler = ProtectedSitesParamsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ProtectedSitesParams>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ProtectedSitesParamsPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>?> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProtectedSitesParams),
                Converter = null,
                Getter = static obj => ((ProtectedSitesParams)obj).Sites,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Sites",
                JsonPropertyName = "sites",
                AttributeProviderFactory = static () => typeof(ProtectedSitesParams).GetProperty("Sites", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }

        private void ProtectedSitesParamsSerializeHandler(Utf8JsonWriter writer, ProtectedSitesParams? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            global::System.Collections.Generic.IReadOnlyList<string>? sitesValue = value.Sites;
            if (sitesValue != null)
            {
                writer.WritePropertyName(PropName_sites);
                IReadOnlyListStringSerializeHandler(writer, sitesValue);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ProtectedSitesParamsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Sites",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            }
        };

        public JsonTypeInfo<RansomwareInfo> RansomwareInfo
        {
            get => _RansomwareInfo ??= (JsonTypeInfo<RansomwareInfo>)Options.GetTypeInfo(typeof(RansomwareInfo));
        }
    }
}
