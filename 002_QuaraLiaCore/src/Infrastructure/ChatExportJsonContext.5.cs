/*
 * Supplies System.Text.Json metadata for two export models in the ChatExportJsonContext class,
 * ExpertiseDigest and ExportedAttachment. The PropInit methods build arrays of JsonPropertyInfo
 * that tell the serializer how to get, set, name, skip and null-check each property during
 * metadata-based reading and writing. ExpertiseDigestSerializeHandler is a direct writer that
 * emits a digest with Utf8JsonWriter and the PropName_ names, handing its two lists to their own
 * handlers and its visibility enum to the general serializer. For ExportedAttachment, a lazily
 * cached JsonTypeInfo property fetches metadata through Options.GetTypeInfo, and
 * Create_ExportedAttachment builds that metadata unless a runtime converter takes precedence.
 */
#nullable disable
using QuaraLia.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace QuaraLia.Core.Infrastructure
{
    public partial class ChatExportJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Builds the nine property descriptors for ExpertiseDigest from the given options. It is
        /// static, so it holds no instance state; everything it needs arrives through options. The
        /// slot order fixes the property order the serializer uses when it works from metadata, so
        /// it should stay aligned with the order ExpertiseDigestSerializeHandler writes.
        /// </summary>
        private static JsonPropertyInfo[] ExpertiseDigestPropInit(JsonSerializerOptions options)
        {
            // The length must equal the number of slots filled below; an unfilled slot would leave
            // a null entry in the returned metadata.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[9];
            // Converter and NumberHandling are left null, so the converter for int and any number
            // handling come from options. JsonPropertyName is null, so the JSON name is
            // PropertyName after the options' naming policy, and it should match the
            // PropName_version name the direct writer uses.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options,
                new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExpertiseDigest),
                    Converter = null,
                    Getter = static (obj) => ((ExpertiseDigest)obj).Version,
                    Setter = static (obj, value) => ((ExpertiseDigest)obj).Version = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "Version",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExpertiseDigest).GetProperty("Version", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(int), Array.Empty<Type>(), null),
                });
            // SourceChatId is an ordinary read-write string property with no ignore condition, so
            // it is always written, even when null.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options,
                new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExpertiseDigest),
                    Converter = null,
                    Getter = static (obj) => ((ExpertiseDigest)obj).SourceChatId,
                    Setter = static (obj, value) => ((ExpertiseDigest)obj).SourceChatId = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "SourceChatId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExpertiseDigest).GetProperty("SourceChatId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
                });
            // Marking the getter and setter non-nullable makes the serializer reject a null
            // SourceChatId, on write and on read, when the options have RespectNullableAnnotations
            // turned on; with that option off these flags have no effect.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // DateTime uses the converter from options; by default that writes an ISO 8601
            // round-trip string, for example 2020-01-02T03:04:05Z when the Kind is Utc.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<DateTime>(options,
                new JsonPropertyInfoValues<DateTime>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExpertiseDigest),
                    Converter = null,
                    Getter = static (obj) => ((ExpertiseDigest)obj).CreatedUtc,
                    Setter = static (obj, value) => ((ExpertiseDigest)obj).CreatedUtc = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "CreatedUtc",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExpertiseDigest).GetProperty("CreatedUtc", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(DateTime), Array.Empty<Type>(), null),
                });
            // UpdatedUtc mirrors CreatedUtc exactly, differing only in the accessor and name.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<DateTime>(options,
                new JsonPropertyInfoValues<DateTime>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExpertiseDigest),
                    Converter = null,
                    Getter = static (obj) => ((ExpertiseDigest)obj).UpdatedUtc,
                    Setter = static (obj, value) => ((ExpertiseDigest)obj).UpdatedUtc = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "UpdatedUtc",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExpertiseDigest).GetProperty("UpdatedUtc", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(DateTime), Array.Empty<Type>(), null),
                });
            // Title is a required-style string: the nullability flags below apply to it in the
            // same way as to SourceChatId.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options,
                new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExpertiseDigest),
                    Converter = null,
                    Getter = static (obj) => ((ExpertiseDigest)obj).Title,
                    Setter = static (obj, value) => ((ExpertiseDigest)obj).Title = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "Title",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExpertiseDigest).GetProperty("Title", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
                });
            // Same non-nullable marking as SourceChatId, so a null Title is refused when nullable
            // annotations are respected.
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            // Summary receives no nullability flags after creation, so, unlike Title, a null
            // Summary is accepted on read and written as JSON null.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options,
                new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExpertiseDigest),
                    Converter = null,
                    Getter = static (obj) => ((ExpertiseDigest)obj).Summary,
                    Setter = static (obj, value) => ((ExpertiseDigest)obj).Summary = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "Summary",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExpertiseDigest).GetProperty("Summary", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
                });
            // The list type's converter is taken from options, and reading fills a new list
            // through the public setter rather than adding to an existing one.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<List<DigestItem>>(options,
                new JsonPropertyInfoValues<List<DigestItem>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExpertiseDigest),
                    Converter = null,
                    Getter = static (obj) => ((ExpertiseDigest)obj).Items,
                    Setter = static (obj, value) => ((ExpertiseDigest)obj).Items = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "Items",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExpertiseDigest).GetProperty("Items", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(List<DigestItem>), Array.Empty<Type>(), null),
                });
            // Items is flagged non-nullable, so a JSON null for the list is refused when nullable
            // annotations are respected; an empty array is still accepted.
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;
            // Documents follows the same pattern as Items, with its element type being
            // DigestDocument.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<List<DigestDocument>>(options,
                new JsonPropertyInfoValues<List<DigestDocument>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExpertiseDigest),
                    Converter = null,
                    Getter = static (obj) => ((ExpertiseDigest)obj).Documents,
                    Setter = static (obj, value) => ((ExpertiseDigest)obj).Documents = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "Documents",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExpertiseDigest).GetProperty("Documents", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(List<DigestDocument>), Array.Empty<Type>(), null),
                });
            // As with Items, null is refused but an empty Documents array passes.
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;
            // With Converter null, the enum's representation, numeric or string, depends on what
            // options or attributes on the enum supply, not on anything set here.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<DigestVisibility>(options,
                new JsonPropertyInfoValues<DigestVisibility>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExpertiseDigest),
                    Converter = null,
                    Getter = static (obj) => ((ExpertiseDigest)obj).Visibility,
                    Setter = static (obj, value) => ((ExpertiseDigest)obj).Visibility = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "Visibility",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExpertiseDigest).GetProperty("Visibility", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(DigestVisibility), Array.Empty<Type>(), null),
                });
            // The array is returned to the caller, which attaches it to the ExpertiseDigest type
            // metadata.
            return properties;
        }

        /// <summary>
        /// Writes an ExpertiseDigest directly without consulting the property metadata above, so
        /// ignore conditions and the nullability flags are not checked on this path. Properties
        /// come out in a fixed order: version, sourceChatId, createdUtc, updatedUtc, title,
        /// summary, items, documents, visibility.
        /// </summary>
        private void ExpertiseDigestSerializeHandler(Utf8JsonWriter writer, ExpertiseDigest value)
        {
            // A null digest becomes a single JSON null token rather than an empty object, so
            // callers writing a digest inside an array or property still get valid JSON.
            if (value == null)
            {
                // Returning right after the null token prevents the object markers below from
                // being written around nothing.
                writer.WriteNullValue();
                return;
            }
            // Every property below is written between this start marker and the matching end
            // marker, so the calls must stay paired.
            writer.WriteStartObject();
            // Version is written as a plain JSON number, for example 3, never as a string.
            writer.WriteNumber(PropName_version, value.Version);
            // WriteString with a null string writes the JSON null literal, so a null SourceChatId
            // still produces a key.
            writer.WriteString(PropName_sourceChatId, value.SourceChatId);
            // The DateTime overload formats the value as an ISO 8601 string, matching the default
            // converter used on the metadata path.
            writer.WriteString(PropName_createdUtc, value.CreatedUtc);
            writer.WriteString(PropName_updatedUtc, value.UpdatedUtc);
            // Title and Summary are written unconditionally, null or not, in the same way as
            // SourceChatId.
            writer.WriteString(PropName_title, value.Title);
            writer.WriteString(PropName_summary, value.Summary);
            // The name must be written first because the list handler called next writes only the
            // array value, not a property name.
            writer.WritePropertyName(PropName_items);
            // Passing the writer through keeps the nested array inside the same JSON object.
            ListDigestItemSerializeHandler(writer, value.Items);
            // Same name-then-value pattern as Items, for the documents list.
            writer.WritePropertyName(PropName_documents);
            ListDigestDocumentSerializeHandler(writer, value.Documents);
            // The enum value is written by the general serializer, so its name has to be emitted
            // here first.
            writer.WritePropertyName(PropName_visibility);
            // Passing the context's DigestVisibility type information makes the enum use whatever
            // converter that metadata carries, so both serialization paths produce the same
            // representation.
            JsonSerializer.Serialize(writer, value.Visibility, DigestVisibility);
            // Closes the object opened above; leaving it out would leave the writer in an
            // unfinished object state.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the cached metadata for ExportedAttachment, fetching it from Options on first
        /// use. The ??= assignment is not locked, so two threads may both fetch it, but whichever
        /// reference is stored is then reused.
        /// </summary>
        public JsonTypeInfo<ExportedAttachment> ExportedAttachment
        {
            // Going through Options.GetTypeInfo, rather than calling Create_ExportedAttachment
            // directly, lets the options' resolver setup decide which metadata is returned, and
            // the cast assumes that metadata is for ExportedAttachment.
            get => _ExportedAttachment ??= (JsonTypeInfo<ExportedAttachment>)Options.GetTypeInfo(typeof(ExportedAttachment));
        }

        /// <summary>
        /// Produces the JsonTypeInfo for ExportedAttachment for the given options. A custom
        /// converter found at runtime takes priority; otherwise full object metadata is assembled
        /// from the creator, property initializer and direct serialize handler.
        /// </summary>
        private JsonTypeInfo<ExportedAttachment> Create_ExportedAttachment(JsonSerializerOptions options)
        {
            // When a converter for ExportedAttachment is registered in options, objectInfo comes
            // back already built and everything in the block below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<ExportedAttachment>(options, out JsonTypeInfo<ExportedAttachment> objectInfo))
            {
                // The creator uses the parameterless constructor, so deserialization makes an
                // empty instance and then fills it through the property setters; no constructor
                // parameters are involved.
                JsonObjectInfoValues<ExportedAttachment> objectInfo2 = new JsonObjectInfoValues<ExportedAttachment>
                {
                    ObjectCreator = static () => new ExportedAttachment(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => ExportedAttachmentPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(ExportedAttachment).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Array.Empty<Type>(), null),
                    SerializeHandler = ExportedAttachmentSerializeHandler
                };
                // CreateObjectInfo combines the values above with options into the final type
                // metadata.
                objectInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo2);
                // A null NumberHandling means the type adds no override and inherits the number
                // handling from options.
                objectInfo.NumberHandling = default(JsonNumberHandling?);
            }
            // Set in both branches, so even converter-backed metadata is marked as produced by
            // this context.
            objectInfo.OriginatingResolver = this;
            return objectInfo;
        }

        /// <summary>
        /// Builds the five property descriptors for ExportedAttachment, in the order MediaRefId,
        /// FileName, ByteSize, ContentBase64, Reason.
        /// </summary>
        private static JsonPropertyInfo[] ExportedAttachmentPropInit(JsonSerializerOptions options)
        {
            // As with the digest, the length must match the five slots filled below.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options,
                new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExportedAttachment),
                    Converter = null,
                    Getter = static (obj) => ((ExportedAttachment)obj).MediaRefId,
                    Setter = static (obj, value) => ((ExportedAttachment)obj).MediaRefId = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "MediaRefId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExportedAttachment).GetProperty("MediaRefId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
                });
            // MediaRefId is flagged non-nullable, so when nullable annotations are respected a
            // null value is refused on both write and read.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // FileName follows the same string pattern as MediaRefId.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options,
                new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExportedAttachment),
                    Converter = null,
                    Getter = static (obj) => ((ExportedAttachment)obj).FileName,
                    Setter = static (obj, value) => ((ExportedAttachment)obj).FileName = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "FileName",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExportedAttachment).GetProperty("FileName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
                });
            // Same non-nullable marking as MediaRefId.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // ByteSize is a long written as a JSON number, so sizes beyond the int range, for
            // example 5000000000 bytes, are kept intact.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<long>(options,
                new JsonPropertyInfoValues<long>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExportedAttachment),
                    Converter = null,
                    Getter = static (obj) => ((ExportedAttachment)obj).ByteSize,
                    Setter = static (obj, value) => ((ExportedAttachment)obj).ByteSize = value,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "ByteSize",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExportedAttachment).GetProperty("ByteSize", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(long), Array.Empty<Type>(), null),
                });
            // WhenWritingNull drops the ContentBase64 key entirely when the value is null, so an
            // attachment without inline content produces no key instead of a null one.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options,
                new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExportedAttachment),
                    Converter = null,
                    Getter = static (obj) => ((ExportedAttachment)obj).ContentBase64,
                    Setter = static (obj, value) => ((ExportedAttachment)obj).ContentBase64 = value,
                    IgnoreCondition = new JsonIgnoreCondition?(JsonIgnoreCondition.WhenWritingNull),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "ContentBase64",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExportedAttachment).GetProperty("ContentBase64", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
                });
            // Reason is omitted on the same null rule, and because it has no nullability flags, a
            // JSON null is accepted when reading.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options,
                new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(ExportedAttachment),
                    Converter = null,
                    Getter = static (obj) => ((ExportedAttachment)obj).Reason,
                    Setter = static (obj, value) => ((ExportedAttachment)obj).Reason = value,
                    IgnoreCondition = new JsonIgnoreCondition?(JsonIgnoreCondition.WhenWritingNull),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "Reason",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(ExportedAttachment).GetProperty("Reason", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
                });
            // Returns the array for use as the ExportedAttachment property metadata, supplied
            // through PropertyMetadataInitializer in Create_ExportedAttachment.
            return properties;
        }
    }
}
