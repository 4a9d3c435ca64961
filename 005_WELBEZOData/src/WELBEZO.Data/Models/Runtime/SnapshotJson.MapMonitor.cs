/*
 * Describes how the types Lock, Map and Monitor are read from and written to JSON for this
 * serializer context. Each public property fetches that type's metadata through the context's
 * options once and keeps it in a backing field. Each Create_ method builds the metadata unless the
 * options supply a runtime converter for the type. Reading builds an instance through a creator
 * delegate that fills init-only properties from an argument array, whose slots follow the
 * positions in the matching CtorParamInit table. Writing goes through a SerializeHandler that
 * emits a fixed sequence of property names, and Map hands each nested value to that value type's
 * handler.
 */
#nullable disable
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace WELBEZO.Data.Models.Runtime
{
    public partial class SnapshotJson : JsonSerializerContext
    {
        /// <summary>
        /// The ??= stores the resolved metadata in _Lock on first access, so later reads return the
        /// cached instance without asking the options again.
        /// </summary>
        public JsonTypeInfo<Lock> Lock => _Lock ??= (JsonTypeInfo<Lock>)Options.GetTypeInfo(typeof(Lock));
        /// <summary>
        /// Builds the Lock metadata from the options it is given; the same shape is repeated below
        /// for Map and Monitor.
        /// </summary>
        private JsonTypeInfo<Lock> Create_Lock(JsonSerializerOptions options)
        {
            JsonTypeInfo<Lock> jsonTypeInfo;
            // A converter registered on the options at runtime takes precedence, in which case
            // none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Lock>(options, out jsonTypeInfo))
            {
                // ObjectCreator is null, so deserialization cannot use a parameterless path; every
                // read goes through the parameterized creator with its argument array.
                JsonObjectInfoValues<Lock> objectInfo = new JsonObjectInfoValues<Lock>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = delegate (object[] args)
                    {
                        // args[0] is unboxed to bool, so the slot must hold a boxed bool at
                        // position 0 as declared in LockCtorParamInit; a value of any other boxed
                        // type would throw InvalidCastException here.
                        return new Lock
                        {
                            Enable = (bool)args[0]
                        };
                    },
                    PropertyMetadataInitializer = (JsonSerializerContext _) => LockPropInit(options),
                    ConstructorParameterMetadataInitializer = LockCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(Lock).GetConstructor(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Array.Empty<Type>(), null),
                    SerializeHandler = LockSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null number handling means the type adds no override and the options' own number
                // handling applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so type info from a runtime converter is also marked as coming
            // from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes Lock's single property to the serializer, used when reading values out of an
        /// existing instance.
        /// </summary>
        private static JsonPropertyInfo[] LockPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];
            JsonPropertyInfoValues<bool> jsonPropertyInfo = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Lock),
                Converter = null,
                Getter = (object obj) => ((Lock)obj).Enable,
                Setter = delegate (object obj, bool value)
                {
                    // Enable is init-only, so the serializer cannot assign it after construction;
                    // its value only arrives through the creator's object initializer, and any
                    // attempt to use this setter fails.
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Enable",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(Lock).GetProperty("Enable", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(bool), Array.Empty<Type>(), null)
            };
            // CreatePropertyInfo combines these values with the options, which decide the final
            // JSON name because JsonPropertyName is left null.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, jsonPropertyInfo);
            return properties;
        }
        /// <summary>
        /// Writes a Lock directly to the writer without consulting the property metadata above, so
        /// renaming or adding a property requires changing this method as well.
        /// </summary>
        private void LockSerializeHandler(Utf8JsonWriter writer, Lock value)
        {
            // A null Lock is written as the JSON literal null instead of an object, which also
            // covers a null Lock nested inside a Map.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The name comes from the precomputed PropName_enable, not from the options' naming
            // policy applied at runtime.
            writer.WriteBoolean(PropName_enable, value.Enable);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Lists the creator's parameters; Position must match the index the creator reads from
        /// args.
        /// </summary>
        private static JsonParameterInfoValues[] LockCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // IsMemberInitializer marks Enable as assigned in an object initializer instead of
                // being a real constructor parameter, and IsNullable false reflects that a bool
                // cannot be null.
                Name = "Enable",
                ParameterType = typeof(bool),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };
        /// <summary>
        /// Cached in _Map after the first resolution through the options, the same way Lock is
        /// cached above.
        /// </summary>
        public JsonTypeInfo<Map> Map => _Map ??= (JsonTypeInfo<Map>)Options.GetTypeInfo(typeof(Map));
        private JsonTypeInfo<Map> Create_Map(JsonSerializerOptions options)
        {
            JsonTypeInfo<Map> jsonTypeInfo;
            // If a runtime converter for Map exists, the seven-property metadata and the fast
            // write path below are not used.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Map>(options, out jsonTypeInfo))
            {
                JsonObjectInfoValues<Map> objectInfo = new JsonObjectInfoValues<Map>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = delegate (object[] args)
                    {
                        // The seven argument slots follow MapCtorParamInit: 0 Type, 1
                        // RouteSignature, 2 HasRouteTopology, 3 Code, 4 Name, 5 Base, 6 Lock;
                        // reordering one table without the other would cast the wrong slot and
                        // fail.
                        return new Map
                        {
                            Type = (string)args[0],
                            RouteSignature = (string)args[1],
                            HasRouteTopology = (bool)args[2],
                            Code = (Code)args[3],
                            Name = (Name)args[4],
                            Base = (Base)args[5],
                            Lock = (Lock)args[6]
                        };
                    },
                    PropertyMetadataInitializer = (JsonSerializerContext _) => MapPropInit(options),
                    ConstructorParameterMetadataInitializer = MapCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(Map).GetConstructor(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Array.Empty<Type>(), null),
                    SerializeHandler = MapSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns seven property descriptors in the same order as the creator arguments, each with
        /// a getter that casts the object to Map.
        /// </summary>
        private static JsonPropertyInfo[] MapPropInit(JsonSerializerOptions options)
        {
            // The array size has to equal the number of descriptors filled in below, seven, or an
            // index would fall outside the array or a slot would stay null.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[7];
            JsonPropertyInfoValues<string> jsonPropertyInfo = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Map),
                Converter = null,
                Getter = (object obj) => ((Map)obj).Type,
                Setter = delegate (object obj, string value)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(Map).GetProperty("Type", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, jsonPropertyInfo);
            JsonPropertyInfoValues<string> jsonPropertyInfo2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Map),
                Converter = null,
                Getter = (object obj) => ((Map)obj).RouteSignature,
                Setter = delegate (object obj, string value)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RouteSignature",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(Map).GetProperty("RouteSignature", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, jsonPropertyInfo2);
            // RouteSignature is marked as never null on get or set, which the serializer enforces
            // when the options respect nullable annotations; Type at index 0 keeps the default and
            // may be null.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            JsonPropertyInfoValues<bool> jsonPropertyInfo3 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Map),
                Converter = null,
                Getter = (object obj) => ((Map)obj).HasRouteTopology,
                Setter = delegate (object obj, bool value)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasRouteTopology",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(Map).GetProperty("HasRouteTopology", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(bool), Array.Empty<Type>(), null)
            };
            // HasRouteTopology is a bool, so no nullability flags are set for index 2.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, jsonPropertyInfo3);
            JsonPropertyInfoValues<Code> jsonPropertyInfo4 = new JsonPropertyInfoValues<Code>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Map),
                Converter = null,
                Getter = (object obj) => ((Map)obj).Code,
                Setter = delegate (object obj, Code value)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(Map).GetProperty("Code", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(Code), Array.Empty<Type>(), null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, jsonPropertyInfo4);
            // Code, Name, Base and Lock (indices 3 to 6) are all marked non-nullable in the same
            // way as RouteSignature.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            JsonPropertyInfoValues<Name> jsonPropertyInfo5 = new JsonPropertyInfoValues<Name>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Map),
                Converter = null,
                Getter = (object obj) => ((Map)obj).Name,
                Setter = delegate (object obj, Name value)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(Map).GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(Name), Array.Empty<Type>(), null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, jsonPropertyInfo5);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            JsonPropertyInfoValues<Base> jsonPropertyInfo6 = new JsonPropertyInfoValues<Base>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Map),
                Converter = null,
                Getter = (object obj) => ((Map)obj).Base,
                Setter = delegate (object obj, Base value)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Base",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(Map).GetProperty("Base", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(Base), Array.Empty<Type>(), null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, jsonPropertyInfo6);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;
            JsonPropertyInfoValues<Lock> jsonPropertyInfo7 = new JsonPropertyInfoValues<Lock>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Map),
                Converter = null,
                Getter = (object obj) => ((Map)obj).Lock,
                Setter = delegate (object obj, Lock value)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Lock",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(Map).GetProperty("Lock", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(Lock), Array.Empty<Type>(), null)
            };
            // Lock reuses the Lock type defined above, so its nested metadata is the Lock type
            // info of this same context.
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, jsonPropertyInfo7);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;
            return properties;
        }
        /// <summary>
        /// Writes a Map as one object in a fixed order: three scalar fields, then four nested
        /// objects, each handed to its own type's handler.
        /// </summary>
        private void MapSerializeHandler(Utf8JsonWriter writer, Map value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // If Type is null, WriteString emits the JSON null literal for this property,
            // consistent with Type being the only nullable reference member.
            writer.WriteString(PropName_type, value.Type);
            writer.WriteString(PropName_routeSignature, value.RouteSignature);
            // HasRouteTopology is written as a JSON true or false.
            writer.WriteBoolean(PropName_hasRouteTopology, value.HasRouteTopology);
            // The property name is written first so that the nested handler can write the value
            // right after it as a full object or null.
            writer.WritePropertyName(PropName_code);
            CodeSerializeHandler(writer, value.Code);
            writer.WritePropertyName(PropName_name);
            NameSerializeHandler(writer, value.Name);
            writer.WritePropertyName(PropName_base);
            BaseSerializeHandler(writer, value.Base);
            writer.WritePropertyName(PropName_lock);
            // LockSerializeHandler writes null when Map.Lock is null, so a Map whose Lock is null
            // still produces a valid lock property with a null value.
            LockSerializeHandler(writer, value.Lock);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Type is the only parameter with IsNullable true; the other six are declared
        /// non-nullable, matching the property flags set in MapPropInit.
        /// </summary>
        private static JsonParameterInfoValues[] MapCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Name matches the property name, and that is how deserialized values are bound to
                // this creator slot.
                Name = "Type",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "RouteSignature",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "HasRouteTopology",
                ParameterType = typeof(bool),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Code",
                ParameterType = typeof(Code),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(Name),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Base",
                ParameterType = typeof(Base),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Lock",
                ParameterType = typeof(Lock),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };
        /// <summary>
        /// Cached in _Monitor after the first resolution through the options.
        /// </summary>
        public JsonTypeInfo<Monitor> Monitor => _Monitor ??= (JsonTypeInfo<Monitor>)Options.GetTypeInfo(typeof(Monitor));
        private JsonTypeInfo<Monitor> Create_Monitor(JsonSerializerOptions options)
        {
            JsonTypeInfo<Monitor> jsonTypeInfo;
            // Without a runtime converter for Monitor, the metadata is built from the 28-slot
            // creator below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Monitor>(options, out jsonTypeInfo))
            {
                JsonObjectInfoValues<Monitor> objectInfo = new JsonObjectInfoValues<Monitor>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = delegate (object[] args)
                    {
                        // Each cast unboxes exactly, so a slot's boxed type must match its
                        // parameter type. For example, args[3] must be a boxed long for
                        // DroppedFrames; a boxed int there throws, because unboxing does not
                        // widen. Slots 0 to 27 are read in order, ending with the five string
                        // fields, which take null as is.
                        return new Monitor
                        {
                            SubscriberCount = (int)args[0],
                            PushQueueCapacity = (int)args[1],
                            QueuedFrames = (int)args[2],
                            DroppedFrames = (long)args[3],
                            SentFrames = (long)args[4],
                            SendFailedFrames = (long)args[5],
                            AlarmHoldMilliseconds = (int)args[6],
                            DatabaseIntervalMilliseconds = (int)args[7],
                            MemoryIntervalMilliseconds = (int)args[8],
                            MemoryProbeIntervalMilliseconds = (int)args[9],
                            LogHeartbeatIntervalMilliseconds = (int)args[10],
                            HasFreshHealth = (bool)args[11],
                            HealthAgeMs = (long)args[12],
                            RemoteSuccessCount = (long)args[13],
                            RemoteTimeoutCount = (long)args[14],
                            RemoteRejectCount = (long)args[15],
                            RemoteFailureCount = (long)args[16],
                            RemoteSaturationRejectCount = (long)args[17],
                            RemoteSubmittedCount = (long)args[18],
                            RemoteCoalescedCount = (long)args[19],
                            RemoteBatchSubmittedCount = (long)args[20],
                            RemoteInflightCount = (int)args[21],
                            RemoteMaxConcurrentRequests = (int)args[22],
                            RemoteLastSuccessOperation = (string)args[23],
                            RemoteLastSuccessAt = (string)args[24],
                            RemoteLastFailureOperation = (string)args[25],
                            RemoteLastFailureAt = (string)args[26],
                            RemoteLastFailureMessage = (string)args[27]
                        };
                    },
                    PropertyMetadataInitializer = (JsonSerializerContext _) => MonitorPropInit(options),
                    ConstructorParameterMetadataInitializer = MonitorCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(Monitor).GetConstructor(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Array.Empty<Type>(), null),
                    SerializeHandler = MonitorSerializeHandler
                };
                // The resulting metadata combines the creator with MonitorPropInit,
                // MonitorCtorParamInit and MonitorSerializeHandler, which the object info above
                // refers to by name.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As with Lock and Map, both the converter branch and the built metadata are tagged
            // with this context before being returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
