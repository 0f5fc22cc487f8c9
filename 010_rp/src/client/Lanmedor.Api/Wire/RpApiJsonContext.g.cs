#pragma warning disable CS0618
namespace Lanmedor.Api.Wire
{
    internal sealed partial class RpApiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.NoticePayload> Create_NoticePayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Api.Wire.NoticePayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.NoticePayload> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Api.Wire.NoticePayload> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Lanmedor.Api.Wire.NoticePayload(){ KeyId = ((global::System.String)args[0]), ExpiresAt = ((global::System.Nullable<global::System.DateTimeOffset>)args[1]), HorizonDays = ((global::System.Nullable<global::System.Int32>)args[2]), Count = ((global::System.Nullable<global::System.Int32>)args[3]), Overage = ((global::System.Nullable<global::System.Int32>)args[4]), Reason = ((global::System.String)args[5]), Feature = ((global::System.String)args[6]), Reasons = ((global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[7]) },
                    PropertyMetadataInitializer = _ => NoticePayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = NoticePayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.NoticePayload).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Lanmedor.Api.Wire.NoticePayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] NoticePayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Api.Wire.NoticePayload),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Api.Wire.NoticePayload)obj).KeyId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KeyId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.NoticePayload).GetProperty("KeyId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Api.Wire.NoticePayload),
                Converter = GetConverterForNullableProperty<global::System.DateTimeOffset>(new LenientDateTimeOffsetConverter(), options),
                Getter = static obj => ((global::Lanmedor.Api.Wire.NoticePayload)obj).ExpiresAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExpiresAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.NoticePayload).GetProperty("ExpiresAt", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.DateTimeOffset>), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Int32>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Api.Wire.NoticePayload),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Api.Wire.NoticePayload)obj).HorizonDays,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HorizonDays",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.NoticePayload).GetProperty("HorizonDays", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.Int32>), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Int32>>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Int32>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Api.Wire.NoticePayload),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Api.Wire.NoticePayload)obj).Count,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Count",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.NoticePayload).GetProperty("Count", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.Int32>), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Int32>>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Int32>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Api.Wire.NoticePayload),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Api.Wire.NoticePayload)obj).Overage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Overage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.NoticePayload).GetProperty("Overage", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.Int32>), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Int32>>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Api.Wire.NoticePayload),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Api.Wire.NoticePayload)obj).Reason,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reason",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.NoticePayload).GetProperty("Reason", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Api.Wire.NoticePayload),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Api.Wire.NoticePayload)obj).Feature,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Feature",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.NoticePayload).GetProperty("Feature", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Api.Wire.NoticePayload),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Api.Wire.NoticePayload)obj).Reasons,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reasons",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.NoticePayload).GetProperty("Reasons", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::System.String>>(options, info7);

            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] NoticePayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "KeyId",
                    ParameterType = typeof(string),
                    Position = 0,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new()
                {
                    Name = "ExpiresAt",
                    ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                    Position = 1,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new()
                {
                    Name = "HorizonDays",
                    ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                    Position = 2,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new()
                {
                    Name = "Count",
                    ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                    Position = 3,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new()
                {
                    Name = "Overage",
                    ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                    Position = 4,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new()
                {
                    Name = "Reason",
                    ParameterType = typeof(string),
                    Position = 5,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new()
                {
                    Name = "Feature",
                    ParameterType = typeof(string),
                    Position = 6,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new()
                {
                    Name = "Reasons",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>),
                    Position = 7,
                    IsNullable = true,
                    IsMemberInitializer = true
                }
            };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.NoticesPage> NoticesPage
        {
            get => _NoticesPage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.NoticesPage>)Options.GetTypeInfo(typeof(global::Lanmedor.Api.Wire.NoticesPage));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.NoticesPage> Create_NoticesPage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Api.Wire.NoticesPage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.NoticesPage> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Api.Wire.NoticesPage> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Lanmedor.Api.Wire.NoticesPage(){ Items = ((global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Api.Wire.NoticeItem>)args[0]), Cursor = ((global::System.String)args[1]), PageSize = ((global::System.Nullable<global::System.Int32>)args[2]), HasMore = ((global::System.Nullable<global::System.Boolean>)args[3]), Gap = ((global::System.Nullable<global::System.Boolean>)args[4]), StreamAvailable = ((global::System.Nullable<global::System.Boolean>)args[5]) },
                    PropertyMetadataInitializer = _ => NoticesPagePropInit(options),
                    ConstructorParameterMetadataInitializer = NoticesPageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.NoticesPage).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = NoticesPageSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Lanmedor.Api.Wire.NoticesPage>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0618
