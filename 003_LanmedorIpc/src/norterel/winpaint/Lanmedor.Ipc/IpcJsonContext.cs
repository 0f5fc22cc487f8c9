/*
 * Supplies System.Text.Json metadata and writers for the IPC message shapes: a frame envelope with
 * a kind string and a raw JSON body, an error payload with a code and a message, a notification
 * record, and a folder-rights check result. Each Create_ method builds a JsonTypeInfo from three
 * parts: a property initializer, a list of constructor parameters and a serialize handler. It
 * skips that build when the options already carry a custom converter for the type. The public
 * properties resolve type info lazily through Options.GetTypeInfo and cache it. The serialize
 * handlers write members in a fixed order and throw JsonException when a non-nullable reference
 * member holds null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Lanmedor.Core;

namespace Lanmedor.Ipc;

public sealed partial class IpcJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the envelope's type info. TryGetTypeInfoForRuntimeCustomConverter returns true when
    /// the options carry a converter for IpcFrameEnvelope; that converter-based info is then used
    /// as is, and none of the metadata below is built. Whichever path runs, the result is tied back
    /// to this context before it is returned.
    /// </summary>
    private JsonTypeInfo<global::Lanmedor.Ipc.IpcFrameEnvelope> Create_IpcFrameEnvelope(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Ipc.IpcFrameEnvelope>(options, out JsonTypeInfo<global::Lanmedor.Ipc.IpcFrameEnvelope> jsonTypeInfo))
        {
            JsonObjectInfoValues<global::Lanmedor.Ipc.IpcFrameEnvelope> objectInfo = new JsonObjectInfoValues<global::Lanmedor.Ipc.IpcFrameEnvelope>
            {
                // With no parameterless creator, deserialization goes through the argument array.
                // args[0] is Kind and args[1] is Body, which are Positions 0 and 1 in
                // IpcFrameEnvelopeCtorParamInit. Both are assigned through an object initializer
                // because those entries are flagged IsMemberInitializer.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Lanmedor.Ipc.IpcFrameEnvelope { Kind = (string)args[0], Body = (global::System.Text.Json.JsonElement)args[1] },
                PropertyMetadataInitializer = _ => IpcFrameEnvelopePropInit(options),
                ConstructorParameterMetadataInitializer = IpcFrameEnvelopeCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.IpcFrameEnvelope).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = IpcFrameEnvelopeSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // Null number handling leaves numeric reading and writing to whatever the options
            // specify.
            jsonTypeInfo.NumberHandling = null;
        }
        // Runs on both paths, so even converter-backed info reports this context as its resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Same shape as Create_IpcFrameEnvelope, but IpcErrorPayload is built through its real
    /// two-string constructor. The reflection lookup asks for exactly (string, string), so the
    /// attribute provider finds that overload.
    /// </summary>
    private JsonTypeInfo<global::Lanmedor.Ipc.IpcErrorPayload> Create_IpcErrorPayload(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Ipc.IpcErrorPayload>(options, out JsonTypeInfo<global::Lanmedor.Ipc.IpcErrorPayload> jsonTypeInfo))
        {
            JsonObjectInfoValues<global::Lanmedor.Ipc.IpcErrorPayload> objectInfo = new JsonObjectInfoValues<global::Lanmedor.Ipc.IpcErrorPayload>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Lanmedor.Ipc.IpcErrorPayload((string)args[0], (string)args[1]),
                PropertyMetadataInitializer = _ => IpcErrorPayloadPropInit(options),
                ConstructorParameterMetadataInitializer = IpcErrorPayloadCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.IpcErrorPayload).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]
                {
                    typeof(string),
                    typeof(string)
                }, null),
                SerializeHandler = IpcErrorPayloadSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds notification info around a five-argument constructor. The casts in the creator unbox
    /// the enum, AlertSeverity and DateTimeOffset arguments, so each args slot must hold exactly
    /// the type its position declares.
    /// </summary>
    private JsonTypeInfo<global::Lanmedor.Ipc.IpcNotification> Create_IpcNotification(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Ipc.IpcNotification>(options, out JsonTypeInfo<global::Lanmedor.Ipc.IpcNotification> jsonTypeInfo))
        {
            JsonObjectInfoValues<global::Lanmedor.Ipc.IpcNotification> objectInfo = new JsonObjectInfoValues<global::Lanmedor.Ipc.IpcNotification>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Lanmedor.Ipc.IpcNotification((global::Lanmedor.Ipc.IpcNotificationKind)args[0], (string)args[1], (string)args[2], (global::Lanmedor.Core.AlertSeverity)args[3], (global::System.DateTimeOffset)args[4]),
                PropertyMetadataInitializer = _ => IpcNotificationPropInit(options),
                ConstructorParameterMetadataInitializer = IpcNotificationCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.IpcNotification).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]
                {
                    typeof(global::Lanmedor.Ipc.IpcNotificationKind),
                    typeof(string),
                    typeof(string),
                    typeof(global::Lanmedor.Core.AlertSeverity),
                    typeof(global::System.DateTimeOffset)
                }, null),
                SerializeHandler = IpcNotificationSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The first read resolves the info through Options.GetTypeInfo and casts it to the typed form.
    /// Later reads return the cached backing field and skip the lookup.
    /// </summary>
    public JsonTypeInfo<global::Lanmedor.Ipc.IpcErrorPayload> IpcErrorPayload
    {
        get => _IpcErrorPayload ??= (JsonTypeInfo<global::Lanmedor.Ipc.IpcErrorPayload>)Options.GetTypeInfo(typeof(global::Lanmedor.Ipc.IpcErrorPayload));
    }

    public JsonTypeInfo<global::Lanmedor.Ipc.IpcFrameEnvelope> IpcFrameEnvelope
    {
        get => _IpcFrameEnvelope ??= (JsonTypeInfo<global::Lanmedor.Ipc.IpcFrameEnvelope>)Options.GetTypeInfo(typeof(global::Lanmedor.Ipc.IpcFrameEnvelope));
    }

    public JsonTypeInfo<global::Lanmedor.Ipc.IpcNotification> IpcNotification
    {
        get => _IpcNotification ??= (JsonTypeInfo<global::Lanmedor.Ipc.IpcNotification>)Options.GetTypeInfo(typeof(global::Lanmedor.Ipc.IpcNotification));
    }

    /// <summary>
    /// Writes a CheckFolderRightsResult as one object. Location is always written. Root and
    /// ComputerAccount are left out entirely when null rather than written as JSON null. For
    /// example, Root null and ComputerAccount "PC$" produce location, computerAccount, folders and
    /// instructionLines, with no root key.
    /// </summary>
    private void CheckFolderRightsResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lanmedor.Core.CheckFolderRightsResult? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WritePropertyName(PropName_location);
        // Location goes through the FolderLocation type info on this context, so its own converter
        // or handler decides its shape.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Location, FolderLocation);
        string? valueRoot = value.Root;
        if (valueRoot != null)
        {
            writer.WriteString(PropName_root, valueRoot);
        }
        string? valueComputerAccount = value.ComputerAccount;
        if (valueComputerAccount != null)
        {
            writer.WriteString(PropName_computerAccount, valueComputerAccount);
        }
        // The null check comes before the property name is written, so a failure never leaves a
        // dangling name. The object has already been opened, though, so the writer holds partial
        // output when this throws.
        IReadOnlyList<global::Lanmedor.Core.FolderRightsFolder> valueFolders = value.Folders ?? throw new JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", "folders", "CheckFolderRightsResult"));
        writer.WritePropertyName(PropName_folders);
        IReadOnlyListFolderRightsFolderSerializeHandler(writer, valueFolders);
        IReadOnlyList<string> valueInstructionLines = value.InstructionLines ?? throw new JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", "instructionLines", "CheckFolderRightsResult"));
        writer.WritePropertyName(PropName_instructionLines);
        IReadOnlyListStringSerializeHandler(writer, valueInstructionLines);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the five constructor parameters in argument order. Root and ComputerAccount are
    /// the only nullable ones, which matches the serializer's habit of omitting them when they are
    /// null.
    /// </summary>
    private static JsonParameterInfoValues[] CheckFolderRightsResultCtorParamInit() => [ new JsonParameterInfoValues
    {
        Name = "Location",
        ParameterType = typeof(global::Lanmedor.Core.FolderLocation),
        Position = 0,
        HasDefaultValue = false,
        DefaultValue = null,
        IsNullable = false
    }, new JsonParameterInfoValues
    {
        Name = "Root",
        ParameterType = typeof(string),
        Position = 1,
        HasDefaultValue = false,
        DefaultValue = null,
        IsNullable = true
    }, new JsonParameterInfoValues
    {
        Name = "ComputerAccount",
        ParameterType = typeof(string),
        Position = 2,
        HasDefaultValue = false,
        DefaultValue = null,
        IsNullable = true
    }, new JsonParameterInfoValues
    {
        Name = "Folders",
        ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Core.FolderRightsFolder>),
        Position = 3,
        HasDefaultValue = false,
        DefaultValue = null,
        IsNullable = false
    }, new JsonParameterInfoValues
    {
        Name = "InstructionLines",
        ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
        Position = 4,
        HasDefaultValue = false,
        DefaultValue = null,
        IsNullable = false
    } ];
    /// <summary>
    /// Builds the two property infos for IpcErrorPayload. Both setters throw because the members
    /// are init-only and are filled through the constructor. A null JsonPropertyName leaves the
    /// JSON name to the naming policy in the options, if one is set.
    /// </summary>
    private static JsonPropertyInfo[] IpcErrorPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
        JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lanmedor.Ipc.IpcErrorPayload),
            Converter = null,
            Getter = static obj => ((global::Lanmedor.Ipc.IpcErrorPayload)obj).Code,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Code",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.IpcErrorPayload).GetProperty("Code", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        // CreatePropertyInfo binds the values to these options. Index 0 must stay Code and index 1
        // Message, to match the declared array size of two.
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Marking both directions non-nullable lets the serializer reject a null Code when the
        // options respect nullable annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lanmedor.Ipc.IpcErrorPayload),
            Converter = null,
            Getter = static obj => ((global::Lanmedor.Ipc.IpcErrorPayload)obj).Message,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Message",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.IpcErrorPayload).GetProperty("Message", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        return properties;
    }

    /// <summary>
    /// Writes code, then message, each through its own precomputed property name. A null in either
    /// member throws JsonException after WriteStartObject, so the writer's output is incomplete on
    /// failure.
    /// </summary>
    private void IpcErrorPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lanmedor.Ipc.IpcErrorPayload? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        string valueCode = value.Code ?? throw new JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", "code", "IpcErrorPayload"));
        writer.WriteString(PropName_code, valueCode);
        string valueMessage = value.Message ?? throw new JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", "message", "IpcErrorPayload"));
        writer.WriteString(PropName_message, valueMessage);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Both parameters are non-nullable and have no default value. Their Positions index the args
    /// array that the IpcErrorPayload creator casts.
    /// </summary>
    private static JsonParameterInfoValues[] IpcErrorPayloadCtorParamInit() => [ new JsonParameterInfoValues
    {
        Name = "Code",
        ParameterType = typeof(string),
        Position = 0,
        HasDefaultValue = false,
        DefaultValue = null,
        IsNullable = false
    }, new JsonParameterInfoValues
    {
        Name = "Message",
        ParameterType = typeof(string),
        Position = 1,
        HasDefaultValue = false,
        DefaultValue = null,
        IsNullable = false
    } ];
    /// <summary>
    /// Builds the envelope's two property infos: Kind as a string and Body as a JsonElement that
    /// holds the payload JSON unparsed.
    /// </summary>
    private static JsonPropertyInfo[] IpcFrameEnvelopePropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
        JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lanmedor.Ipc.IpcFrameEnvelope),
            Converter = null,
            Getter = static obj => ((global::Lanmedor.Ipc.IpcFrameEnvelope)obj).Kind,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Kind",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.IpcFrameEnvelope).GetProperty("Kind", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Marking Kind as required makes deserialization throw JsonException when the incoming
        // object has no kind member, rather than leaving it unset.
        properties[0].IsRequired = true;
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        // Body is a struct, so no nullability flags are set for it. Only the required flag below
        // applies.
        JsonPropertyInfoValues<global::System.Text.Json.JsonElement> info1 = new JsonPropertyInfoValues<global::System.Text.Json.JsonElement>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lanmedor.Ipc.IpcFrameEnvelope),
            Converter = null,
            Getter = static obj => ((global::Lanmedor.Ipc.IpcFrameEnvelope)obj).Body,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Body",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.IpcFrameEnvelope).GetProperty("Body", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Text.Json.JsonElement), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        // Body is required as well, so a frame missing either member fails to deserialize.
        properties[1].IsRequired = true;
        return properties;
    }

    /// <summary>
    /// Writes kind first and then body. A null Kind throws before any body is written, though the
    /// object has already been started.
    /// </summary>
    private void IpcFrameEnvelopeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lanmedor.Ipc.IpcFrameEnvelope? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        string valueKind = value.Kind ?? throw new JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", "kind", "IpcFrameEnvelope"));
        writer.WriteString(PropName_kind, valueKind);
        writer.WritePropertyName(PropName_body);
        // The body element is handed to the JsonElement type info, so whatever JSON it holds is
        // written into the envelope unchanged.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Body, JsonElement);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Both entries are marked IsMemberInitializer. Their values are therefore applied as
    /// initializer assignments after the parameterless constructor runs, which matches the
    /// object-initializer creator in Create_IpcFrameEnvelope.
    /// </summary>
    private static JsonParameterInfoValues[] IpcFrameEnvelopeCtorParamInit() => [ new JsonParameterInfoValues
    {
        Name = "Kind",
        ParameterType = typeof(string),
        Position = 0,
        IsNullable = false,
        IsMemberInitializer = true
    }, new JsonParameterInfoValues
    {
        Name = "Body",
        ParameterType = typeof(global::System.Text.Json.JsonElement),
        Position = 1,
        IsNullable = false,
        IsMemberInitializer = true
    } ];
}
