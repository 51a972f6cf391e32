#pragma warning disable
namespace ControlPlane.Core.Security
{
    using global::System;
    using global::System.Buffers;
    using global::System.Buffers.Text;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Numerics;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.Intrinsics;
    using global::System.Text;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Generated default JSON serializer implementation.
    /// </summary>
    /// <remarks>
    /// Provides a default instance that is eligible for fast-path serialization behavior using source generation.
    /// </remarks>
    internal partial class AgentMessageJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.TargetBinding> Create_TargetBinding(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered at run time for TargetBinding in the options takes
            // precedence, and then none of the generated metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ControlPlane.Core.Contracts.Models.TargetBinding>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.TargetBinding> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ControlPlane.Core.Contracts.Models.TargetBinding> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ControlPlane.Core.Contracts.Models.TargetBinding((string)args[0], (string)args[1], (string)args[2], (string)args[3], (int)args[4]),
                    PropertyMetadataInitializer = _ => TargetBindingPropInit(options),
                    ConstructorParameterMetadataInitializer = TargetBindingCtorParamInit,
                    SerializeHandler = TargetBindingSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ControlPlane.Core.Contracts.Models.TargetBinding>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            // Set on both paths, including the custom-converter one, so the type info always
            // reports this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TargetBindingPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Five slots, one per property, filled in the same order as the constructor
            // parameters.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Contracts.Models.TargetBinding),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Contracts.Models.TargetBinding)obj).AgentId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "AgentId",
                JsonPropertyName = null
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Contracts.Models.TargetBinding),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Contracts.Models.TargetBinding)obj).TargetType,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "TargetType",
                JsonPropertyName = null
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Contracts.Models.TargetBinding),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Contracts.Models.TargetBinding)obj).SiteName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "SiteName",
                JsonPropertyName = null
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Contracts.Models.TargetBinding),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Contracts.Models.TargetBinding)obj).Hostname,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Hostname",
                JsonPropertyName = null
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Contracts.Models.TargetBinding),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Contracts.Models.TargetBinding)obj).Port,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Port",
                JsonPropertyName = null
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info4);

            return properties;
        }

        private void TargetBindingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ControlPlane.Core.Contracts.Models.TargetBinding? value)
        {
            // A null binding is written as a JSON null literal rather than an empty object, so
            // readers must accept null where a binding is expected.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // This fast path writes properties in a fixed order with the default names; it does
            // not consult JsonPropertyName or ignore conditions, so changing those options on the
            // model also requires regenerating this handler.
            writer.WriteString(PropName_AgentId, value.AgentId);
            writer.WriteString(PropName_TargetType, value.TargetType);
            writer.WriteString(PropName_SiteName, value.SiteName);
            writer.WriteString(PropName_Hostname, value.Hostname);
            // Port is written as a JSON number, never a quoted string, since NumberHandling is
            // left at its default for both the type and the property.
            writer.WriteNumber(PropName_Port, value.Port);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Order here must match the argument order of the TargetBinding constructor and the args
        /// indices in ObjectWithParameterizedConstructorCreator; Position is the index into args,
        /// so swapping two entries hands a value to the wrong parameter, and for same-typed strings
        /// like SiteName and Hostname nothing fails at run time.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TargetBindingCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "AgentId",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(global::System.String)
            },
            new()
            {
                Name = "TargetType",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default(global::System.String)
            },
            new()
            {
                Name = "SiteName",
                ParameterType = typeof(global::System.String),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(global::System.String)
            },
            new()
            {
                Name = "Hostname",
                ParameterType = typeof(global::System.String),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default(global::System.String)
            },
            new()
            {
                Name = "Port",
                ParameterType = typeof(global::System.Int32),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = (global::System.Int32)0
            }
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Security.AgentCredentialEnvelope> AgentCredentialEnvelope =>
            _AgentCredentialEnvelope ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Security.AgentCredentialEnvelope>)Options.GetTypeInfo(typeof(global::ControlPlane.Core.Security.AgentCredentialEnvelope));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Security.AgentCredentialEnvelope> Create_AgentCredentialEnvelope(global::System.Text.Json.JsonSerializerOptions options)
        {
            // As for TargetBinding, a runtime custom converter for the envelope replaces all
            // generated metadata here.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ControlPlane.Core.Security.AgentCredentialEnvelope>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Security.AgentCredentialEnvelope> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ControlPlane.Core.Security.AgentCredentialEnvelope> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ControlPlane.Core.Security.AgentCredentialEnvelope((string)args[0], (string)args[1], (string)args[2], (global::System.Guid)args[3], (global::System.Guid)args[4], (global::System.Guid)args[5], (string)args[6], (string)args[7], (string)args[8], (long)args[9], (long)args[10], (string)args[11], (string)args[12], (string)args[13], (string)args[14]),
                    PropertyMetadataInitializer = _ => AgentCredentialEnvelopePropInit(options),
                    ConstructorParameterMetadataInitializer = AgentCredentialEnvelopeCtorParamInit,
                    SerializeHandler = AgentCredentialEnvelopeSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ControlPlane.Core.Security.AgentCredentialEnvelope>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore
