using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using Lanmedor.Contracts;

namespace Lanmedor.Contracts
{
    public sealed partial class ContractJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {

        private void StatusEventV1SerializeHandler(Utf8JsonWriter writer, global::Lanmedor.Contracts.StatusEventV1? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            string? valueSchemaVersion = value.SchemaVersion;
            if (valueSchemaVersion == null)
            {
                ThrowPropertyNullException("schemaVersion");
            }
            writer.WriteString(PropName_schemaVersion, valueSchemaVersion);
            string? valueStatusEventId = value.StatusEventId;
            if (valueStatusEventId == null)
            {
                ThrowPropertyNullException("statusEventId");
            }
            writer.WriteString(PropName_statusEventId, valueStatusEventId);
            writer.WritePropertyName(PropName_kind);
            JsonSerializer.Serialize<global::Lanmedor.Contracts.StatusKind>(writer, value.Kind, this.StatusKind);
            writer.WritePropertyName(PropName_direction);
            JsonSerializer.Serialize<global::Lanmedor.Contracts.StatusDirection?>(writer, value.Direction, NullableStatusDirection);
            writer.WritePropertyName(PropName_mode);
            JsonSerializer.Serialize<global::Lanmedor.Contracts.CompanyMode>(writer, value.Mode, this.CompanyMode);
            string? valueCompanyId = value.CompanyId;
            if (valueCompanyId == null)
            {
                ThrowPropertyNullException("companyId");
            }
            writer.WriteString(PropName_companyId, valueCompanyId);
            string? valueDic = value.Dic;
            if (valueDic == null)
            {
                ThrowPropertyNullException("dic");
            }
            writer.WriteString(PropName_dic, valueDic);
            writer.WritePropertyName(PropName_moduleId);
            JsonSerializer.Serialize<global::Lanmedor.Contracts.ModuleId>(writer, value.ModuleId, this.ModuleId);
            if (value.ErpDocumentId != null)
            {
                writer.WriteString(PropName_erpDocumentId, value.ErpDocumentId);
            }
            else
            {
                writer.WriteNull(PropName_erpDocumentId);
            }
            if (value.InvoiceNumber != null)
            {
                writer.WriteString(PropName_invoiceNumber, value.InvoiceNumber);
            }
            else
            {
                writer.WriteNull(PropName_invoiceNumber);
            }
            if (value.IdempotencyKey != null)
            {
                writer.WriteString(PropName_idempotencyKey, value.IdempotencyKey);
            }
            else
            {
                writer.WriteNull(PropName_idempotencyKey);
            }
            writer.WritePropertyName(PropName_documentId);
            JsonSerializer.Serialize<global::System.Guid?>(writer, value.DocumentId, NullableGuid);
            writer.WritePropertyName(PropName_invoiceUuid);
            JsonSerializer.Serialize<global::System.Guid?>(writer, value.InvoiceUuid, NullableGuid);
            writer.WritePropertyName(PropName_axis);
            JsonSerializer.Serialize<global::Lanmedor.Contracts.StatusAxis?>(writer, value.Axis, NullableStatusAxis);
            writer.WritePropertyName(PropName_state);
            JsonSerializer.Serialize<global::Lanmedor.Contracts.AxisState?>(writer, value.State, NullableAxisState);
            writer.WriteBoolean(PropName_confirmedByRecipient, value.ConfirmedByRecipient);
            if (value.ReasonCode != null)
            {
                writer.WriteString(PropName_reasonCode, value.ReasonCode);
            }
            else
            {
                writer.WriteNull(PropName_reasonCode);
            }
            if (value.ReasonLabelSk != null)
            {
                writer.WriteString(PropName_reasonLabelSk, value.ReasonLabelSk);
            }
            else
            {
                writer.WriteNull(PropName_reasonLabelSk);
            }
            if (value.ReasonLabelEn != null)
            {
                writer.WriteString(PropName_reasonLabelEn, value.ReasonLabelEn);
            }
            else
            {
                writer.WriteNull(PropName_reasonLabelEn);
            }
            writer.WritePropertyName(PropName_occurredAtUtc);
            JsonSerializer.Serialize<global::System.DateTimeOffset?>(writer, value.OccurredAtUtc, NullableDateTimeOffset);
            writer.WriteString(PropName_observedAtUtc, value.ObservedAtUtc);
            writer.WriteNumber(PropName_sequence, value.Sequence);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] StatusEventV1CtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] {
            new ()
            {
                Name = "SchemaVersion",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "StatusEventId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "Kind",
                ParameterType = typeof(global::Lanmedor.Contracts.StatusKind),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "Direction",
                ParameterType = typeof(global::Lanmedor.Contracts.StatusDirection?),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "Mode",
                ParameterType = typeof(global::Lanmedor.Contracts.CompanyMode),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "CompanyId",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "Dic",
                ParameterType = typeof(string),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "ModuleId",
                ParameterType = typeof(global::Lanmedor.Contracts.ModuleId),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "ErpDocumentId",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "InvoiceNumber",
                ParameterType = typeof(string),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "IdempotencyKey",
                ParameterType = typeof(string),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "DocumentId",
                ParameterType = typeof(global::System.Guid?),
                Position = 11,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "InvoiceUuid",
                ParameterType = typeof(global::System.Guid?),
                Position = 12,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "Axis",
                ParameterType = typeof(global::Lanmedor.Contracts.StatusAxis?),
                Position = 13,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "State",
                ParameterType = typeof(global::Lanmedor.Contracts.AxisState?),
                Position = 14,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "ConfirmedByRecipient",
                ParameterType = typeof(bool),
                Position = 15,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "ReasonCode",
                ParameterType = typeof(string),
                Position = 16,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "ReasonLabelSk",
                ParameterType = typeof(string),
                Position = 17,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "ReasonLabelEn",
                ParameterType = typeof(string),
                Position = 18,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "OccurredAtUtc",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 19,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "ObservedAtUtc",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 20,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new ()
            {
                Name = "Sequence",
                ParameterType = typeof(int),
                Position = 21,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };
        public JsonTypeInfo<global::Lanmedor.Contracts.StatusKind> StatusKind
        {
            get => _StatusKind ?? (_StatusKind = (JsonTypeInfo<global::Lanmedor.Contracts.StatusKind>)Options.GetTypeInfo(typeof(global::Lanmedor.Contracts.StatusKind)));
        }

        private JsonTypeInfo<global::Lanmedor.Contracts.StatusKind> Create_StatusKind(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Contracts.StatusKind>(options, out JsonTypeInfo<global::Lanmedor.Contracts.StatusKind> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::Lanmedor.Contracts.StatusKind), new JsonStringEnumConverter<global::Lanmedor.Contracts.StatusKind>(), options, requiresDynamicAccess: true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Lanmedor.Contracts.StatusKind>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::Lanmedor.Contracts.YearSource> YearSource
        {
            get => _YearSource ?? (_YearSource = (JsonTypeInfo<global::Lanmedor.Contracts.YearSource>)Options.GetTypeInfo(typeof(global::Lanmedor.Contracts.YearSource)));
        }

        private JsonTypeInfo<global::Lanmedor.Contracts.YearSource> Create_YearSource(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Contracts.YearSource>(options, out JsonTypeInfo<global::Lanmedor.Contracts.YearSource> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::Lanmedor.Contracts.YearSource), new JsonStringEnumConverter<global::Lanmedor.Contracts.YearSource>(), options, requiresDynamicAccess: true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Lanmedor.Contracts.YearSource>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthCompanyV1>> IReadOnlyListHealthCompanyV1
        {
            get => _IReadOnlyListHealthCompanyV1 ?? (_IReadOnlyListHealthCompanyV1 = (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthCompanyV1>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthCompanyV1>)));
        }

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthCompanyV1>> Create_IReadOnlyListHealthCompanyV1(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthCompanyV1>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthCompanyV1>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthCompanyV1>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListHealthCompanyV1SerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthCompanyV1>, global::Lanmedor.Contracts.HealthCompanyV1>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void IReadOnlyListHealthCompanyV1SerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthCompanyV1>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            foreach (global::Lanmedor.Contracts.HealthCompanyV1 item in value)
            {
                this.HealthCompanyV1SerializeHandler(writer, item);
            }
            writer.WriteEndArray();
        }

        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthLane>> IReadOnlyListHealthLane
        {
            get => _IReadOnlyListHealthLane ?? (_IReadOnlyListHealthLane = (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthLane>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthLane>)));
        }

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthLane>> Create_IReadOnlyListHealthLane(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthLane>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthLane>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthLane>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListHealthLaneSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthLane>, global::Lanmedor.Contracts.HealthLane>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void IReadOnlyListHealthLaneSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.HealthLane>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            foreach (global::Lanmedor.Contracts.HealthLane item in value)
            {
                JsonSerializer.Serialize<global::Lanmedor.Contracts.HealthLane>(writer, item, this.HealthLane);
            }
            writer.WriteEndArray();
        }

        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>> IReadOnlyListSelfCheckFailure
        {
            get => _IReadOnlyListSelfCheckFailure ?? (_IReadOnlyListSelfCheckFailure = (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>)));
        }

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>> Create_IReadOnlyListSelfCheckFailure(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListSelfCheckFailureSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>, global::Lanmedor.Contracts.SelfCheckFailure>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void IReadOnlyListSelfCheckFailureSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::Lanmedor.Contracts.SelfCheckFailure>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            foreach (global::Lanmedor.Contracts.SelfCheckFailure item in value)
            {
                JsonSerializer.Serialize<global::Lanmedor.Contracts.SelfCheckFailure>(writer, item, this.SelfCheckFailure);
            }
            writer.WriteEndArray();
        }

        public JsonTypeInfo<global::System.DateOnly> DateOnly
        {
            get => _DateOnly ?? (_DateOnly = (JsonTypeInfo<global::System.DateOnly>)Options.GetTypeInfo(typeof(global::System.DateOnly)));
        }

        private JsonTypeInfo<global::System.DateOnly> Create_DateOnly(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateOnly>(options, out JsonTypeInfo<global::System.DateOnly> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateOnly>(options, JsonMetadataServices.DateOnlyConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::System.DateOnly?> NullableDateOnly
        {
            get => _NullableDateOnly ?? (_NullableDateOnly = (JsonTypeInfo<global::System.DateOnly?>)Options.GetTypeInfo(typeof(global::System.DateOnly?)));
        }

        private JsonTypeInfo<global::System.DateOnly?> Create_NullableDateOnly(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateOnly?>(options, out JsonTypeInfo<global::System.DateOnly?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.DateOnly>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateOnly?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            get => _DateTimeOffset ?? (_DateTimeOffset = (JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset)));
        }

        private JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, JsonMetadataServices.DateTimeOffsetConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::System.DateTimeOffset?> NullableDateTimeOffset
        {
            get => _NullableDateTimeOffset ?? (_NullableDateTimeOffset = (JsonTypeInfo<global::System.DateTimeOffset?>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset?)));
        }

        private JsonTypeInfo<global::System.DateTimeOffset?> Create_NullableDateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset?>(options, out JsonTypeInfo<global::System.DateTimeOffset?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::System.Guid> Guid
        {
            get => _Guid ?? (_Guid = (JsonTypeInfo<global::System.Guid>)Options.GetTypeInfo(typeof(global::System.Guid)));
        }

        private JsonTypeInfo<global::System.Guid> Create_Guid(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid>(options, out JsonTypeInfo<global::System.Guid> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Guid>(options, JsonMetadataServices.GuidConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::System.Guid?> NullableGuid
        {
            get => _NullableGuid ?? (_NullableGuid = (JsonTypeInfo<global::System.Guid?>)Options.GetTypeInfo(typeof(global::System.Guid?)));
        }

        private JsonTypeInfo<global::System.Guid?> Create_NullableGuid(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid?>(options, out JsonTypeInfo<global::System.Guid?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.Guid>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Guid?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<int> Int32
        {
            get => _Int32 ?? (_Int32 = (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
        }

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<long> Int64
        {
            get => _Int64 ?? (_Int64 = (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long)));
        }

        private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options, JsonMetadataServices.Int64Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<long?> NullableInt64
        {
            get => _NullableInt64 ?? (_NullableInt64 = (JsonTypeInfo<long?>)Options.GetTypeInfo(typeof(long?)));
        }

        private JsonTypeInfo<long?> Create_NullableInt64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long?>(options, out JsonTypeInfo<long?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<long>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<string> String
        {
            get => _String ?? (_String = (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string)));
        }

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;
        public ContractJsonContext() : base(null)
        {
        }

        public ContractJsonContext(JsonSerializerOptions options) : base(options)
        {
        }
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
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
    }
}
