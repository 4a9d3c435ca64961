#pragma warning disable CS0162
#pragma warning disable CS8604
#pragma warning disable CS8605
#pragma warning disable CS0219
#pragma warning disable CS8625
#pragma warning disable CS8631
#pragma warning disable CS0168
#pragma warning disable SYSLIB1100
#pragma warning disable SYSLIB1101
namespace WELBEZO.Data.Models.Runtime
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(Snapshot))]
    [JsonSerializable(typeof(MonitorUpdate))]
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    public partial class SnapshotJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<bool> _Boolean;
        private JsonTypeInfo<double> _Double;
        private JsonTypeInfo<double[]> _DoubleArray;
        private JsonTypeInfo<Car>? _Car;
        private JsonTypeInfo<CarEdge>? _CarEdge;
        private JsonTypeInfo<CarNode>? _CarNode;
        private JsonTypeInfo<Code>? _Code;
        private JsonTypeInfo<Health>? _Health;
        private JsonTypeInfo<Lock>? _Lock;
        private JsonTypeInfo<Map>? _Map;
        private JsonTypeInfo<Monitor>? _Monitor;
        private JsonTypeInfo<MonitorUpdate>? _MonitorUpdate;
        private JsonTypeInfo<Name>? _Name;
        private JsonTypeInfo<Point>? _Point;
        private JsonTypeInfo<Size>? _Size;
        private JsonTypeInfo<Snapshot>? _Snapshot;
        private JsonTypeInfo<System.Collections.Generic.IReadOnlyList<Alarm>>? _IReadOnlyListAlarm;
        private JsonTypeInfo<System.Collections.Generic.IReadOnlyList<Car>>? _IReadOnlyListCar;
        private JsonTypeInfo<System.Collections.Generic.IReadOnlyList<Map>>? _IReadOnlyListMap;
        private JsonTypeInfo<ImmutableArray<CarEdge>>? _ImmutableArrayCarEdge;
        private JsonTypeInfo<ImmutableArray<CarNode>>? _ImmutableArrayCarNode;
        private JsonTypeInfo<int>? _Int32;
        private JsonTypeInfo<long>? _Int64;
        private JsonTypeInfo<string>? _String;

        private const BindingFlags InstanceMemberBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        
        public static JsonSerializerOptions CreateOptions()
            => new JsonSerializerOptions(Default.Options)
            {
                TypeInfoResolver = JsonTypeInfoResolver.Combine(Default, new DefaultJsonTypeInfoResolver())
            };

        /// <summary>
        /// Defines source metadata for the declared type
        /// </summary>
        public JsonTypeInfo<bool> Boolean
            => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines source metadata for the declared type
        /// </summary>
        public JsonTypeInfo<double> Double
            => _Double ??= (JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));

        private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double>(options, JsonMetadataServices.DoubleConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines source metadata for the declared type
        /// </summary>
        public JsonTypeInfo<double[]> DoubleArray
            => _DoubleArray ??= (JsonTypeInfo<double[]>)Options.GetTypeInfo(typeof(double[]));

        private JsonTypeInfo<double[]> Create_DoubleArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double[]>(options, out JsonTypeInfo<double[]> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<double[]>
                {
                    SerializeHandler = DoubleArraySerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<double>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DoubleArraySerializeHandler(Utf8JsonWriter writer, double[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                writer.WriteNumberValue(value[i]);
            }
            writer.WriteEndArray();
        }

        private JsonTypeInfo<Alarm>? _Alarm;
        /// <summary>
        /// Defines source metadata for the declared type
        /// </summary>
        public JsonTypeInfo<Alarm> Alarm
            => _Alarm ??= (JsonTypeInfo<Alarm>)Options.GetTypeInfo(typeof(Alarm));

        private JsonTypeInfo<Alarm> Create_Alarm(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Alarm>(options, out JsonTypeInfo<Alarm> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<Alarm>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new Alarm(){ Type = ((string)args[0])! },
                    PropertyMetadataInitializer = _ => AlarmPropInit(options),
                    ConstructorParameterMetadataInitializer = AlarmCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(Alarm).GetConstructor(InstanceMemberBindingFlags, binder: null, Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = AlarmSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Alarm>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] AlarmPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[9];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Alarm),
                Converter = null,
                Getter = static obj => ((Alarm)obj).Key,
                Setter = static (obj, value) => ((Alarm)obj).Key = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Key",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Alarm).GetProperty("Key", InstanceMemberBindingFlags, binder: null, typeof(string), [], modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Alarm),
                Converter = null,
                Getter = static obj => ((Alarm)obj).Id,
                Setter = static (obj, value) => ((Alarm)obj).Id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Alarm).GetProperty("Id", InstanceMemberBindingFlags, binder: null, typeof(string), [], modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Alarm),
                Converter = null,
                Getter = static obj => ((Alarm)obj).Level,
                Setter = static (obj, value) => ((Alarm)obj).Level = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Level",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Alarm).GetProperty("Level", InstanceMemberBindingFlags, binder: null, typeof(string), [], modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Alarm),
                Converter = null,
                Getter = static obj => ((Alarm)obj).Type,
                Setter = static (obj, value) => ((Alarm)obj).Type = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Alarm).GetProperty("Type", InstanceMemberBindingFlags, binder: null, typeof(string), [], modifiers: null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsRequired = true;
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Alarm),
                Converter = null,
                Getter = static obj => ((Alarm)obj).Code,
                Setter = static (obj, value) => ((Alarm)obj).Code = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Alarm).GetProperty("Code", InstanceMemberBindingFlags, binder: null, typeof(string), [], modifiers: null),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);

            var info5 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Alarm),
                Converter = null,
                Getter = static obj => ((Alarm)obj).State,
                Setter = static (obj, value) => ((Alarm)obj).State = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "State",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Alarm).GetProperty("State", InstanceMemberBindingFlags, binder: null, typeof(string), [], modifiers: null),
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);

            var info6 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Alarm),
                Converter = null,
                Getter = static obj => ((Alarm)obj).Message,
                Setter = static (obj, value) => ((Alarm)obj).Message = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Alarm).GetProperty("Message", InstanceMemberBindingFlags, binder: null, typeof(string), [], modifiers: null),
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info6);

            var info7 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Alarm),
                Converter = null,
                Getter = static obj => ((Alarm)obj).Data,
                Setter = static (obj, value) => ((Alarm)obj).Data = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Data",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Alarm).GetProperty("Data", InstanceMemberBindingFlags, binder: null, typeof(string), [], modifiers: null),
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info7);

            var info8 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Alarm),
                Converter = null,
                Getter = static obj => ((Alarm)obj).CreateAtUnixMs,
                Setter = static (obj, value) => ((Alarm)obj).CreateAtUnixMs = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CreateAtUnixMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Alarm).GetProperty("CreateAtUnixMs", InstanceMemberBindingFlags, binder: null, typeof(long), [], modifiers: null),
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo<long>(options, info8);

            return properties;
        }

        private void AlarmSerializeHandler(Utf8JsonWriter writer, Alarm? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_key, value.Key);
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_level, value.Level);
            writer.WriteString(PropName_type, value.Type);
            writer.WriteString(PropName_code, value.Code);
            writer.WriteString(PropName_state, value.State);
            writer.WriteString(PropName_message, value.Message);
            writer.WriteString(PropName_data, value.Data);
            writer.WriteNumber(PropName_createAtUnixMs, value.CreateAtUnixMs);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[]? AlarmCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Type",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };
        private JsonTypeInfo<Base>? _Base;
        /// <summary>
        /// Defines source metadata for the declared type
        /// </summary>
        public JsonTypeInfo<Base> Base
            => _Base ??= (JsonTypeInfo<Base>)Options.GetTypeInfo(typeof(Base));

        private JsonTypeInfo<Base> Create_Base(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Base>(options, out JsonTypeInfo<Base> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<Base>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new Base(){ Point = ((Point)args[0])!, Size = ((Size)args[1])!, Rotate = (double)args[2], CarEdges = ((ImmutableArray<CarEdge>)args[3])!, CarNodes = ((ImmutableArray<CarNode>)args[4])! },
                    PropertyMetadataInitializer = _ => BasePropInit(options),
                    ConstructorParameterMetadataInitializer = BaseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(Base).GetConstructor(InstanceMemberBindingFlags, binder: null, Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = BaseSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Base>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS8604
#pragma warning restore CS8605
#pragma warning restore CS0219
#pragma warning restore CS8625
#pragma warning restore CS8631
#pragma warning restore CS0168
#pragma warning restore SYSLIB1100
#pragma warning restore SYSLIB1101
