#nullable enable annotations

#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
#pragma warning disable IDE0004 // Remove unnecessary cast
#pragma warning disable IDE0060 // Remove unused parameter
#pragma warning disable IDE0074 // Use compound assignment
#pragma warning disable IDE0078 // Use pattern matching
#pragma warning disable IDE0083 // Compare to type
#pragma warning disable IDE0090 // Use 'new(...)'
#pragma warning disable IDE0161 // Use file-scoped namespace

namespace ControlPlane.Core.Security
{
    using global::ControlPlane.Core.Commands;
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    internal partial class AgentMessageJsonContext : JsonSerializerContext
    {
        private static JsonPropertyInfo[] EnumerateTargetEndpointsCommandPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[5];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.EnumerateTargetEndpointsCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.EnumerateTargetEndpointsCommand)obj).TargetType,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetType",
                JsonPropertyName = null
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.EnumerateTargetEndpointsCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.EnumerateTargetEndpointsCommand)obj).Hostname,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hostname",
                JsonPropertyName = null
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.EnumerateTargetEndpointsCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.EnumerateTargetEndpointsCommand)obj).Port,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Port",
                JsonPropertyName = null
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).IdempotencyKey,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IdempotencyKey",
                JsonPropertyName = null
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<global::System.Guid?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).CorrelationId,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CorrelationId",
                JsonPropertyName = null
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void EnumerateTargetEndpointsCommandSerializeHandler(Utf8JsonWriter writer, global::ControlPlane.Core.Commands.EnumerateTargetEndpointsCommand value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_TargetType, value.TargetType);
            writer.WriteString(PropName_Hostname, value.Hostname);
            writer.WriteNumber(PropName_Port, value.Port);
            writer.WriteString(PropName_IdempotencyKey, value.IdempotencyKey);
            writer.WritePropertyName(PropName_CorrelationId);
            JsonSerializer.Serialize(writer, value.CorrelationId, NullableGuid);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] EnumerateTargetEndpointsCommandCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "TargetType",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues
            {
                Name = "Hostname",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues
            {
                Name = "Port",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = 0
            },
            new JsonParameterInfoValues
            {
                Name = "IdempotencyKey",
                ParameterType = typeof(string),
                Position = 3
            },
            new JsonParameterInfoValues
            {
                Name = "CorrelationId",
                ParameterType = typeof(global::System.Guid?),
                Position = 4
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::ControlPlane.Core.Commands.EnumerateVmsCommand> EnumerateVmsCommand
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The code for this instance has been preconfigured by the source generator.")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The code for this instance has been preconfigured by the source generator.")]
            get => _EnumerateVmsCommand ??= (JsonTypeInfo<global::ControlPlane.Core.Commands.EnumerateVmsCommand>)Options.GetTypeInfo(typeof(global::ControlPlane.Core.Commands.EnumerateVmsCommand));
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The native code for this instantiation has been generated by the source generator.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The native code for this instantiation has been generated by the source generator.")]
        private JsonTypeInfo<global::ControlPlane.Core.Commands.EnumerateVmsCommand> Create_EnumerateVmsCommand(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ControlPlane.Core.Commands.EnumerateVmsCommand>(options, out JsonTypeInfo<global::ControlPlane.Core.Commands.EnumerateVmsCommand> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ControlPlane.Core.Commands.EnumerateVmsCommand>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ControlPlane.Core.Commands.EnumerateVmsCommand((string)args[0], (string)args[1]) {IdempotencyKey = (string)args[2], CorrelationId = (global::System.Guid?)args[3]},
                    PropertyMetadataInitializer = _ => EnumerateVmsCommandPropInit(options),
                    ConstructorParameterMetadataInitializer = EnumerateVmsCommandCtorParamInit,
                    SerializeHandler = EnumerateVmsCommandSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] EnumerateVmsCommandPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.EnumerateVmsCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.EnumerateVmsCommand)obj).TypeCode,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TypeCode",
                JsonPropertyName = null
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.EnumerateVmsCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.EnumerateVmsCommand)obj).ConnectionName,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConnectionName",
                JsonPropertyName = null
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).IdempotencyKey,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IdempotencyKey",
                JsonPropertyName = null
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<global::System.Guid?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).CorrelationId,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CorrelationId",
                JsonPropertyName = null
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void EnumerateVmsCommandSerializeHandler(Utf8JsonWriter writer, global::ControlPlane.Core.Commands.EnumerateVmsCommand value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_TypeCode, value.TypeCode);
            writer.WriteString(PropName_ConnectionName, value.ConnectionName);
            writer.WriteString(PropName_IdempotencyKey, value.IdempotencyKey);
            writer.WritePropertyName(PropName_CorrelationId);
            JsonSerializer.Serialize(writer, value.CorrelationId, NullableGuid);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] EnumerateVmsCommandCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "TypeCode",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues
            {
                Name = "ConnectionName",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues
            {
                Name = "IdempotencyKey",
                ParameterType = typeof(string),
                Position = 2
            },
            new JsonParameterInfoValues
            {
                Name = "CorrelationId",
                ParameterType = typeof(global::System.Guid?),
                Position = 3
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::ControlPlane.Core.Commands.GenerateCsrCommand> GenerateCsrCommand
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The code for this instance has been preconfigured by the source generator.")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The code for this instance has been preconfigured by the source generator.")]
            get => _GenerateCsrCommand ??= (JsonTypeInfo<global::ControlPlane.Core.Commands.GenerateCsrCommand>)Options.GetTypeInfo(typeof(global::ControlPlane.Core.Commands.GenerateCsrCommand));
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The native code for this instantiation has been generated by the source generator.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The native code for this instantiation has been generated by the source generator.")]
        private JsonTypeInfo<global::ControlPlane.Core.Commands.GenerateCsrCommand> Create_GenerateCsrCommand(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ControlPlane.Core.Commands.GenerateCsrCommand>(options, out JsonTypeInfo<global::ControlPlane.Core.Commands.GenerateCsrCommand> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ControlPlane.Core.Commands.GenerateCsrCommand>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ControlPlane.Core.Commands.GenerateCsrCommand((global::System.Collections.Generic.IReadOnlyList<string>)args[0], (string)args[1]) {IdempotencyKey = (string)args[2], CorrelationId = (global::System.Guid?)args[3]},
                    PropertyMetadataInitializer = _ => GenerateCsrCommandPropInit(options),
                    ConstructorParameterMetadataInitializer = GenerateCsrCommandCtorParamInit,
                    SerializeHandler = GenerateCsrCommandSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] GenerateCsrCommandPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];

            var info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.GenerateCsrCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.GenerateCsrCommand)obj).DnsNames,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DnsNames",
                JsonPropertyName = null
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.GenerateCsrCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.GenerateCsrCommand)obj).KeyAlgorithm,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KeyAlgorithm",
                JsonPropertyName = null
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).IdempotencyKey,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IdempotencyKey",
                JsonPropertyName = null
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<global::System.Guid?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).CorrelationId,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CorrelationId",
                JsonPropertyName = null
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void GenerateCsrCommandSerializeHandler(Utf8JsonWriter writer, global::ControlPlane.Core.Commands.GenerateCsrCommand value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_DnsNames);
            IReadOnlyListStringSerializeHandler(writer, value.DnsNames);
            writer.WriteString(PropName_KeyAlgorithm, value.KeyAlgorithm);
            writer.WriteString(PropName_IdempotencyKey, value.IdempotencyKey);
            writer.WritePropertyName(PropName_CorrelationId);
            JsonSerializer.Serialize(writer, value.CorrelationId, NullableGuid);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] GenerateCsrCommandCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "DnsNames",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues
            {
                Name = "KeyAlgorithm",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues
            {
                Name = "IdempotencyKey",
                ParameterType = typeof(string),
                Position = 2
            },
            new JsonParameterInfoValues
            {
                Name = "CorrelationId",
                ParameterType = typeof(global::System.Guid?),
                Position = 3
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::ControlPlane.Core.Commands.ObservedTargetEndpoint> ObservedTargetEndpoint
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The code for this instance has been preconfigured by the source generator.")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The code for this instance has been preconfigured by the source generator.")]
            get => _ObservedTargetEndpoint ??= (JsonTypeInfo<global::ControlPlane.Core.Commands.ObservedTargetEndpoint>)Options.GetTypeInfo(typeof(global::ControlPlane.Core.Commands.ObservedTargetEndpoint));
        }
    }
}
