/*
 * Supplies System.Text.Json metadata and direct writers for ProjectFolder, RoleAssignment and
 * S3ConnectionConfig inside AppSettingsJsonContext. Each public type-info property lazily asks
 * Options for its metadata and caches the result. The matching Create_ method either takes
 * metadata from a converter registered in the options, or builds object metadata from a
 * parameterless constructor, a property initializer and a serialize handler. The PropInit methods
 * describe each property with typed getter and setter delegates. The SerializeHandler methods
 * write an object straight to a Utf8JsonWriter in a fixed property order, using the pre-encoded
 * names held in the PropName_ fields.
 */
#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable IL2026 // Suppress warnings about calls marked with RequiresUnreferencedCodeAttribute
#pragma warning disable IL3050 // Suppress warnings about calls marked with RequiresDynamicCodeAttribute
#nullable disable annotations // Nullability info is lost in the reflection patterns used for init-only properties
namespace QuaraLia.Core.Infrastructure
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    using AppSettings = global::QuaraLia.Core.Models.AppSettings;
    using ProjectFolder = global::QuaraLia.Core.Models.ProjectFolder;
    using RoleAssignment = global::QuaraLia.Core.Models.RoleAssignment;
    using S3ConnectionConfig = global::QuaraLia.Core.Models.S3ConnectionConfig;

    internal partial class AppSettingsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the five property descriptors for ProjectFolder: Id, Name, StripOrder, IsExpanded
        /// and ProjectKeys. The array index decides the order in which the metadata lists them. The
        /// typed Getter and Setter lambdas cast the boxed object back to ProjectFolder, so the
        /// properties can be read and written without reflection. Reflection is used only inside
        /// AttributeProviderFactory, and only when attributes are asked for.
        /// </summary>
        private static JsonPropertyInfo[] ProjectFolderPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[5];

            // AttributeProviderFactory below looks up the property by name with an exact return
            // type of string and no index parameters, and it includes non-public instance members.
            // If the property is renamed or retyped and this is not changed, the lookup finds
            // nothing.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectFolder),
                Converter = null,
                Getter = static obj => ((ProjectFolder)obj).Id,
                Setter = static (obj, value) => ((ProjectFolder)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectFolder).GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // Marking Id as non-nullable for get and set lets the serializer reject a null Id when
            // the options turn on RespectNullableAnnotations. With that option off, these flags
            // change nothing.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectFolder),
                Converter = null,
                Getter = static obj => ((ProjectFolder)obj).Name,
                Setter = static (obj, value) => ((ProjectFolder)obj).Name = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectFolder).GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // StripOrder is an int, so it has no nullability flags. NumberHandling is null, so it
            // follows whatever the options say; with default options a quoted number such as "3"
            // is not accepted.
            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectFolder),
                Converter = null,
                Getter = static obj => ((ProjectFolder)obj).StripOrder,
                Setter = static (obj, value) => ((ProjectFolder)obj).StripOrder = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StripOrder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectFolder).GetProperty("StripOrder", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(int), Array.Empty<Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            // WhenWritingDefault drops IsExpanded from the output whenever it is false. When a
            // document is read without the property, the value stays whatever the constructor set.
            var info3 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectFolder),
                Converter = null,
                Getter = static obj => ((ProjectFolder)obj).IsExpanded,
                Setter = static (obj, value) => ((ProjectFolder)obj).IsExpanded = value,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsExpanded",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectFolder).GetProperty("IsExpanded", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), Array.Empty<Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            var info4 = new JsonPropertyInfoValues<List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectFolder),
                Converter = null,
                Getter = static obj => ((ProjectFolder)obj).ProjectKeys,
                Setter = static (obj, value) => ((ProjectFolder)obj).ProjectKeys = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ProjectKeys",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectFolder).GetProperty("ProjectKeys", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(List<string>), Array.Empty<Type>(), null),
            };
            // ProjectKeys gets the same non-null flags as Id and Name, so under
            // RespectNullableAnnotations a JSON null list is refused instead of being stored.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<List<string>>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes a ProjectFolder directly, without going through the property metadata. It must
        /// agree with ProjectFolderPropInit on which properties are skipped, or the two ways of
        /// serializing give different JSON.
        /// </summary>
        private void ProjectFolderSerializeHandler(Utf8JsonWriter writer, ProjectFolder value)
        {
            // A null folder becomes the JSON literal null, not an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString writes JSON null when the string is null, so the non-null flags above
            // are not checked on this path.
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteNumber(PropName_stripOrder, value.StripOrder);
            {
                var __value = value.IsExpanded;
                if (!EqualityComparer<bool>.Default.Equals(default, __value))
                {
                    writer.WriteBoolean(PropName_isExpanded, __value);
                }
            }
            writer.WritePropertyName(PropName_projectKeys);
            // The list is written by ListStringSerializeHandler, so the format of ProjectKeys
            // depends on that method.
            ListStringSerializeHandler(writer, value.ProjectKeys);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The first read asks Options to resolve the metadata and stores it in _RoleAssignment.
        /// Later reads return the cached instance without another lookup.
        /// </summary>
        public JsonTypeInfo<RoleAssignment> RoleAssignment
        {
            get => _RoleAssignment ?? (_RoleAssignment = (JsonTypeInfo<RoleAssignment>)Options.GetTypeInfo(typeof(RoleAssignment)));
        }
        /// <summary>
        /// If the options hold a converter for RoleAssignment, the metadata built from it wins and
        /// the object metadata below is never created.
        /// </summary>
        private JsonTypeInfo<RoleAssignment> Create_RoleAssignment(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<RoleAssignment>(options, out JsonTypeInfo<RoleAssignment> jsonTypeInfo))
            {
                // The property initializer is a lambda, so RoleAssignmentPropInit runs only when
                // the serializer first needs the property list, not when this metadata is made.
                var objectInfo = new JsonObjectInfoValues<RoleAssignment>
                {
                    ObjectCreator = () => new RoleAssignment(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RoleAssignmentPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(RoleAssignment).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Array.Empty<Type>(), null),
                    SerializeHandler = RoleAssignmentSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling leaves the type to use the number setting from the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both branches, so the metadata always names this context as the resolver that
            // produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the two RoleAssignment properties: Role first, then CognitId.
        /// </summary>
        private static JsonPropertyInfo[] RoleAssignmentPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RoleAssignment),
                Converter = null,
                Getter = static obj => ((RoleAssignment)obj).Role,
                Setter = static (obj, value) => ((RoleAssignment)obj).Role = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Role",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(RoleAssignment).GetProperty("Role", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // Only Role is marked non-nullable. CognitId keeps the default nullability, so a null
            // CognitId passes even under RespectNullableAnnotations.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RoleAssignment),
                Converter = null,
                Getter = static obj => ((RoleAssignment)obj).CognitId,
                Setter = static (obj, value) => ((RoleAssignment)obj).CognitId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CognitId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(RoleAssignment).GetProperty("CognitId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            return properties;
        }

        /// <summary>
        /// Writes Role and then CognitId. Either value may be written as JSON null, because
        /// WriteString emits null for a null string.
        /// </summary>
        private void RoleAssignmentSerializeHandler(Utf8JsonWriter writer, RoleAssignment value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_role, value.Role);
            writer.WriteString(PropName_cognitId, value.CognitId);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Caches the S3ConnectionConfig metadata in the same way as RoleAssignment: the first read
        /// resolves it through Options and stores it in _S3ConnectionConfig.
        /// </summary>
        public JsonTypeInfo<S3ConnectionConfig> S3ConnectionConfig
        {
            get => _S3ConnectionConfig ?? (_S3ConnectionConfig = (JsonTypeInfo<S3ConnectionConfig>)Options.GetTypeInfo(typeof(S3ConnectionConfig)));
        }
        /// <summary>
        /// Follows the same steps as Create_RoleAssignment. A registered converter takes priority.
        /// Otherwise the metadata uses the parameterless constructor, S3ConnectionConfigPropInit,
        /// which runs lazily, and S3ConnectionConfigSerializeHandler.
        /// </summary>
        private JsonTypeInfo<S3ConnectionConfig> Create_S3ConnectionConfig(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<S3ConnectionConfig>(options, out JsonTypeInfo<S3ConnectionConfig> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<S3ConnectionConfig>
                {
                    ObjectCreator = () => new S3ConnectionConfig(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => S3ConnectionConfigPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(S3ConnectionConfig).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Array.Empty<Type>(), null),
                    SerializeHandler = S3ConnectionConfigSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            // Marks this context as the source of the metadata whichever branch produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
