#pragma warning disable CS8765
namespace QuaraLia.Core.Services
{
    using QuaraLia.Core.Models;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source-generated System.Text.Json metadata for <see cref="AnomalyStatsDocument"/> and
    /// the records it carries.
    /// </summary>
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true)]
    [JsonSerializable(typeof(AnomalyStatsDocument))]
    [System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "9.0.14.36724")]
    internal class AnomalyStatsDocumentJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyCounters>? _AnomalyCounters;
        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyKindMark>? _AnomalyKindMark;
        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyKindTally>? _AnomalyKindTally;
        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyRunRecord>? _AnomalyRunRecord;
        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalySourceTotal>? _AnomalySourceTotal;
        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyStatsDocument>? _AnomalyStatsDocument;
        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyStatsMarker>? _AnomalyStatsMarker;
        private JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyKindMark>>? _ListAnomalyKindMark;
        private JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyKindTally>>? _ListAnomalyKindTally;
        private JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyRunRecord>>? _ListAnomalyRunRecord;
        private JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalySourceTotal>>? _ListAnomalySourceTotal;
        private JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyStatsMarker>>? _ListAnomalyStatsMarker;
        private JsonTypeInfo<List<string>>? _ListString;
        private JsonTypeInfo<DateTime>? _DateTime;
        private JsonTypeInfo<DateTime?>? _NullableDateTime;
        private JsonTypeInfo<long>? _Int64;
        private JsonTypeInfo<string>? _String;

        public AnomalyStatsDocumentJsonContext() : base((JsonSerializerOptions?)null) { }

        public AnomalyStatsDocumentJsonContext(JsonSerializerOptions options) : base(options) { }

        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        public static AnomalyStatsDocumentJsonContext Default { get; } = new AnomalyStatsDocumentJsonContext(new JsonSerializerOptions(s_defaultOptions));

        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        public JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyCounters> AnomalyCounters => _AnomalyCounters ??= (JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyCounters>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.AnomalyCounters));

        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyCounters> Create_AnomalyCounters(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.AnomalyCounters>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyCounters>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyCounters> objectInfo = new JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyCounters>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::QuaraLia.Core.Models.AnomalyCounters((long)args[0], (long)args[1], (long)args[2], (long)args[3], (long)args[4], (long)args[5], (long)args[6], (long)args[7]),
                    PropertyMetadataInitializer = _ => AnomalyCountersPropInit(options),
                    ConstructorParameterMetadataInitializer = AnomalyCountersCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyCounters).GetConstructor(InstanceMemberBindingFlags, null, new global::System.Type[] {typeof(long), typeof(long), typeof(long), typeof(long), typeof(long), typeof(long), typeof(long), typeof(long)}, null),
                    SerializeHandler = AnomalyCountersSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuaraLia.Core.Models.AnomalyCounters>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] AnomalyCountersPropInit(JsonSerializerOptions options)
        {

            JsonPropertyInfo[] properties = new JsonPropertyInfo[8];

            var info1 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyCounters),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyCounters)obj).Ticks,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ticks",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyCounters).GetProperty("Ticks", InstanceMemberBindingFlags, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<long>(options, info1);

            var info2 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyCounters),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyCounters)obj).Hits,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyCounters).GetProperty("Hits", InstanceMemberBindingFlags, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<long>(options, info2);

            var info3 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyCounters),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyCounters)obj).Distinct,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Distinct",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyCounters).GetProperty("Distinct", InstanceMemberBindingFlags, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<long>(options, info3);

            var info4 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyCounters),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyCounters)obj).UiHits,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UiHits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyCounters).GetProperty("UiHits", InstanceMemberBindingFlags, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<long>(options, info4);

            var info5 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyCounters),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyCounters)obj).ContextHits,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ContextHits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyCounters).GetProperty("ContextHits", InstanceMemberBindingFlags, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<long>(options, info5);

            var info6 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyCounters),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyCounters)obj).DiskHits,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DiskHits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyCounters).GetProperty("DiskHits", InstanceMemberBindingFlags, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<long>(options, info6);

            var info7 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyCounters),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyCounters)obj).ConfirmedHits,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConfirmedHits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyCounters).GetProperty("ConfirmedHits", InstanceMemberBindingFlags, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<long>(options, info7);

            var info8 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyCounters),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyCounters)obj).UnconfirmedHits,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UnconfirmedHits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyCounters).GetProperty("UnconfirmedHits", InstanceMemberBindingFlags, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<long>(options, info8);
            return properties;
        }
        private void AnomalyCountersSerializeHandler(Utf8JsonWriter writer, global::QuaraLia.Core.Models.AnomalyCounters value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartObject();
                writer.WriteNumber(PropName_ticks, value.Ticks);
                writer.WriteNumber(PropName_hits, value.Hits);
                writer.WriteNumber(PropName_distinct, value.Distinct);
                writer.WriteNumber(PropName_uiHits, value.UiHits);
                writer.WriteNumber(PropName_contextHits, value.ContextHits);
                writer.WriteNumber(PropName_diskHits, value.DiskHits);
                writer.WriteNumber(PropName_confirmedHits, value.ConfirmedHits);
                writer.WriteNumber(PropName_unconfirmedHits, value.UnconfirmedHits);
                writer.WriteEndObject();
            }
        }
        private static JsonParameterInfoValues[] AnomalyCountersCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Ticks",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Hits",
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Distinct",
                ParameterType = typeof(long),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "UiHits",
                ParameterType = typeof(long),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "ContextHits",
                ParameterType = typeof(long),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "DiskHits",
                ParameterType = typeof(long),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "ConfirmedHits",
                ParameterType = typeof(long),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "UnconfirmedHits",
                ParameterType = typeof(long),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        private static readonly JsonEncodedText PropName_ticks = JsonEncodedText.Encode("ticks", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_hits = JsonEncodedText.Encode("hits", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_distinct = JsonEncodedText.Encode("distinct", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_uiHits = JsonEncodedText.Encode("uiHits", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_contextHits = JsonEncodedText.Encode("contextHits", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_diskHits = JsonEncodedText.Encode("diskHits", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_confirmedHits = JsonEncodedText.Encode("confirmedHits", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_unconfirmedHits = JsonEncodedText.Encode("unconfirmedHits", (JavaScriptEncoder?)null);

        public JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyKindMark> AnomalyKindMark => _AnomalyKindMark ??= (JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyKindMark>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.AnomalyKindMark));

        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyKindMark> Create_AnomalyKindMark(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.AnomalyKindMark>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyKindMark>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyKindMark> objectInfo = new JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyKindMark>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::QuaraLia.Core.Models.AnomalyKindMark((string)args[0], (long)args[1]),
                    PropertyMetadataInitializer = _ => AnomalyKindMarkPropInit(options),
                    ConstructorParameterMetadataInitializer = AnomalyKindMarkCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyKindMark).GetConstructor(InstanceMemberBindingFlags, null, new global::System.Type[] {typeof(string), typeof(long)}, null),
                    SerializeHandler = AnomalyKindMarkSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuaraLia.Core.Models.AnomalyKindMark>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] AnomalyKindMarkPropInit(JsonSerializerOptions options)
        {

            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyKindMark),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyKindMark)obj).Kind,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyKindMark).GetProperty("Kind", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyKindMark),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyKindMark)obj).Distinct,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Distinct",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyKindMark).GetProperty("Distinct", InstanceMemberBindingFlags, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<long>(options, info2);
            return properties;
        }
        private void AnomalyKindMarkSerializeHandler(Utf8JsonWriter writer, global::QuaraLia.Core.Models.AnomalyKindMark value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartObject();
                writer.WriteString(PropName_kind, value.Kind);
                writer.WriteNumber(PropName_distinct, value.Distinct);
                writer.WriteEndObject();
            }
        }
        private static JsonParameterInfoValues[] AnomalyKindMarkCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Distinct",
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        private static readonly JsonEncodedText PropName_kind = JsonEncodedText.Encode("kind", (JavaScriptEncoder?)null);

        public JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyKindTally> AnomalyKindTally => _AnomalyKindTally ??= (JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyKindTally>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.AnomalyKindTally));

        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyKindTally> Create_AnomalyKindTally(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.AnomalyKindTally>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyKindTally>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyKindTally> objectInfo = new JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyKindTally>
                {
                    ObjectCreator = static () => new global::QuaraLia.Core.Models.AnomalyKindTally(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AnomalyKindTallyPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyKindTally).GetConstructor(InstanceMemberBindingFlags, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = AnomalyKindTallySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuaraLia.Core.Models.AnomalyKindTally>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] AnomalyKindTallyPropInit(JsonSerializerOptions options)
        {

            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyKindTally),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyKindTally)obj).Kind,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyKindTally)obj).Kind = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyKindTally).GetProperty("Kind", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyKindTally),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyKindTally)obj).Distinct,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyKindTally)obj).Distinct = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Distinct",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyKindTally).GetProperty("Distinct", InstanceMemberBindingFlags, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<long>(options, info2);

            var info3 = new JsonPropertyInfoValues<DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyKindTally),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyKindTally)obj).LastUtc,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyKindTally)obj).LastUtc = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyKindTally).GetProperty("LastUtc", InstanceMemberBindingFlags, null, typeof(DateTime?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<DateTime?>(options, info3);

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyKindTally),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyKindTally)obj).LastDetail,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyKindTally)obj).LastDetail = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastDetail",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyKindTally).GetProperty("LastDetail", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            return properties;
        }
        private void AnomalyKindTallySerializeHandler(Utf8JsonWriter writer, global::QuaraLia.Core.Models.AnomalyKindTally value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartObject();
                writer.WriteString(PropName_kind, value.Kind);
                writer.WriteNumber(PropName_distinct, value.Distinct);
                writer.WritePropertyName(PropName_lastUtc);
                JsonSerializer.Serialize(writer, value.LastUtc, NullableDateTime);
                writer.WriteString(PropName_lastDetail, value.LastDetail);
                writer.WriteEndObject();
            }
        }

        private static readonly JsonEncodedText PropName_lastUtc = JsonEncodedText.Encode("lastUtc", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_lastDetail = JsonEncodedText.Encode("lastDetail", (JavaScriptEncoder?)null);

        public JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyRunRecord> AnomalyRunRecord => _AnomalyRunRecord ??= (JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyRunRecord>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.AnomalyRunRecord));

        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyRunRecord> Create_AnomalyRunRecord(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.AnomalyRunRecord>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyRunRecord>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyRunRecord> objectInfo = new JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyRunRecord>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::QuaraLia.Core.Models.AnomalyRunRecord((string)args[0], (DateTime)args[1], (DateTime)args[2], (global::QuaraLia.Core.Models.AnomalyCounters)args[3], (string?)args[4]),
                    PropertyMetadataInitializer = _ => AnomalyRunRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = AnomalyRunRecordCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyRunRecord).GetConstructor(InstanceMemberBindingFlags, null, new global::System.Type[] {typeof(string), typeof(DateTime), typeof(DateTime), typeof(global::QuaraLia.Core.Models.AnomalyCounters), typeof(string)}, null),
                    SerializeHandler = AnomalyRunRecordSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuaraLia.Core.Models.AnomalyRunRecord>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] AnomalyRunRecordPropInit(JsonSerializerOptions options)
        {

            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyRunRecord),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyRunRecord)obj).RunId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RunId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyRunRecord).GetProperty("RunId", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyRunRecord),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyRunRecord)obj).StartedUtc,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StartedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyRunRecord).GetProperty("StartedUtc", InstanceMemberBindingFlags, null, typeof(DateTime), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<DateTime>(options, info2);

            var info3 = new JsonPropertyInfoValues<DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyRunRecord),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyRunRecord)obj).LastFlushUtc,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastFlushUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyRunRecord).GetProperty("LastFlushUtc", InstanceMemberBindingFlags, null, typeof(DateTime), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<DateTime>(options, info3);

            var info4 = new JsonPropertyInfoValues<global::QuaraLia.Core.Models.AnomalyCounters>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyRunRecord),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyRunRecord)obj).Counters,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Counters",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyRunRecord).GetProperty("Counters", InstanceMemberBindingFlags, null, typeof(global::QuaraLia.Core.Models.AnomalyCounters), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::QuaraLia.Core.Models.AnomalyCounters>(options, info4);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info5 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyRunRecord),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyRunRecord)obj).Source,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Source",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyRunRecord).GetProperty("Source", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            return properties;
        }
        private void AnomalyRunRecordSerializeHandler(Utf8JsonWriter writer, global::QuaraLia.Core.Models.AnomalyRunRecord value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartObject();
                writer.WriteString(PropName_runId, value.RunId);
                writer.WriteString(PropName_startedUtc, value.StartedUtc);
                writer.WriteString(PropName_lastFlushUtc, value.LastFlushUtc);
                writer.WritePropertyName(PropName_counters);
                AnomalyCountersSerializeHandler(writer, value.Counters);
                writer.WriteString(PropName_source, value.Source);
                writer.WriteEndObject();
            }
        }
        private static JsonParameterInfoValues[] AnomalyRunRecordCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "RunId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "StartedUtc",
                ParameterType = typeof(DateTime),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "LastFlushUtc",
                ParameterType = typeof(DateTime),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Counters",
                ParameterType = typeof(global::QuaraLia.Core.Models.AnomalyCounters),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Source",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };

        private static readonly JsonEncodedText PropName_runId = JsonEncodedText.Encode("runId", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_startedUtc = JsonEncodedText.Encode("startedUtc", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_lastFlushUtc = JsonEncodedText.Encode("lastFlushUtc", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_counters = JsonEncodedText.Encode("counters", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_source = JsonEncodedText.Encode("source", (JavaScriptEncoder?)null);

        public JsonTypeInfo<global::QuaraLia.Core.Models.AnomalySourceTotal> AnomalySourceTotal => _AnomalySourceTotal ??= (JsonTypeInfo<global::QuaraLia.Core.Models.AnomalySourceTotal>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.AnomalySourceTotal));

        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalySourceTotal> Create_AnomalySourceTotal(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.AnomalySourceTotal>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.AnomalySourceTotal>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalySourceTotal> objectInfo = new JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalySourceTotal>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::QuaraLia.Core.Models.AnomalySourceTotal((string)args[0], (global::QuaraLia.Core.Models.AnomalyCounters)args[1]),
                    PropertyMetadataInitializer = _ => AnomalySourceTotalPropInit(options),
                    ConstructorParameterMetadataInitializer = AnomalySourceTotalCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalySourceTotal).GetConstructor(InstanceMemberBindingFlags, null, new global::System.Type[] {typeof(string), typeof(global::QuaraLia.Core.Models.AnomalyCounters)}, null),
                    SerializeHandler = AnomalySourceTotalSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuaraLia.Core.Models.AnomalySourceTotal>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] AnomalySourceTotalPropInit(JsonSerializerOptions options)
        {

            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalySourceTotal),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalySourceTotal)obj).Source,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Source",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalySourceTotal).GetProperty("Source", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<global::QuaraLia.Core.Models.AnomalyCounters>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalySourceTotal),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalySourceTotal)obj).Counters,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Counters",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalySourceTotal).GetProperty("Counters", InstanceMemberBindingFlags, null, typeof(global::QuaraLia.Core.Models.AnomalyCounters), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::QuaraLia.Core.Models.AnomalyCounters>(options, info2);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            return properties;
        }
        private void AnomalySourceTotalSerializeHandler(Utf8JsonWriter writer, global::QuaraLia.Core.Models.AnomalySourceTotal value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartObject();
                writer.WriteString(PropName_source, value.Source);
                writer.WritePropertyName(PropName_counters);
                AnomalyCountersSerializeHandler(writer, value.Counters);
                writer.WriteEndObject();
            }
        }
        private static JsonParameterInfoValues[] AnomalySourceTotalCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Source",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Counters",
                ParameterType = typeof(global::QuaraLia.Core.Models.AnomalyCounters),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        public JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyStatsDocument> AnomalyStatsDocument => _AnomalyStatsDocument ??= (JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyStatsDocument>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument));

        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyStatsDocument> Create_AnomalyStatsDocument(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.AnomalyStatsDocument>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyStatsDocument>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyStatsDocument> objectInfo = new JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyStatsDocument>
                {
                    ObjectCreator = static () => new global::QuaraLia.Core.Models.AnomalyStatsDocument(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AnomalyStatsDocumentPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument).GetConstructor(InstanceMemberBindingFlags, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = AnomalyStatsDocumentSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuaraLia.Core.Models.AnomalyStatsDocument>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] AnomalyStatsDocumentPropInit(JsonSerializerOptions options)
        {

            JsonPropertyInfo[] properties = new JsonPropertyInfo[8];

            var info1 = new JsonPropertyInfoValues<global::QuaraLia.Core.Models.AnomalyCounters>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).AllTime,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).AllTime = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AllTime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument).GetProperty("AllTime", InstanceMemberBindingFlags, null, typeof(global::QuaraLia.Core.Models.AnomalyCounters), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::QuaraLia.Core.Models.AnomalyCounters>(options, info1);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<List<global::QuaraLia.Core.Models.AnomalySourceTotal>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).AllTimeBySource,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).AllTimeBySource = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AllTimeBySource",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument).GetProperty("AllTimeBySource", InstanceMemberBindingFlags, null, typeof(List<global::QuaraLia.Core.Models.AnomalySourceTotal>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<List<global::QuaraLia.Core.Models.AnomalySourceTotal>>(options, info2);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).FirstWriteUtc,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).FirstWriteUtc = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FirstWriteUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument).GetProperty("FirstWriteUtc", InstanceMemberBindingFlags, null, typeof(DateTime?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<DateTime?>(options, info3);

            var info4 = new JsonPropertyInfoValues<DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).LastWriteUtc,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).LastWriteUtc = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastWriteUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument).GetProperty("LastWriteUtc", InstanceMemberBindingFlags, null, typeof(DateTime?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<DateTime?>(options, info4);

            var info5 = new JsonPropertyInfoValues<List<global::QuaraLia.Core.Models.AnomalyRunRecord>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).Runs,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).Runs = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Runs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument).GetProperty("Runs", InstanceMemberBindingFlags, null, typeof(List<global::QuaraLia.Core.Models.AnomalyRunRecord>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<List<global::QuaraLia.Core.Models.AnomalyRunRecord>>(options, info5);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info6 = new JsonPropertyInfoValues<List<global::QuaraLia.Core.Models.AnomalyStatsMarker>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).Markers,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).Markers = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Markers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument).GetProperty("Markers", InstanceMemberBindingFlags, null, typeof(List<global::QuaraLia.Core.Models.AnomalyStatsMarker>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<List<global::QuaraLia.Core.Models.AnomalyStatsMarker>>(options, info6);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            var info7 = new JsonPropertyInfoValues<List<global::QuaraLia.Core.Models.AnomalyKindTally>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).EventKinds,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).EventKinds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EventKinds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument).GetProperty("EventKinds", InstanceMemberBindingFlags, null, typeof(List<global::QuaraLia.Core.Models.AnomalyKindTally>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<List<global::QuaraLia.Core.Models.AnomalyKindTally>>(options, info7);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            var info8 = new JsonPropertyInfoValues<List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).SeenEventKeys,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.AnomalyStatsDocument)obj).SeenEventKeys = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SeenEventKeys",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument).GetProperty("SeenEventKeys", InstanceMemberBindingFlags, null, typeof(List<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<List<string>>(options, info8);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;
            return properties;
        }
        private void AnomalyStatsDocumentSerializeHandler(Utf8JsonWriter writer, global::QuaraLia.Core.Models.AnomalyStatsDocument value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartObject();
                writer.WritePropertyName(PropName_allTime);
                AnomalyCountersSerializeHandler(writer, value.AllTime);
                writer.WritePropertyName(PropName_allTimeBySource);
                ListAnomalySourceTotalSerializeHandler(writer, value.AllTimeBySource);
                writer.WritePropertyName(PropName_firstWriteUtc);
                JsonSerializer.Serialize(writer, value.FirstWriteUtc, NullableDateTime);
                writer.WritePropertyName(PropName_lastWriteUtc);
                JsonSerializer.Serialize(writer, value.LastWriteUtc, NullableDateTime);
                writer.WritePropertyName(PropName_runs);
                ListAnomalyRunRecordSerializeHandler(writer, value.Runs);
                writer.WritePropertyName(PropName_markers);
                ListAnomalyStatsMarkerSerializeHandler(writer, value.Markers);
                writer.WritePropertyName(PropName_eventKinds);
                ListAnomalyKindTallySerializeHandler(writer, value.EventKinds);
                writer.WritePropertyName(PropName_seenEventKeys);
                ListStringSerializeHandler(writer, value.SeenEventKeys);
                writer.WriteEndObject();
            }
        }

        private static readonly JsonEncodedText PropName_allTime = JsonEncodedText.Encode("allTime", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_allTimeBySource = JsonEncodedText.Encode("allTimeBySource", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_firstWriteUtc = JsonEncodedText.Encode("firstWriteUtc", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_lastWriteUtc = JsonEncodedText.Encode("lastWriteUtc", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_runs = JsonEncodedText.Encode("runs", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_markers = JsonEncodedText.Encode("markers", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_eventKinds = JsonEncodedText.Encode("eventKinds", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_seenEventKeys = JsonEncodedText.Encode("seenEventKeys", (JavaScriptEncoder?)null);

        public JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyStatsMarker> AnomalyStatsMarker => _AnomalyStatsMarker ??= (JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyStatsMarker>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.AnomalyStatsMarker));

        private JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyStatsMarker> Create_AnomalyStatsMarker(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.AnomalyStatsMarker>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.AnomalyStatsMarker>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyStatsMarker> objectInfo = new JsonObjectInfoValues<global::QuaraLia.Core.Models.AnomalyStatsMarker>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::QuaraLia.Core.Models.AnomalyStatsMarker((DateTime)args[0], (string?)args[1], (global::QuaraLia.Core.Models.AnomalyCounters)args[2], (List<global::QuaraLia.Core.Models.AnomalyKindMark>?)args[3]),
                    PropertyMetadataInitializer = _ => AnomalyStatsMarkerPropInit(options),
                    ConstructorParameterMetadataInitializer = AnomalyStatsMarkerCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsMarker).GetConstructor(InstanceMemberBindingFlags, null, new global::System.Type[] {typeof(DateTime), typeof(string), typeof(global::QuaraLia.Core.Models.AnomalyCounters), typeof(List<global::QuaraLia.Core.Models.AnomalyKindMark>)}, null),
                    SerializeHandler = AnomalyStatsMarkerSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuaraLia.Core.Models.AnomalyStatsMarker>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] AnomalyStatsMarkerPropInit(JsonSerializerOptions options)
        {

            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            var info1 = new JsonPropertyInfoValues<DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsMarker),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsMarker)obj).AtUtc,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AtUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsMarker).GetProperty("AtUtc", InstanceMemberBindingFlags, null, typeof(DateTime), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<DateTime>(options, info1);

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsMarker),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsMarker)obj).Label,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Label",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsMarker).GetProperty("Label", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new JsonPropertyInfoValues<global::QuaraLia.Core.Models.AnomalyCounters>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsMarker),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsMarker)obj).AllTimeAtMark,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AllTimeAtMark",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsMarker).GetProperty("AllTimeAtMark", InstanceMemberBindingFlags, null, typeof(global::QuaraLia.Core.Models.AnomalyCounters), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::QuaraLia.Core.Models.AnomalyCounters>(options, info3);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<List<global::QuaraLia.Core.Models.AnomalyKindMark>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.AnomalyStatsMarker),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.AnomalyStatsMarker)obj).EventKindsAtMark,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EventKindsAtMark",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.AnomalyStatsMarker).GetProperty("EventKindsAtMark", InstanceMemberBindingFlags, null, typeof(List<global::QuaraLia.Core.Models.AnomalyKindMark>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<List<global::QuaraLia.Core.Models.AnomalyKindMark>?>(options, info4);
            return properties;
        }
        private void AnomalyStatsMarkerSerializeHandler(Utf8JsonWriter writer, global::QuaraLia.Core.Models.AnomalyStatsMarker value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartObject();
                writer.WriteString(PropName_atUtc, value.AtUtc);
                writer.WriteString(PropName_label, value.Label);
                writer.WritePropertyName(PropName_allTimeAtMark);
                AnomalyCountersSerializeHandler(writer, value.AllTimeAtMark);
                writer.WritePropertyName(PropName_eventKindsAtMark);
                ListAnomalyKindMarkSerializeHandler(writer, value.EventKindsAtMark);
                writer.WriteEndObject();
            }
        }
        private static JsonParameterInfoValues[] AnomalyStatsMarkerCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "AtUtc",
                ParameterType = typeof(DateTime),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Label",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "AllTimeAtMark",
                ParameterType = typeof(global::QuaraLia.Core.Models.AnomalyCounters),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "EventKindsAtMark",
                ParameterType = typeof(List<global::QuaraLia.Core.Models.AnomalyKindMark>),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };

        private static readonly JsonEncodedText PropName_atUtc = JsonEncodedText.Encode("atUtc", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_label = JsonEncodedText.Encode("label", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_allTimeAtMark = JsonEncodedText.Encode("allTimeAtMark", (JavaScriptEncoder?)null);
        private static readonly JsonEncodedText PropName_eventKindsAtMark = JsonEncodedText.Encode("eventKindsAtMark", (JavaScriptEncoder?)null);

        public JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyKindMark>> ListAnomalyKindMark => _ListAnomalyKindMark ??= (JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyKindMark>>)Options.GetTypeInfo(typeof(List<global::QuaraLia.Core.Models.AnomalyKindMark>));

        private JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyKindMark>> Create_ListAnomalyKindMark(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::QuaraLia.Core.Models.AnomalyKindMark>>(options, out JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyKindMark>>? jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<global::QuaraLia.Core.Models.AnomalyKindMark>> collectionInfo = new JsonCollectionInfoValues<List<global::QuaraLia.Core.Models.AnomalyKindMark>>
                {
                    ObjectCreator = static () => new List<global::QuaraLia.Core.Models.AnomalyKindMark>(),
                    SerializeHandler = ListAnomalyKindMarkSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::QuaraLia.Core.Models.AnomalyKindMark>, global::QuaraLia.Core.Models.AnomalyKindMark>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListAnomalyKindMarkSerializeHandler(Utf8JsonWriter writer, List<global::QuaraLia.Core.Models.AnomalyKindMark> value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartArray();
                for (int i = 0; i < value.Count; i++)
                {
                    AnomalyKindMarkSerializeHandler(writer, value[i]);
                }

                writer.WriteEndArray();
            }
        }

        public JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyKindTally>> ListAnomalyKindTally => _ListAnomalyKindTally ??= (JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyKindTally>>)Options.GetTypeInfo(typeof(List<global::QuaraLia.Core.Models.AnomalyKindTally>));

        private JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyKindTally>> Create_ListAnomalyKindTally(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::QuaraLia.Core.Models.AnomalyKindTally>>(options, out JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyKindTally>>? jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<global::QuaraLia.Core.Models.AnomalyKindTally>> collectionInfo = new JsonCollectionInfoValues<List<global::QuaraLia.Core.Models.AnomalyKindTally>>
                {
                    ObjectCreator = static () => new List<global::QuaraLia.Core.Models.AnomalyKindTally>(),
                    SerializeHandler = ListAnomalyKindTallySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::QuaraLia.Core.Models.AnomalyKindTally>, global::QuaraLia.Core.Models.AnomalyKindTally>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListAnomalyKindTallySerializeHandler(Utf8JsonWriter writer, List<global::QuaraLia.Core.Models.AnomalyKindTally> value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartArray();
                for (int i = 0; i < value.Count; i++)
                {
                    AnomalyKindTallySerializeHandler(writer, value[i]);
                }

                writer.WriteEndArray();
            }
        }

        public JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyRunRecord>> ListAnomalyRunRecord => _ListAnomalyRunRecord ??= (JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyRunRecord>>)Options.GetTypeInfo(typeof(List<global::QuaraLia.Core.Models.AnomalyRunRecord>));

        private JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyRunRecord>> Create_ListAnomalyRunRecord(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::QuaraLia.Core.Models.AnomalyRunRecord>>(options, out JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyRunRecord>>? jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<global::QuaraLia.Core.Models.AnomalyRunRecord>> collectionInfo = new JsonCollectionInfoValues<List<global::QuaraLia.Core.Models.AnomalyRunRecord>>
                {
                    ObjectCreator = static () => new List<global::QuaraLia.Core.Models.AnomalyRunRecord>(),
                    SerializeHandler = ListAnomalyRunRecordSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::QuaraLia.Core.Models.AnomalyRunRecord>, global::QuaraLia.Core.Models.AnomalyRunRecord>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListAnomalyRunRecordSerializeHandler(Utf8JsonWriter writer, List<global::QuaraLia.Core.Models.AnomalyRunRecord> value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartArray();
                for (int i = 0; i < value.Count; i++)
                {
                    AnomalyRunRecordSerializeHandler(writer, value[i]);
                }

                writer.WriteEndArray();
            }
        }

        public JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalySourceTotal>> ListAnomalySourceTotal => _ListAnomalySourceTotal ??= (JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalySourceTotal>>)Options.GetTypeInfo(typeof(List<global::QuaraLia.Core.Models.AnomalySourceTotal>));

        private JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalySourceTotal>> Create_ListAnomalySourceTotal(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::QuaraLia.Core.Models.AnomalySourceTotal>>(options, out JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalySourceTotal>>? jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<global::QuaraLia.Core.Models.AnomalySourceTotal>> collectionInfo = new JsonCollectionInfoValues<List<global::QuaraLia.Core.Models.AnomalySourceTotal>>
                {
                    ObjectCreator = static () => new List<global::QuaraLia.Core.Models.AnomalySourceTotal>(),
                    SerializeHandler = ListAnomalySourceTotalSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::QuaraLia.Core.Models.AnomalySourceTotal>, global::QuaraLia.Core.Models.AnomalySourceTotal>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListAnomalySourceTotalSerializeHandler(Utf8JsonWriter writer, List<global::QuaraLia.Core.Models.AnomalySourceTotal> value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartArray();
                for (int i = 0; i < value.Count; i++)
                {
                    AnomalySourceTotalSerializeHandler(writer, value[i]);
                }

                writer.WriteEndArray();
            }
        }

        public JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyStatsMarker>> ListAnomalyStatsMarker => _ListAnomalyStatsMarker ??= (JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyStatsMarker>>)Options.GetTypeInfo(typeof(List<global::QuaraLia.Core.Models.AnomalyStatsMarker>));

        private JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyStatsMarker>> Create_ListAnomalyStatsMarker(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::QuaraLia.Core.Models.AnomalyStatsMarker>>(options, out JsonTypeInfo<List<global::QuaraLia.Core.Models.AnomalyStatsMarker>>? jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<global::QuaraLia.Core.Models.AnomalyStatsMarker>> collectionInfo = new JsonCollectionInfoValues<List<global::QuaraLia.Core.Models.AnomalyStatsMarker>>
                {
                    ObjectCreator = static () => new List<global::QuaraLia.Core.Models.AnomalyStatsMarker>(),
                    SerializeHandler = ListAnomalyStatsMarkerSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::QuaraLia.Core.Models.AnomalyStatsMarker>, global::QuaraLia.Core.Models.AnomalyStatsMarker>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListAnomalyStatsMarkerSerializeHandler(Utf8JsonWriter writer, List<global::QuaraLia.Core.Models.AnomalyStatsMarker> value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartArray();
                for (int i = 0; i < value.Count; i++)
                {
                    AnomalyStatsMarkerSerializeHandler(writer, value[i]);
                }

                writer.WriteEndArray();
            }
        }

        public JsonTypeInfo<List<string>> ListString => _ListString ??= (JsonTypeInfo<List<string>>)Options.GetTypeInfo(typeof(List<string>));

        private JsonTypeInfo<List<string>> Create_ListString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<string>>(options, out JsonTypeInfo<List<string>>? jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<string>> collectionInfo = new JsonCollectionInfoValues<List<string>>
                {
                    ObjectCreator = static () => new List<string>(),
                    SerializeHandler = ListStringSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListStringSerializeHandler(Utf8JsonWriter writer, List<string> value)
        {
            if (value is null)
                writer.WriteNullValue();
            else
            {
                writer.WriteStartArray();
                for (int i = 0; i < value.Count; i++)
                {
                    writer.WriteStringValue(value[i]);
                }

                writer.WriteEndArray();
            }
        }

        public JsonTypeInfo<DateTime> DateTime => _DateTime ??= (JsonTypeInfo<DateTime>)Options.GetTypeInfo(typeof(DateTime));

        private JsonTypeInfo<DateTime> Create_DateTime(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<DateTime>(options, out JsonTypeInfo<DateTime> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<DateTime>(options, JsonMetadataServices.DateTimeConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<DateTime?> NullableDateTime => _NullableDateTime ??= (JsonTypeInfo<DateTime?>)Options.GetTypeInfo(typeof(DateTime?));

        private JsonTypeInfo<DateTime?> Create_NullableDateTime(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<DateTime?>(options, out JsonTypeInfo<DateTime?> jsonTypeInfo))
            {
                JsonConverter<DateTime?> converter = JsonMetadataServices.GetNullableConverter<DateTime>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<DateTime?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<long> Int64 => _Int64 ??= (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));

        private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options, JsonMetadataServices.Int64Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<string> String => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [return: NotNullIfNotNull(nameof(type))]
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? ret);
            return ret;
        }

        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(global::QuaraLia.Core.Models.AnomalyCounters)) return Create_AnomalyCounters(options);
            if (type == typeof(global::QuaraLia.Core.Models.AnomalyKindMark)) return Create_AnomalyKindMark(options);
            if (type == typeof(global::QuaraLia.Core.Models.AnomalyKindTally)) return Create_AnomalyKindTally(options);
            if (type == typeof(global::QuaraLia.Core.Models.AnomalyRunRecord)) return Create_AnomalyRunRecord(options);
            if (type == typeof(global::QuaraLia.Core.Models.AnomalySourceTotal)) return Create_AnomalySourceTotal(options);
            if (type == typeof(global::QuaraLia.Core.Models.AnomalyStatsDocument)) return Create_AnomalyStatsDocument(options);
            if (type == typeof(global::QuaraLia.Core.Models.AnomalyStatsMarker)) return Create_AnomalyStatsMarker(options);
            if (type == typeof(List<global::QuaraLia.Core.Models.AnomalyKindMark>)) return Create_ListAnomalyKindMark(options);
            if (type == typeof(List<global::QuaraLia.Core.Models.AnomalyKindTally>)) return Create_ListAnomalyKindTally(options);
            if (type == typeof(List<global::QuaraLia.Core.Models.AnomalyRunRecord>)) return Create_ListAnomalyRunRecord(options);
            if (type == typeof(List<global::QuaraLia.Core.Models.AnomalySourceTotal>)) return Create_ListAnomalySourceTotal(options);
            if (type == typeof(List<global::QuaraLia.Core.Models.AnomalyStatsMarker>)) return Create_ListAnomalyStatsMarker(options);
            if (type == typeof(List<string>)) return Create_ListString(options);
            if (type == typeof(DateTime)) return Create_DateTime(options);
            if (type == typeof(DateTime?)) return Create_NullableDateTime(options);
            if (type == typeof(long)) return Create_Int64(options);
            if (type == typeof(string)) return Create_String(options);
            return null;
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }
            jsonTypeInfo = null!;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }
            return null;
        }

        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }
    }
}
