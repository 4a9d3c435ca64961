namespace WELBEZO.Data.Models.Runtime
{
    public partial class SnapshotJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BasePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::WELBEZO.Data.Models.Runtime.Point>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELBEZO.Data.Models.Runtime.Base),
                Converter = null,
                Getter = static obj => ((global::WELBEZO.Data.Models.Runtime.Base)obj).Point,
                // Note: source generated setter only applies for init-only properties.
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Point",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELBEZO.Data.Models.Runtime.Base).GetProperty("Point", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::WELBEZO.Data.Models.Runtime.Point), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::WELBEZO.Data.Models.Runtime.Size>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELBEZO.Data.Models.Runtime.Base),
                Converter = null,
                Getter = static obj => ((global::WELBEZO.Data.Models.Runtime.Base)obj).Size,
                // Note: source generated setter only applies for init-only properties.
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Size",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELBEZO.Data.Models.Runtime.Base).GetProperty("Size", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::WELBEZO.Data.Models.Runtime.Size), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELBEZO.Data.Models.Runtime.Base),
                Converter = null,
                Getter = static obj => ((global::WELBEZO.Data.Models.Runtime.Base)obj).Rotate,
                // Note: source generated setter only applies for init-only properties.
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Rotate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELBEZO.Data.Models.Runtime.Base).GetProperty("Rotate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<global::WELBEZO.Data.Models.Runtime.CarEdge>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELBEZO.Data.Models.Runtime.Base),
                Converter = null,
                Getter = static obj => ((global::WELBEZO.Data.Models.Runtime.Base)obj).CarEdges,
                // Note: source generated setter only applies for init-only properties.
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CarEdges",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELBEZO.Data.Models.Runtime.Base).GetProperty("CarEdges", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Immutable.ImmutableArray<global::WELBEZO.Data.Models.Runtime.CarEdge>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<global::WELBEZO.Data.Models.Runtime.CarNode>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELBEZO.Data.Models.Runtime.Base),
                Converter = null,
                Getter = static obj => ((global::WELBEZO.Data.Models.Runtime.Base)obj).CarNodes,
                // Note: source generated setter only applies for init-only properties.
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CarNodes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELBEZO.Data.Models.Runtime.Base).GetProperty("CarNodes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Immutable.ImmutableArray<global::WELBEZO.Data.Models.Runtime.CarNode>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void BaseSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::WELBEZO.Data.Models.Runtime.Base? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_point);
            PointSerializeHandler(writer, value.Point);
            writer.WritePropertyName(PropName_size);
            SizeSerializeHandler(writer, value.Size);
            writer.WriteNumber(PropName_rotate, value.Rotate);
            writer.WritePropertyName(PropName_carEdges);
            ImmutableArrayCarEdgeSerializeHandler(writer, value.CarEdges);
            writer.WritePropertyName(PropName_carNodes);
            ImmutableArrayCarNodeSerializeHandler(writer, value.CarNodes);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] BaseCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Point",
                ParameterType = typeof(global::WELBEZO.Data.Models.Runtime.Point),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Size",
                ParameterType = typeof(global::WELBEZO.Data.Models.Runtime.Size),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Rotate",
                ParameterType = typeof(double),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "CarEdges",
                ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::WELBEZO.Data.Models.Runtime.CarEdge>),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "CarNodes",
                ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::WELBEZO.Data.Models.Runtime.CarNode>),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELBEZO.Data.Models.Runtime.Car> Car => _Car ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELBEZO.Data.Models.Runtime.Car>)Options.GetTypeInfo(typeof(global::WELBEZO.Data.Models.Runtime.Car));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELBEZO.Data.Models.Runtime.Car> Create_Car(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::WELBEZO.Data.Models.Runtime.Car>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELBEZO.Data.Models.Runtime.Car> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::WELBEZO.Data.Models.Runtime.Car>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::WELBEZO.Data.Models.Runtime.Car(){ Code = ((string)args[0]!), CurrNodeCode = ((string)args[1]!), Battery = ((double)args[2]!), CurrState = ((string)args[3]!), IsNormal = ((bool)args[4]!), IsOnline = ((bool)args[5]!), WaitReason = ((string)args[6]!), RecoveryState = ((string)args[7]!), Charge = ((string)args[8]!), State = ((string)args[9]!), RuntimeAtUnixMs = ((long)args[10]!), RuntimeApplyMs = ((double)args[11]!), },
                    PropertyMetadataInitializer = _ => CarPropInit(options),
                    ConstructorParameterMetadataInitializer = CarCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::WELBEZO.Data.Models.Runtime.Car).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: global::System.Array.Empty<global::System.Type>(),modifiers: null),
                    SerializeHandler = CarSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
