/*
 * Supplies System.Text.Json serialization metadata for the TogetherAiSettings and Workspace
 * classes and the UsageRefreshMode enum, and exposes a cached accessor for WorkspaceProject. Each
 * public accessor resolves its type through Options.GetTypeInfo, which reaches the matching
 * Create_ method; that method defers to any converter registered in the options, or else builds
 * object metadata. The metadata pairs a lazily run property initializer, used for reading, with a
 * handler that writes each property straight to a Utf8JsonWriter in a fixed order. The Workspace
 * handler depends on a list handler for its Projects value, and all property names come from
 * PropName_ fields of this class.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Infrastructure;

internal partial class AppSettingsJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Builds the type info for TogetherAiSettings. When the options already carry a converter for
    /// this type, that converter's type info is returned as it is. Otherwise deserialization
    /// creates the object with its parameterless constructor and fills it through the property
    /// setters, while serialization goes through TogetherAiSettingsSerializeHandler.
    /// </summary>
    private JsonTypeInfo<global::QuaraLia.Core.Models.TogetherAiSettings> Create_TogetherAiSettings(JsonSerializerOptions options)
    {
        // A converter supplied at runtime through the options takes precedence over everything
        // built below, so when the options provide one, neither the property list nor the handler
        // in this class is used for this type.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.TogetherAiSettings>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.TogetherAiSettings> jsonTypeInfo))
        {
            JsonObjectInfoValues<global::QuaraLia.Core.Models.TogetherAiSettings> objectInfo = new JsonObjectInfoValues<global::QuaraLia.Core.Models.TogetherAiSettings>
            {
                // No parameterized constructor is described, so reading always starts from a
                // default instance and sets its properties one by one; a property missing from the
                // JSON keeps whatever value the constructor gave it.
                ObjectCreator = static () => new global::QuaraLia.Core.Models.TogetherAiSettings(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => TogetherAiSettingsPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.TogetherAiSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = TogetherAiSettingsSerializeHandler
            };

            // The property initializer above is only a delegate that captures options, so the six
            // property descriptions are built when the serializer first needs them, not at this
            // call.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuaraLia.Core.Models.TogetherAiSettings>(options, objectInfo);
            // A null NumberHandling leaves number handling for this type to whatever the options
            // specify, with no type-level override.
            jsonTypeInfo.NumberHandling = null;
        }

        // The resolver is recorded on both paths, so the type info reports this context as its
        // source even when a runtime converter supplied it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the six TogetherAiSettings properties. Each entry holds a typed getter and setter
    /// over a cast object, the CLR property name, and a reflection lookup that runs only when
    /// attributes are requested. The array index fixes the order of the properties in the metadata.
    /// </summary>
    private static JsonPropertyInfo[] TogetherAiSettingsPropInit(JsonSerializerOptions options)
    {
        // The size must match the number of entries filled below; adding a property without
        // enlarging the array would throw IndexOutOfRangeException at index 6.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

        // Enabled is a bool, so its entry has no nullability flags. The null-forgiving operator in
        // the setter changes nothing for a value type.
        var info0 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.TogetherAiSettings),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).Enabled,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).Enabled = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Enabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.TogetherAiSettings).GetProperty("Enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // CreatePropertyInfo binds the descriptive values to these options; this is the point
        // where a property converter gets resolved, because Converter is null.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.TogetherAiSettings),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).ApiEndpoint,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).ApiEndpoint = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ApiEndpoint",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.TogetherAiSettings).GetProperty("ApiEndpoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        // The two flags mark ApiEndpoint as a non-nullable string for both reading and writing;
        // the serializer enforces them only when the options respect nullable annotations, and
        // otherwise null passes through.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.TogetherAiSettings),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).ApiKeySecretName,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).ApiKeySecretName = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ApiKeySecretName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.TogetherAiSettings).GetProperty("ApiKeySecretName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // ApiKeySecretName gets the same non-nullable flags as ApiEndpoint, so under
        // annotation-respecting options a JSON null for it fails instead of being assigned.
        properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        var info3 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.TogetherAiSettings),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).ModelId,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).ModelId = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ModelId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.TogetherAiSettings).GetProperty("ModelId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // ModelId is also flagged non-nullable; the three string properties of this type all carry
        // the same pair of flags.
        properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        // Temperature is a float, read and written as a JSON number under the options' number
        // handling, because no type-level override is set.
        var info4 = new JsonPropertyInfoValues<float>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.TogetherAiSettings),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).Temperature,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).Temperature = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Temperature",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.TogetherAiSettings).GetProperty("Temperature", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<float>(options, info4);

        // MaxTokens is an int, so a fractional or out-of-range JSON number fails when read unless
        // the options' number handling allows otherwise.
        var info5 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.TogetherAiSettings),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).MaxTokens,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.TogetherAiSettings)obj).MaxTokens = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "MaxTokens",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.TogetherAiSettings).GetProperty("MaxTokens", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo<int>(options, info5);

        return properties;
    }

    /// <summary>
    /// Writes a TogetherAiSettings directly, without consulting the property metadata. A null
    /// instance becomes a JSON null; otherwise all six properties are written in declaration order,
    /// with no property skipped.
    /// </summary>
    private void TogetherAiSettingsSerializeHandler(Utf8JsonWriter writer, global::QuaraLia.Core.Models.TogetherAiSettings? value)
    {
        // Handles the null root or nested value before any property access, so the writes below
        // never dereference a null instance.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Property names come from PropName_ fields rather than string literals, so renaming a
        // property here must be matched in those fields or the written JSON will disagree with
        // what the metadata reads.
        writer.WriteBoolean(PropName_enabled, value.Enabled);
        // When ApiEndpoint is null at runtime, Utf8JsonWriter.WriteString writes a JSON null for
        // it; it does not throw, whatever the nullability flags say.
        writer.WriteString(PropName_apiEndpoint, value.ApiEndpoint);
        writer.WriteString(PropName_apiKeySecretName, value.ApiKeySecretName);
        writer.WriteString(PropName_modelId, value.ModelId);
        // WriteNumber with a float writes its shortest round-trippable form, so a value of 0.7f
        // appears as 0.7.
        writer.WriteNumber(PropName_temperature, value.Temperature);
        writer.WriteNumber(PropName_maxTokens, value.MaxTokens);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Resolves the UsageRefreshMode type info once and caches it in the backing field; later reads
    /// return the cached instance without calling into the options again.
    /// </summary>
    public JsonTypeInfo<global::QuaraLia.Core.Models.UsageRefreshMode> UsageRefreshMode => _UsageRefreshMode ??= (JsonTypeInfo<global::QuaraLia.Core.Models.UsageRefreshMode>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.UsageRefreshMode));

    /// <summary>
    /// An enum has no properties, so it is described as a plain value with a single converter
    /// rather than as an object with a property list.
    /// </summary>
    private JsonTypeInfo<global::QuaraLia.Core.Models.UsageRefreshMode> Create_UsageRefreshMode(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.UsageRefreshMode>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.UsageRefreshMode> jsonTypeInfo))
        {
            // GetEnumConverter supplies the default enum converter, used only when the options do
            // not register their own converter for UsageRefreshMode.
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::QuaraLia.Core.Models.UsageRefreshMode>(options, JsonMetadataServices.GetEnumConverter<global::QuaraLia.Core.Models.UsageRefreshMode>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Same lazy, cached lookup as UsageRefreshMode; the cast succeeds because Options.GetTypeInfo
    /// returns type info built for exactly the requested type.
    /// </summary>
    public JsonTypeInfo<global::QuaraLia.Core.Models.Workspace> Workspace => _Workspace ??= (JsonTypeInfo<global::QuaraLia.Core.Models.Workspace>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.Workspace));

    /// <summary>
    /// Builds the type info for Workspace the same way as for TogetherAiSettings: a registered
    /// converter wins, and otherwise it builds parameterless-construction metadata plus
    /// WorkspaceSerializeHandler.
    /// </summary>
    private JsonTypeInfo<global::QuaraLia.Core.Models.Workspace> Create_Workspace(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuaraLia.Core.Models.Workspace>(options, out JsonTypeInfo<global::QuaraLia.Core.Models.Workspace> jsonTypeInfo))
        {
            JsonObjectInfoValues<global::QuaraLia.Core.Models.Workspace> objectInfo = new JsonObjectInfoValues<global::QuaraLia.Core.Models.Workspace>
            {
                // Deserialized workspaces start from the default constructor, so Projects keeps
                // its constructor value when the JSON omits it.
                ObjectCreator = static () => new global::QuaraLia.Core.Models.Workspace(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => WorkspacePropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.Workspace).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = WorkspaceSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuaraLia.Core.Models.Workspace>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the six Workspace properties: two strings, the project list, the path string and
    /// two timestamps, in the same order that WorkspaceSerializeHandler writes them.
    /// </summary>
    private static JsonPropertyInfo[] WorkspacePropInit(JsonSerializerOptions options)
    {
        // The array has exactly six slots, one for each entry filled from index 0 to index 5.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.Workspace),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.Workspace)obj).Id,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.Workspace)obj).Id = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.Workspace).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Id is flagged non-nullable for both getting and setting, with the same conditional
        // enforcement as the string settings above.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.Workspace),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.Workspace)obj).Name,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.Workspace)obj).Name = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.Workspace).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // Projects is typed as List of WorkspaceProject, so reading it resolves the list and
        // element metadata through the same options; it is also flagged non-nullable below.
        var info2 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::QuaraLia.Core.Models.WorkspaceProject>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.Workspace),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.Workspace)obj).Projects,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.Workspace)obj).Projects = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Projects",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.Workspace).GetProperty("Projects", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::QuaraLia.Core.Models.WorkspaceProject>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::QuaraLia.Core.Models.WorkspaceProject>>(options, info2);
        // Under annotation-respecting options, a JSON null for Projects is rejected instead of
        // replacing the list with null.
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        var info3 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.Workspace),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.Workspace)obj).PrimaryProjectPath,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.Workspace)obj).PrimaryProjectPath = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PrimaryProjectPath",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.Workspace).GetProperty("PrimaryProjectPath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // PrimaryProjectPath receives no nullability flags, unlike the other strings, so a null
        // value is accepted in both directions even under annotation-respecting options.
        properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

        // CreatedAt is a DateTime, which the default converter reads and writes as an ISO 8601
        // string.
        var info4 = new JsonPropertyInfoValues<global::System.DateTime>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.Workspace),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.Workspace)obj).CreatedAt,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.Workspace)obj).CreatedAt = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CreatedAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.Workspace).GetProperty("CreatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.DateTime), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info4);

        // LastOpenedAt uses the same DateTime handling as CreatedAt; the two must stay DateTime to
        // match the WriteString overload used in the handler.
        var info5 = new JsonPropertyInfoValues<global::System.DateTime>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuaraLia.Core.Models.Workspace),
            Converter = null,
            Getter = static obj => ((global::QuaraLia.Core.Models.Workspace)obj).LastOpenedAt,
            Setter = static (obj, value) => ((global::QuaraLia.Core.Models.Workspace)obj).LastOpenedAt = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "LastOpenedAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuaraLia.Core.Models.Workspace).GetProperty("LastOpenedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.DateTime), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info5);

        return properties;
    }

    /// <summary>
    /// Writes a Workspace directly. A null instance becomes a JSON null; otherwise it writes the
    /// six properties in fixed order and hands the nested list to the list handler.
    /// </summary>
    private void WorkspaceSerializeHandler(Utf8JsonWriter writer, global::QuaraLia.Core.Models.Workspace? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_id, value.Id);
        writer.WriteString(PropName_name, value.Name);
        // The name is written separately because the list handler writes only a value; dropping
        // this call would place an array in object context without a property name, which the
        // writer rejects.
        writer.WritePropertyName(PropName_projects);
        // The list handler owns writing the array and its elements, including whatever it writes
        // for a null list.
        ListWorkspaceProjectSerializeHandler(writer, value.Projects);
        // PrimaryProjectPath may be null, and WriteString then emits a JSON null for it.
        writer.WriteString(PropName_primaryProjectPath, value.PrimaryProjectPath);
        // The DateTime overload writes an ISO 8601 string and keeps the value's Kind: a Utc value
        // gains a Z suffix, a Local value an offset, and an Unspecified value neither.
        writer.WriteString(PropName_createdAt, value.CreatedAt);
        writer.WriteString(PropName_lastOpenedAt, value.LastOpenedAt);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Gives cached access to the WorkspaceProject type info; like the other accessors it resolves
    /// through the options only on its first read.
    /// </summary>
    public JsonTypeInfo<global::QuaraLia.Core.Models.WorkspaceProject> WorkspaceProject => _WorkspaceProject ??= (JsonTypeInfo<global::QuaraLia.Core.Models.WorkspaceProject>)Options.GetTypeInfo(typeof(global::QuaraLia.Core.Models.WorkspaceProject));
}
