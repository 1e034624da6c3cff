/*
 * Supplies System.Text.Json serialization metadata and direct writers for the ChatTabFolder,
 * ClaudeAccount and Cognit models inside the settings serializer context. For each model, a public
 * property caches its JsonTypeInfo on first use by asking Options.GetTypeInfo. A Create_ method
 * builds the object metadata unless the options supply a runtime custom converter for that type.
 * The PropInit methods describe every property's accessors, ignore rule and nullability for the
 * metadata-driven path. The SerializeHandler methods write the same properties straight to a
 * Utf8JsonWriter, so the skip rules in both must stay in step.
 */
#pragma warning disable CS0618 // Type or member is obsolete

namespace QuaraLia.Core.Infrastructure;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using QuaraLia.Core.Models;

internal partial class AppSettingsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the five property descriptors for ChatTabFolder in declaration order. The
    /// serializer's metadata path reads and writes properties in this array order.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ChatTabFolderPropInit(System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of slots filled below; a slot left unassigned would
            // stay null inside the metadata array.
            var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            // The getter and setter are static lambdas that cast the boxed instance to
            // ChatTabFolder, so they only work on that type. JsonPropertyName is null, so no
            // explicit name override is attached to this descriptor.
            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.ChatTabFolder),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.ChatTabFolder)obj).Id,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.ChatTabFolder)obj).Id = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.ChatTabFolder).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // CreatePropertyInfo binds the descriptor to the given options, so the converter for
            // string is resolved from those options.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<System.String>(options, info0);
            // Both flags are false because Id is declared as a non-nullable string. When the
            // options respect nullable annotations, a null read or written here is rejected;
            // otherwise the flags have no effect.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.ChatTabFolder),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.ChatTabFolder)obj).Name,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.ChatTabFolder)obj).Name = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.ChatTabFolder).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<System.String>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // StripOrder is an int, a value type, so no nullability flags are set after it is
            // created.
            var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.ChatTabFolder),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.ChatTabFolder)obj).StripOrder,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.ChatTabFolder)obj).StripOrder = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "StripOrder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.ChatTabFolder).GetProperty("StripOrder", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<System.Int32>(options, info2);

            // WhenWritingDefault drops IsExpanded from output whenever it is false, its default.
            // When reading, a missing entry leaves the value the parameterless constructor gave
            // it.
            var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.ChatTabFolder),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.ChatTabFolder)obj).IsExpanded,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.ChatTabFolder)obj).IsExpanded = value,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "IsExpanded",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.ChatTabFolder).GetProperty("IsExpanded", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<System.Boolean>(options, info3);

            // ChatTabIds is exposed through a setter, so a read assigns a fresh list in place of
            // any list the constructor created.
            var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.ChatTabFolder),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.ChatTabFolder)obj).ChatTabIds,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.ChatTabFolder)obj).ChatTabIds = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ChatTabIds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.ChatTabFolder).GetProperty("ChatTabIds", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info4);
            // The list is declared non-nullable, so under nullable-annotation checking a JSON null
            // for ChatTabIds is rejected both ways.
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            return properties;
        }
    /// <summary>
    /// Writes a ChatTabFolder directly, without walking the property array. A null reference
    /// becomes a JSON null. Otherwise the writer emits one object with Id, Name, StripOrder,
    /// IsExpanded when true, and ChatTabIds, in that order.
    /// </summary>
    private void ChatTabFolderSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::QuaraLia.Core.Models.ChatTabFolder? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The names come from the PropName_ fields rather than from the descriptors above, so
            // a rename must be made in both places to keep the metadata path and this writer in
            // agreement.
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            // WriteNumber writes StripOrder every time, including zero, because no ignore
            // condition applies to it.
            writer.WriteNumber(PropName_stripOrder, value.StripOrder);
            // The value is read once into a local, so the test and the write see the same value.
            bool __value_IsExpanded_18 = value.IsExpanded;
            // Comparing against default(bool) mirrors the WhenWritingDefault rule on IsExpanded.
            // For example, a collapsed folder (false) produces no IsExpanded entry, while an
            // expanded one writes true.
            if (global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(default, __value_IsExpanded_18) == false)
            {
                writer.WriteBoolean(PropName_isExpanded, __value_IsExpanded_18);
            }
            // The property name is written before the call, so the list handler must emit exactly
            // one JSON value after it, or the object would be left malformed.
            writer.WritePropertyName(PropName_chatTabIds);
            ListStringSerializeHandler(writer, value.ChatTabIds);
            writer.WriteEndObject();
        }
    /// <summary>
    /// The first access stores the result of Options.GetTypeInfo in _ClaudeAccount, and later
    /// accesses return the cached value. The cast requires the options to resolve this type to a
    /// JsonTypeInfo for ClaudeAccount.
    /// </summary>
    public JsonTypeInfo<global::QuaraLia.Core.Models.ClaudeAccount> ClaudeAccount
        {
            get => _ClaudeAccount ??= (JsonTypeInfo<global::QuaraLia.Core.Models.ClaudeAccount>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.ClaudeAccount));
        }
        /// <summary>
        /// Builds the ClaudeAccount metadata when the options ask this resolver for that type.
        /// </summary>
        private JsonTypeInfo<global::QuaraLia.Core.Models.ClaudeAccount> Create_ClaudeAccount(JsonSerializerOptions options)
        {
            // If a custom converter for ClaudeAccount is registered at run time,
            // TryGetTypeInfoForRuntimeCustomConverter returns metadata built around it. In that
            // case the object description below, and its direct writer, are skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.ClaudeAccount>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.ClaudeAccount> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::QuaraLia.Core.Models.ClaudeAccount>
                {
                    // Deserialization creates instances through the parameterless constructor and
                    // then fills them through the setters.
                    // ObjectWithParameterizedConstructorCreator is null, so no constructor with
                    // parameters is ever used.
                    ObjectCreator = static () => new global::QuaraLia.Core.Models.ClaudeAccount(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ClaudeAccountPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.ClaudeAccount).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ClaudeAccountSerializeHandler
                };

                // CreateObjectInfo combines the creator, the property initializer and the direct
                // writer into one type info for these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuaraLia.Core.Models.ClaudeAccount>(options, objectInfo);
                // A null NumberHandling means the type sets no number handling of its own, so the
                // behaviour set on the options applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // The originating resolver is set on both branches, including the custom-converter
            // one, so every returned info records that it came from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the five property descriptors for ClaudeAccount, following the same pattern as
        /// ChatTabFolderPropInit.
        /// </summary>
        private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ClaudeAccountPropInit(System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.ClaudeAccount),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.ClaudeAccount)obj).Email,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.ClaudeAccount)obj).Email = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Email",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.ClaudeAccount).GetProperty("Email", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<System.String>(options, info0);
            // Email is declared as a non-nullable string, so under nullable-annotation checking a
            // null is rejected on both read and write.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.ClaudeAccount),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.ClaudeAccount)obj).SubscriptionType,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.ClaudeAccount)obj).SubscriptionType = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "SubscriptionType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.ClaudeAccount).GetProperty("SubscriptionType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<System.String>(options, info1);
            // SubscriptionType follows the same non-nullable rule as Email.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // CredentialsProtected carries WhenWritingNull, so a null value is left out of the
            // output. Its nullability flags are not set after creation, unlike those of Email and
            // SubscriptionType.
            var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.ClaudeAccount),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.ClaudeAccount)obj).CredentialsProtected,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.ClaudeAccount)obj).CredentialsProtected = value,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "CredentialsProtected",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.ClaudeAccount).GetProperty("CredentialsProtected", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<System.String>(options, info2);

            // AddedAt is a DateTime value type with no ignore condition, so metadata writes always
            // include it.
            var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.ClaudeAccount),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.ClaudeAccount)obj).AddedAt,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.ClaudeAccount)obj).AddedAt = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "AddedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.ClaudeAccount).GetProperty("AddedAt", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<System.DateTime>(options, info3);

            // LastUsedAt is a nullable DateTime with no ignore condition, so a missing value is
            // written as JSON null rather than left out.
            var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTime>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuaraLia.Core.Models.ClaudeAccount),
                Converter = null,
                Getter = static obj => ((global::QuaraLia.Core.Models.ClaudeAccount)obj).LastUsedAt,
                Setter = static (obj, value) => ((global::QuaraLia.Core.Models.ClaudeAccount)obj).LastUsedAt = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "LastUsedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.ClaudeAccount).GetProperty("LastUsedAt", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Nullable<global::System.DateTime>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTime>>(options, info4);

            return properties;
        }
    /// <summary>
    /// Writes a ClaudeAccount directly. A null reference becomes a JSON null. Otherwise the object
    /// holds Email, SubscriptionType, CredentialsProtected only when it is not null, AddedAt and
    /// LastUsedAt, in that order.
    /// </summary>
    private void ClaudeAccountSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::QuaraLia.Core.Models.ClaudeAccount? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Email and SubscriptionType are passed to WriteString without a null check, so a null
            // in either is written as a JSON null instead of being skipped.
            writer.WriteString(PropName_email, value.Email);
            writer.WriteString(PropName_subscriptionType, value.SubscriptionType);
            // Copying CredentialsProtected into a local keeps the null test and the write on the
            // same value.
            string? __value_CredentialsProtected_31 = value.CredentialsProtected;
            // This test mirrors WhenWritingNull in the descriptor. For example, an account with no
            // protected credentials produces no CredentialsProtected entry at all.
            if (__value_CredentialsProtected_31 != null)
            {
                writer.WriteString(PropName_credentialsProtected, __value_CredentialsProtected_31);
            }
            // The DateTime overload of WriteString writes AddedAt as an ISO 8601 string.
            writer.WriteString(PropName_addedAt, value.AddedAt);
            // The LastUsedAt name is always written, because the nullable type info used next
            // writes JSON null for a missing value.
            writer.WritePropertyName(PropName_lastUsedAt);
            // LastUsedAt goes through JsonSerializer with the context's NullableDateTime metadata
            // rather than a writer overload. That call handles both the null case and the DateTime
            // case.
            System.Text.Json.JsonSerializer.Serialize<global::System.Nullable<global::System.DateTime>>(writer, value.LastUsedAt, NullableDateTime);
            writer.WriteEndObject();
        }
    /// <summary>
    /// Caches the Cognit metadata in _Cognit on first access, following the same lazy pattern as
    /// the ClaudeAccount property.
    /// </summary>
    public JsonTypeInfo<global::QuaraLia.Core.Models.Cognit> Cognit
    {
        get => _Cognit ??= (JsonTypeInfo<global::QuaraLia.Core.Models.Cognit>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.Cognit));
    }
    /// <summary>
    /// Mirrors Create_ClaudeAccount for Cognit. A runtime custom converter takes precedence over
    /// the object description built here.
    /// </summary>
    private JsonTypeInfo<global::QuaraLia.Core.Models.Cognit> Create_Cognit(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.Cognit>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.Cognit> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::QuaraLia.Core.Models.Cognit>
            {
                // Reads of Cognit go through its parameterless constructor followed by property
                // setters.
                ObjectCreator = static () => new global::QuaraLia.Core.Models.Cognit(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => CognitPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.Cognit).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = CognitSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuaraLia.Core.Models.Cognit>(options, objectInfo);
            // A null NumberHandling leaves number handling for Cognit to the options.
            jsonTypeInfo.NumberHandling = null;
        }

        // Records this context as the source of the returned Cognit metadata on both branches.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
