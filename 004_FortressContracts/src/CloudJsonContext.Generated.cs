#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CA1507 // Use nameof instead of literal
#pragma warning disable CA1869 // Avoid creating a new JsonSerializerOptions instance for every serialization operation
#pragma warning disable SYSLIB0020 // Obsolete: IgnoreNullValues
#pragma warning disable SA1118 // Disable common generated code analyzer rules

namespace Fortress.Contracts
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    using System.CodeDom.Compiler;

    /// <summary>
    /// Default source-generation context for the cloud contract library.
    /// </summary>
    public sealed partial class CloudJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <inheritdoc/>
        protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudJsonContext"/> class.
        /// </summary>
        public CloudJsonContext()
            : base(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudJsonContext"/> class
        /// with a specified set of options.
        /// </summary>
        /// <param name="options">The options to bind the context to.</param>
        public CloudJsonContext(JsonSerializerOptions options)
            : base(options)
        {
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PolicyItemResult>> IReadOnlyListPolicyItemResult
        {
            // Cached on first access; the lookup goes through Options, so the instance is the same
            // one the options cache holds and reflects any custom converter found there. The cast
            // holds because the resolver returns JsonTypeInfo of exactly this type.
            get => _IReadOnlyListPolicyItemResult ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PolicyItemResult>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<PolicyItemResult>));
        }


        /// <summary>
        /// Metadata for the IReadOnlyList of PolicyItemResult. The interface has no constructor to
        /// call, so ObjectCreator stays null and this info serves writing only; deserializing into
        /// the interface is left to the library's handling of IEnumerable types.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PolicyItemResult>> Create_IReadOnlyListPolicyItemResult(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<PolicyItemResult>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<PolicyItemResult>>? jsonTypeInfo))
            {
                var objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<PolicyItemResult>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListPolicyItemResultSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<PolicyItemResult>, PolicyItemResult>(options, objectInfo);
                // Null NumberHandling means the element numbers follow whatever the options
                // specify rather than a per-type override.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the source of the info so the options can tell it came from
            // this resolver; set on both the generated and the custom-converter paths.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Fast-path writer that emits the list as a JSON array, calling the element handler
        /// directly instead of going through a converter per item. A null list becomes a JSON null
        /// token, not an empty array; an empty list becomes [].
        /// </summary>
        private void IReadOnlyListPolicyItemResultSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<PolicyItemResult>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            // foreach is used because the interface guarantees only enumeration order, not that
            // indexing is cheap.
            foreach (PolicyItemResult element in value)
            {
                PolicyItemResultSerializeHandler(writer, element);
            }

             writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.List<PolicyItemResult>> ListPolicyItemResult
        {
            get => _ListPolicyItemResult ??= (JsonTypeInfo<global::System.Collections.Generic.List<PolicyItemResult>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<PolicyItemResult>));
        }


        /// <summary>
        /// The concrete List has a parameterless constructor, so unlike the interface variant it
        /// can be created during deserialization and filled element by element.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<PolicyItemResult>> Create_ListPolicyItemResult(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<PolicyItemResult>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<PolicyItemResult>>? jsonTypeInfo))
            {
                var objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<PolicyItemResult>>
                {
                    ObjectCreator = () => new global::System.Collections.Generic.List<PolicyItemResult>(),
                    SerializeHandler = ListPolicyItemResultSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<PolicyItemResult>, PolicyItemResult>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListPolicyItemResultSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<PolicyItemResult>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            // Indexed loop over the concrete List avoids allocating or boxing an enumerator;
            // element order is preserved.
            for (int i = 0; i < value.Count; i++)
            {
                PolicyItemResultSerializeHandler(writer, value[i]);
            }

             writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            get => _DateTimeOffset ??= (JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));
        }

        private JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out JsonTypeInfo<global::System.DateTimeOffset>? jsonTypeInfo))
            {
                // Without a custom converter, the library's built-in DateTimeOffset converter
                // fixes the wire format.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, JsonMetadataServices.DateTimeOffsetConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.DateTimeOffset?> NullableDateTimeOffset
        {
            get => _NullableDateTimeOffset ??= (JsonTypeInfo<global::System.DateTimeOffset?>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset?));
        }

        private JsonTypeInfo<global::System.DateTimeOffset?> Create_NullableDateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset?>(options, out JsonTypeInfo<global::System.DateTimeOffset?>? jsonTypeInfo))
            {
                // The nullable converter wraps the DateTimeOffset converter resolved from these
                // same options, so a custom converter for the underlying type also applies to the
                // nullable form; a null value is written as a JSON null.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);		
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Guid> Guid
        {
            get => _Guid ??= (JsonTypeInfo<global::System.Guid>)Options.GetTypeInfo(typeof(global::System.Guid));
        }

        private JsonTypeInfo<global::System.Guid> Create_Guid(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid>(options, out JsonTypeInfo<global::System.Guid>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Guid>(options, JsonMetadataServices.GuidConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Guid?> NullableGuid
        {
            get => _NullableGuid ??= (JsonTypeInfo<global::System.Guid?>)Options.GetTypeInfo(typeof(global::System.Guid?));
        }

        private JsonTypeInfo<global::System.Guid?> Create_NullableGuid(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid?>(options, out JsonTypeInfo<global::System.Guid?>? jsonTypeInfo))
            {
                // Same wrapping as for the nullable DateTimeOffset: any custom Guid converter in
                // the options is reused, and null values map to a JSON null.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.Guid>(options);		
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Guid?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString
        {
            get => _IReadOnlyListString ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>));
        }


        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? jsonTypeInfo))
            {
                var objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListStringSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes each string as a JSON string value; a null element inside the list is written as
        /// a JSON null, and a null list as a single null token.
        /// </summary>
        private void IReadOnlyListStringSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (string element in value)
            {
                writer.WriteStringValue(element);
            }

             writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.List<string>> ListString
        {
            get => _ListString ??= (JsonTypeInfo<global::System.Collections.Generic.List<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<string>));
        }


        private JsonTypeInfo<global::System.Collections.Generic.List<string>> Create_ListString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<string>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<string>>? jsonTypeInfo))
            {
                var objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<string>>
                {
                    ObjectCreator = () => new global::System.Collections.Generic.List<string>(),
                    SerializeHandler = ListStringSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<string>, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListStringSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                writer.WriteStringValue(value[i]);
            }

             writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<int> Int32
        {
            get => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
        }

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<long> Int64
        {
            get => _Int64 ??= (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
        }

        private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out JsonTypeInfo<long>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options, JsonMetadataServices.Int64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<string> String
        {
            get => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// No public cached property is declared here for this list type; its metadata is reached
        /// only through the resolver when a containing type or a caller requests it.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ModuleState>> Create_IReadOnlyListModuleState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<ModuleState>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ModuleState>>? jsonTypeInfo))
            {
                var objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<ModuleState>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListModuleStateSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<ModuleState>, ModuleState>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Each ModuleState is written with its own generated handler, which bypasses any custom
        /// converter registered for ModuleState on this fast path.
        /// </summary>
        private void IReadOnlyListModuleStateSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<ModuleState>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (ModuleState element in value)
            {
                ModuleStateSerializeHandler(writer, element);
            }

             writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<TelemetryDetection>> IReadOnlyListTelemetryDetection
        {
            get => _IReadOnlyListTelemetryDetection ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<TelemetryDetection>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<TelemetryDetection>));
        }


        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<TelemetryDetection>> Create_IReadOnlyListTelemetryDetection(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<TelemetryDetection>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<TelemetryDetection>>? jsonTypeInfo))
            {
                var objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<TelemetryDetection>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListTelemetryDetectionSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<TelemetryDetection>, TelemetryDetection>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Same array shape as the other list handlers: null list gives null, empty list gives [],
        /// elements in enumeration order.
        /// </summary>
        private void IReadOnlyListTelemetryDetectionSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<TelemetryDetection>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (TelemetryDetection element in value)
            {
                TelemetryDetectionSerializeHandler(writer, element);
            }

             writer.WriteEndArray();
        }

        /// <summary>
        /// Returns true only when a converter in options.Converters claims the type; the result is
        /// then a plain value info wrapping that converter, so the generated property metadata and
        /// serialize handler for the type are bypassed entirely. Every Create_ method calls this
        /// first, so a user-supplied converter always wins over the generated contract.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType>? jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        /// <summary>
        /// Scans options.Converters in list order and takes the first converter whose CanConvert
        /// accepts the type; later matches are never consulted, so registration order decides which
        /// converter applies. Null entries in the list are skipped. An empty list returns null and
        /// the generated metadata is used.
        /// </summary>
        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    // CanConvert has just returned true for this converter, so ExpandConverter is
                    // told not to repeat the check.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a matching converter into one usable for a single type. A JsonConverterFactory is
        /// asked for the concrete converter; any other converter is returned unchanged. With
        /// validateCanConvert true, an incompatible converter throws InvalidOperationException
        /// before any factory is invoked.
        /// </summary>
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                // A factory must produce a concrete converter; null or another factory would leave
                // no converter to serialize with, so both cases throw instead of being returned.
                if (converter is null || converter is JsonConverterFactory)
                {
                	throw new InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
                }
            }

            return converter;
        }

        /// <inheritdoc/>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            // Delegates to the bound options, which cache per type and call back into the resolver
            // method below on first use. TryGetTypeInfo yields null rather than throwing for a
            // type the context does not cover.
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        /// <summary>
        /// Resolver entry point used by the options when metadata for a type is requested. Each
        /// supported type is matched by exact equality, so a derived class, a different collection
        /// type such as an array, or any type not listed falls through to null. A fresh
        /// JsonTypeInfo is built for the options passed in, not for this context's own Options.
        /// </summary>
        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(bool?))
            {
                return Create_NullableBoolean(options);
            }

            if (type == typeof(global::Fortress.Contracts.CloudAgentStatus))
            {
                return Create_CloudAgentStatus(options);
            }

            if (type == typeof(global::Fortress.Contracts.CloudEnrollParams))
            {
                return Create_CloudEnrollParams(options);
            }

            if (type == typeof(global::Fortress.Contracts.CloudError))
            {
                return Create_CloudError(options);
            }

            if (type == typeof(global::Fortress.Contracts.CloudPolicy))
            {
                return Create_CloudPolicy(options);
            }

            if (type == typeof(global::Fortress.Contracts.EnrollRequest))
            {
                return Create_EnrollRequest(options);
            }

            if (type == typeof(global::Fortress.Contracts.EnrollResponse))
            {
                return Create_EnrollResponse(options);
            }

            if (type == typeof(global::Fortress.Contracts.HeartbeatRequest))
            {
                return Create_HeartbeatRequest(options);
            }

            if (type == typeof(global::Fortress.Contracts.HeartbeatResponse))
            {
                return Create_HeartbeatResponse(options);
            }


            if (type == typeof(global::Fortress.Contracts.ModuleState))
            {
                return Create_ModuleState(options);
            }

            if (type == typeof(global::Fortress.Contracts.PolicyAppliedRequest))
            {
                return Create_PolicyAppliedRequest(options);
            }

            if (type == typeof(global::Fortress.Contracts.PolicyItemResult))
            {
                return Create_PolicyItemResult(options);
            }

            if (type == typeof(global::Fortress.Contracts.TelemetryDetection))
            {
                return Create_TelemetryDetection(options);
            }

            if (type == typeof(global::Fortress.Contracts.TelemetryRequest))
            {
                return Create_TelemetryRequest(options);
            }

            if (type == typeof(global::Fortress.Contracts.TelemetryResponse))
            {
                return Create_TelemetryResponse(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, long>))
            {
                return Create_IReadOnlyDictionaryStringInt64(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Fortress.Contracts.ModuleState>))
            {
                return Create_IReadOnlyListModuleState(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Fortress.Contracts.PolicyItemResult>))
            {
                return Create_IReadOnlyListPolicyItemResult(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Fortress.Contracts.TelemetryDetection>))
            {
                return Create_IReadOnlyListTelemetryDetection(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<string>))
            {
                return Create_IReadOnlyListString(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Fortress.Contracts.PolicyItemResult>))
            {
                return Create_ListPolicyItemResult(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<string>))
            {
                return Create_ListString(options);
            }

            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }

            if (type == typeof(global::System.DateTimeOffset?))
            {
                return Create_NullableDateTimeOffset(options);
            }

            if (type == typeof(global::System.Guid))
            {
                return Create_Guid(options);
            }

            if (type == typeof(global::System.Guid?))
            {
                return Create_NullableGuid(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(long))
            {
                return Create_Int64(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            // Null here tells the options that this context has no metadata for the type; with no
            // other resolver in the chain, serializing such a type fails.
            return null;
        }
    }
}
