/*
 * Describes to System.Text.Json how to build, read and write the HealthSelfCheckV1 and HealthV1
 * contract types. Each Create_ method first checks whether the options supply a custom converter
 * for the type. If they do not, it assembles object metadata from a creator delegate, a property
 * initializer, constructor-parameter descriptions and a direct serialize handler. The creator's
 * argument indexes must line up with the Position values in the matching CtorParamInit method.
 * Both paths stamp the result with this context as its originating resolver. HealthV1 exposes its
 * metadata through a lazily cached property that asks Options for it.
 */
namespace Lanmedor.Contracts;

public sealed partial class ContractJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Returns the type metadata for HealthSelfCheckV1, built from the delegates and initializers
    /// below unless the options already map the type to a runtime converter.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Contracts.HealthSelfCheckV1> Create_HealthSelfCheckV1(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Contracts.HealthSelfCheckV1> jsonTypeInfo;
        // When the options carry a converter for this type, the converter-based info comes back in
        // jsonTypeInfo and all the object metadata below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Contracts.HealthSelfCheckV1>(options, out jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Contracts.HealthSelfCheckV1> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Contracts.HealthSelfCheckV1>
            {
                // With no parameterless creator, deserialization goes through the array-based
                // creator. args[i] holds the value for the parameter at Position i in
                // HealthSelfCheckV1CtorParamInit, so args[1] must be the bool Passed. Reordering
                // either side alone would cast the wrong boxed value and throw.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = ((object[] args) => new global::Lanmedor.Contracts.HealthSelfCheckV1
                {
                    CheckedAtUtc = (global::System.DateTimeOffset)args[0],
                    Passed = (bool)args[1],
                    FailedChecks = (global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>)args[2]
                }),
                PropertyMetadataInitializer = ((global::System.Text.Json.Serialization.JsonSerializerContext _) => HealthSelfCheckV1PropInit(options)),
                ConstructorParameterMetadataInitializer = HealthSelfCheckV1CtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Contracts.HealthSelfCheckV1).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = HealthSelfCheckV1SerializeHandler
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Lanmedor.Contracts.HealthSelfCheckV1>(options, objectInfo);
            // A null NumberHandling leaves number handling to whatever the options specify.
            jsonTypeInfo.NumberHandling = null;
        }
        // Set on both branches, so even converter-based metadata reports this context as its
        // resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds one property description per member, indexed 0 to 2 in declaration order, and marks
    /// each one as required.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HealthSelfCheckV1PropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] array = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
        array[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lanmedor.Contracts.HealthSelfCheckV1),
            Converter = null,
            Getter = (object obj) => ((global::Lanmedor.Contracts.HealthSelfCheckV1)obj).CheckedAtUtc,
            Setter = delegate
            {
                throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CheckedAtUtc",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lanmedor.Contracts.HealthSelfCheckV1).GetProperty("CheckedAtUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)
        });
        // Required means a JSON object lacking CheckedAtUtc fails to deserialize rather than
        // defaulting to DateTimeOffset's zero value.
        array[0].IsRequired = true;
        array[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lanmedor.Contracts.HealthSelfCheckV1),
            Converter = null,
            Getter = (object obj) => ((global::Lanmedor.Contracts.HealthSelfCheckV1)obj).Passed,
            Setter = delegate
            {
                throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Passed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lanmedor.Contracts.HealthSelfCheckV1).GetProperty("Passed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
        });
        // Passed is required too, so an absent flag is an error instead of silently reading as
        // false.
        array[1].IsRequired = true;
        array[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Lanmedor.Contracts.HealthSelfCheckV1),
            Converter = null,
            Getter = (object obj) => ((global::Lanmedor.Contracts.HealthSelfCheckV1)obj).FailedChecks,
            Setter = delegate
            {
                throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "FailedChecks",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Lanmedor.Contracts.HealthSelfCheckV1).GetProperty("FailedChecks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>), global::System.Array.Empty<global::System.Type>(), null)
        });
        array[2].IsRequired = true;
        // FailedChecks is flagged as not nullable for both reading and writing. Together with
        // IsRequired, it must be present and must be an actual list.
        array[2].IsGetNullable = false;
        array[2].IsSetNullable = false;
        return array;
    }

    /// <summary>
    /// Writes the object straight to the writer without going through per-property metadata. A null
    /// instance becomes the JSON literal null.
    /// </summary>
    private void HealthSelfCheckV1SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lanmedor.Contracts.HealthSelfCheckV1 value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        // WriteString with a DateTimeOffset emits the timestamp as a round-trippable ISO 8601
        // string.
        writer.WriteString(PropName_checkedAtUtc, value.CheckedAtUtc);
        writer.WriteBoolean(PropName_passed, value.Passed);
        global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure> failedChecks = value.FailedChecks;
        // A null list throws here instead of being written as null. By then the start of the
        // object and two properties have already gone to the writer, so the output is left
        // incomplete.
        if (failedChecks == null)
        {
            global::Lanmedor.Contracts.ContractJsonContext.ThrowRequiredPropertyMissingOnWrite("failedChecks");
        }
        writer.WritePropertyName(PropName_failedChecks);
        // Hands the list to the shared list handler, which writes the array itself.
        IReadOnlyListSelfCheckFailureSerializeHandler(writer, failedChecks);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the three values the creator takes, in the same order as its args indexes.
    /// IsMemberInitializer marks them as init-property assignments rather than real constructor
    /// parameters. Their names match the property names so that JSON members can be bound to
    /// positions.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HealthSelfCheckV1CtorParamInit()
    {
        return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "CheckedAtUtc",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Passed",
                ParameterType = typeof(bool),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "FailedChecks",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Contracts.HealthV1> HealthV1
    {
        get
        {
            // Fetches the metadata from Options the first time and caches it in _HealthV1. Later
            // reads return the cached instance without asking Options again.
            return _HealthV1 ?? (_HealthV1 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Contracts.HealthV1>)Options.GetTypeInfo(typeof(global::Lanmedor.Contracts.HealthV1)));
        }
    }

    /// <summary>
    /// Same pattern as Create_HealthSelfCheckV1, for twelve members.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Contracts.HealthV1> Create_HealthV1(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Contracts.HealthV1> jsonTypeInfo;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Contracts.HealthV1>(options, out jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Contracts.HealthV1> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Contracts.HealthV1>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = ((object[] args) => new global::Lanmedor.Contracts.HealthV1
                {
                    // The indexes 0 through 11 must match the positions in HealthV1's
                    // constructor-parameter list. Each cast unboxes or converts exactly. For
                    // example, args[6] must hold a boxed long for QueueSize, because a boxed int
                    // would throw InvalidCastException. Indexes 4, 5 and 7 accept null, since
                    // their targets are nullable.
                    SchemaVersion = (string)args[0],
                    GeneratedAtUtc = (global::System.DateTimeOffset)args[1],
                    ServiceState = (global::Lanmedor.Contracts.ServiceState)args[2],
                    RpVersion = (string)args[3],
                    LastSuccessfulConnectionAtUtc = (global::System.DateTimeOffset?)args[4],
                    LastSuccessfulTransferAtUtc = (global::System.DateTimeOffset?)args[5],
                    QueueSize = (long)args[6],
                    OldestItemAgeSeconds = (global::System.Int64?)args[7],
                    LastErrorCode = (string)args[8],
                    Volumes = (global::Lanmedor.Contracts.HealthVolumesV1)args[9],
                    Companies = (global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthCompanyV1>)args[10],
                    SelfCheck = (global::Lanmedor.Contracts.HealthSelfCheckV1)args[11]
                }),
                PropertyMetadataInitializer = ((global::System.Text.Json.Serialization.JsonSerializerContext _) => HealthV1PropInit(options)),
                ConstructorParameterMetadataInitializer = HealthV1CtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Contracts.HealthV1).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = HealthV1SerializeHandler
            };
            // Turns the collected delegates into metadata tied to these options. Number handling
            // is then deferred to the options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Lanmedor.Contracts.HealthV1>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        // Marks this context as the resolver whether the info came from a custom converter or from
        // the object metadata above.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
