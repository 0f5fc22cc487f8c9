namespace Lanmedor.Ipc
{
    public sealed partial class IpcJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Ipc.ProposeAdminBootstrapResult> ProposeAdminBootstrapResult
        {
            get => _ProposeAdminBootstrapResult ?? (_ProposeAdminBootstrapResult = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Ipc.ProposeAdminBootstrapResult>)Options.GetTypeInfo(typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapResult)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Ipc.ProposeAdminBootstrapResult> Create_ProposeAdminBootstrapResult(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Ipc.ProposeAdminBootstrapResult>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Ipc.ProposeAdminBootstrapResult> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Ipc.ProposeAdminBootstrapResult> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Ipc.ProposeAdminBootstrapResult>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Lanmedor.Ipc.ProposeAdminBootstrapResult(
                        (global::Lanmedor.Settings.ChangeProposal)args[0],
                        (string)args[1],
                        (global::System.Collections.Generic.IReadOnlyList<string>)args[2]),
                    PropertyMetadataInitializer = _ => ProposeAdminBootstrapResultPropInit(options),
                    ConstructorParameterMetadataInitializer = ProposeAdminBootstrapResultCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapResult).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::Lanmedor.Settings.ChangeProposal), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<string>)}, null),
                    SerializeHandler = ProposeAdminBootstrapResultSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Lanmedor.Ipc.ProposeAdminBootstrapResult>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProposeAdminBootstrapResultPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Lanmedor.Settings.ChangeProposal> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Lanmedor.Settings.ChangeProposal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapResult),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Ipc.ProposeAdminBootstrapResult)obj).Proposal,
                Setter = static (obj, value) =>
{
    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
}
,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Proposal",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapResult).GetProperty("Proposal", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Lanmedor.Settings.ChangeProposal), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Lanmedor.Settings.ChangeProposal>(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapResult),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Ipc.ProposeAdminBootstrapResult)obj).RefusalCode,
                Setter = static (obj, value) =>
{
    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
}
,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RefusalCode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapResult).GetProperty("RefusalCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapResult),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Ipc.ProposeAdminBootstrapResult)obj).LineKinds,
                Setter = static (obj, value) =>
{
    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
}
,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LineKinds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapResult).GetProperty("LineKinds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        private void ProposeAdminBootstrapResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lanmedor.Ipc.ProposeAdminBootstrapResult value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_proposal);
            ChangeProposalSerializeHandler(writer, value.Proposal);
            writer.WriteString(PropName_refusalCode, value.RefusalCode);

            global::System.Collections.Generic.IReadOnlyList<string> __value_LineKinds = value.LineKinds;
            if (__value_LineKinds is null)
            {
                ThrowPropertyNullException("lineKinds");
            }

            writer.WritePropertyName(PropName_lineKinds);
            IReadOnlyListStringSerializeHandler(writer, __value_LineKinds);

            writer.WriteEndObject();

            [global::System.Diagnostics.CodeAnalysis.DoesNotReturnAttribute]
            void ThrowPropertyNullException(string propertyName)
            {
                throw new global::System.Text.Json.JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", propertyName, "ProposeAdminBootstrapResult"));
            }
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProposeAdminBootstrapResultCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Proposal",
                ParameterType = typeof(global::Lanmedor.Settings.ChangeProposal),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RefusalCode",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "LineKinds",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Ipc.ProposeCompanyChangeRequest> ProposeCompanyChangeRequest
        {
            get => _ProposeCompanyChangeRequest ?? (_ProposeCompanyChangeRequest = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Ipc.ProposeCompanyChangeRequest>)Options.GetTypeInfo(typeof(global::Lanmedor.Ipc.ProposeCompanyChangeRequest)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Ipc.ProposeCompanyChangeRequest> Create_ProposeCompanyChangeRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Ipc.ProposeCompanyChangeRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Ipc.ProposeCompanyChangeRequest> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Ipc.ProposeCompanyChangeRequest> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Ipc.ProposeCompanyChangeRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Lanmedor.Ipc.ProposeCompanyChangeRequest(
                        (string)args[0],
                        (long)args[1],
                        (global::Lanmedor.Contracts.Settings.CompanySettingsV1)args[2],
                        (global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.Settings.RoutingRuleV1>)args[3],
                        (global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Ipc.KeyChangeWire>)args[4]),
                    PropertyMetadataInitializer = _ => ProposeCompanyChangeRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = ProposeCompanyChangeRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.ProposeCompanyChangeRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(string), typeof(long), typeof(global::Lanmedor.Contracts.Settings.CompanySettingsV1), typeof(global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.Settings.RoutingRuleV1>), typeof(global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Ipc.KeyChangeWire>)}, null),
                    SerializeHandler = ProposeCompanyChangeRequestSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Lanmedor.Ipc.ProposeCompanyChangeRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Ipc.ProposeAdminBootstrapRequest> Create_ProposeAdminBootstrapRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Ipc.ProposeAdminBootstrapRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Ipc.ProposeAdminBootstrapRequest> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Ipc.ProposeAdminBootstrapRequest> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Ipc.ProposeAdminBootstrapRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Lanmedor.Ipc.ProposeAdminBootstrapRequest(
                        (global::Lanmedor.Settings.AdminBootstrapMode)args[0],
                        (bool)args[1]),
                    PropertyMetadataInitializer = _ => ProposeAdminBootstrapRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = ProposeAdminBootstrapRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::Lanmedor.Settings.AdminBootstrapMode), typeof(bool)}, null),
                    SerializeHandler = ProposeAdminBootstrapRequestSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Lanmedor.Ipc.ProposeAdminBootstrapRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProposeAdminBootstrapRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Lanmedor.Settings.AdminBootstrapMode> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Lanmedor.Settings.AdminBootstrapMode>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapRequest),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Ipc.ProposeAdminBootstrapRequest)obj).Mode,
                Setter = static (obj, value) =>
{
    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
}
,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Mode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapRequest).GetProperty("Mode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Lanmedor.Settings.AdminBootstrapMode), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Lanmedor.Settings.AdminBootstrapMode>(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapRequest),
                Converter = null,
                Getter = static obj => ((global::Lanmedor.Ipc.ProposeAdminBootstrapRequest)obj).SlovakNames,
                Setter = static (obj, value) =>
{
    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
}
,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SlovakNames",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lanmedor.Ipc.ProposeAdminBootstrapRequest).GetProperty("SlovakNames", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            return properties;
        }

        private void ProposeAdminBootstrapRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lanmedor.Ipc.ProposeAdminBootstrapRequest value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_mode);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Mode, AdminBootstrapMode);
            writer.WriteBoolean(PropName_slovakNames, value.SlovakNames);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProposeAdminBootstrapRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Mode",
                ParameterType = typeof(global::Lanmedor.Settings.AdminBootstrapMode),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SlovakNames",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = true,
                IsNullable = false,
            },
        };
    }
}
