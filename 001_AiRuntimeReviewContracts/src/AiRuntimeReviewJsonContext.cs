/*
 * Supplies System.Text.Json metadata for RuntimeCaptureRequest inside this serializer context, so
 * requests can be read and written without reflection-driven discovery of members.
 * Create_RuntimeCaptureRequest either reuses a converter registered in the options or builds
 * object metadata from three parts: the property table from RuntimeCaptureRequestPropInit, the
 * parameter table from RuntimeCaptureRequestCtorParamInit, and the direct writer
 * RuntimeCaptureRequestSerializeHandler. Reading creates the object in one step from an argument
 * array, because every property setter in the metadata throws. The eleven members appear in the
 * same order everywhere: argument index, parameter Position, property array slot and write order,
 * so a change to one list must be copied to the others. A cached accessor for RuntimeCaptureResult
 * metadata closes the class.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AiRuntimeReview.Contracts
{
    public sealed partial class AiRuntimeReviewJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Builds the JsonTypeInfo for RuntimeCaptureRequest against the given options. A converter
        /// registered in the options takes precedence over the member metadata built here. Either
        /// way, the result is stamped with this context as its originating resolver before it is
        /// returned.
        /// </summary>
        private JsonTypeInfo<RuntimeCaptureRequest> Create_RuntimeCaptureRequest(JsonSerializerOptions options)
        {
            // When the options hold a converter that handles RuntimeCaptureRequest, this call
            // produces type info around that converter and the whole metadata block below is
            // skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<RuntimeCaptureRequest>(options, out JsonTypeInfo<RuntimeCaptureRequest> jsonTypeInfo))
            {
                // Receives constructor arguments indexed by the Position values in
                // RuntimeCaptureRequestCtorParamInit. For example, args[3] is cast to RuntimeRect
                // because Region has Position 3. If a position and a cast disagree, the unboxing
                // cast throws InvalidCastException, or a reference value lands on the wrong
                // property.
                Func<object[], RuntimeCaptureRequest> objectConstructorTypeInitializer = (object[] args) => new RuntimeCaptureRequest
                {
                    ProtocolVersion = (string)args[0],
                    Mode = (string)args[1],
                    Keys = (string[])args[2],
                    Region = (RuntimeRect)args[3],
                    IncludeLayout = (bool)args[4],
                    IncludeArtifacts = (bool)args[5],
                    IncludeAnnotatedImage = (bool)args[6],
                    Tag = (string)args[7],
                    SettleFrames = (int?)args[8],
                    SettleMilliseconds = (int?)args[9],
                    Options = (JsonObject)args[10]
                };
                // ObjectCreator is null, so there is no parameterless creation path and instances
                // come only from the parameterized creator above. The attribute provider factory
                // looks up a parameterless instance constructor by reflection only to read
                // attributes from it.
                JsonObjectInfoValues<RuntimeCaptureRequest> jsonObjectInfoValues = new JsonObjectInfoValues<RuntimeCaptureRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = objectConstructorTypeInitializer,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => RuntimeCaptureRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = RuntimeCaptureRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Array.Empty<Type>(), null)),
                    SerializeHandler = RuntimeCaptureRequestSerializeHandler
                };
                // Combines the options with the values above into the object's metadata. The
                // property and parameter initializers are passed as delegates, so the arrays are
                // built when the library first needs them, not at this point.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, jsonObjectInfoValues);
                // No number-handling override is set at the type level; each property also leaves
                // NumberHandling null.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so type info that wraps a converter is also tied to this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds one JsonPropertyInfo per member, eleven in all. Each slot matches the Position of
        /// the same member in the parameter table. Each entry maps the CLR property name to a
        /// camelCase JSON name, for example "IncludeAnnotatedImage" to "includeAnnotatedImage". It
        /// reads the value through a typed getter cast from object.
        /// </summary>
        private static JsonPropertyInfo[] RuntimeCaptureRequestPropInit(JsonSerializerOptions options)
        {
            // The length must equal the number of entries filled below and the length of the
            // parameter table; a slot left empty would stay null in the array.
            JsonPropertyInfo[] array = new JsonPropertyInfo[11];
            JsonPropertyInfoValues<string> jsonPropertyInfoValues = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RuntimeCaptureRequest),
                Converter = null,
                Getter = (object obj) => ((RuntimeCaptureRequest)obj).ProtocolVersion,
                Setter = delegate(object _, string _)
                {
                    // The property is init-only, so the metadata cannot assign it after creation;
                    // values reach the object only through the initializer delegate during
                    // creation. Any attempt to populate the member afterwards ends here with an
                    // exception.
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ProtocolVersion",
                JsonPropertyName = "protocolVersion",
                AttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetProperty("ProtocolVersion", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(string), Array.Empty<Type>(), null))
            };
            // Converter is null, so the string converter is taken from the options at the time the
            // metadata is built.
            array[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues);
            JsonPropertyInfoValues<string> jsonPropertyInfoValues2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RuntimeCaptureRequest),
                Converter = null,
                Getter = (object obj) => ((RuntimeCaptureRequest)obj).Mode,
                Setter = delegate(object _, string _)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mode",
                JsonPropertyName = "mode",
                AttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetProperty("Mode", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(string), Array.Empty<Type>(), null))
            };
            // Mode is the only property whose getter and setter are flagged non-nullable, and its
            // parameter entry also has IsNullable false. The library acts on these flags only when
            // the options ask it to respect nullable annotations.
            array[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues2);
            array[1].IsGetNullable = false;
            array[1].IsSetNullable = false;
            JsonPropertyInfoValues<string[]> jsonPropertyInfoValues3 = new JsonPropertyInfoValues<string[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RuntimeCaptureRequest),
                Converter = null,
                Getter = (object obj) => ((RuntimeCaptureRequest)obj).Keys,
                Setter = delegate(object _, string[] _)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Keys",
                JsonPropertyName = "keys",
                AttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetProperty("Keys", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(string[]), Array.Empty<Type>(), null))
            };
            // Keys is an array of strings. On the direct-write path it is written by
            // StringArraySerializeHandler rather than through this property info.
            array[2] = JsonMetadataServices.CreatePropertyInfo<string[]>(options, jsonPropertyInfoValues3);
            JsonPropertyInfoValues<RuntimeRect> jsonPropertyInfoValues4 = new JsonPropertyInfoValues<RuntimeRect>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RuntimeCaptureRequest),
                Converter = null,
                Getter = (object obj) => ((RuntimeCaptureRequest)obj).Region,
                Setter = delegate(object _, RuntimeRect _)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Region",
                JsonPropertyName = "region",
                AttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetProperty("Region", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(RuntimeRect), Array.Empty<Type>(), null))
            };
            // Region is a RuntimeRect. On the direct-write path it goes through
            // RuntimeRectSerializeHandler.
            array[3] = JsonMetadataServices.CreatePropertyInfo<RuntimeRect>(options, jsonPropertyInfoValues4);
            JsonPropertyInfoValues<bool> jsonPropertyInfoValues5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RuntimeCaptureRequest),
                Converter = null,
                Getter = (object obj) => ((RuntimeCaptureRequest)obj).IncludeLayout,
                Setter = delegate(object _, bool _)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IncludeLayout",
                JsonPropertyName = "includeLayout",
                AttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetProperty("IncludeLayout", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(bool), Array.Empty<Type>(), null))
            };
            // The three boolean flags start here. Being value types, they have no null state, and
            // the direct writer emits them unconditionally.
            array[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, jsonPropertyInfoValues5);
            JsonPropertyInfoValues<bool> jsonPropertyInfoValues6 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RuntimeCaptureRequest),
                Converter = null,
                Getter = (object obj) => ((RuntimeCaptureRequest)obj).IncludeArtifacts,
                Setter = delegate(object _, bool _)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IncludeArtifacts",
                JsonPropertyName = "includeArtifacts",
                AttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetProperty("IncludeArtifacts", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(bool), Array.Empty<Type>(), null))
            };
            array[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, jsonPropertyInfoValues6);
            JsonPropertyInfoValues<bool> jsonPropertyInfoValues7 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RuntimeCaptureRequest),
                Converter = null,
                Getter = (object obj) => ((RuntimeCaptureRequest)obj).IncludeAnnotatedImage,
                Setter = delegate(object _, bool _)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IncludeAnnotatedImage",
                JsonPropertyName = "includeAnnotatedImage",
                AttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetProperty("IncludeAnnotatedImage", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(bool), Array.Empty<Type>(), null))
            };
            array[6] = JsonMetadataServices.CreatePropertyInfo<bool>(options, jsonPropertyInfoValues7);
            JsonPropertyInfoValues<string> jsonPropertyInfoValues8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RuntimeCaptureRequest),
                Converter = null,
                Getter = (object obj) => ((RuntimeCaptureRequest)obj).Tag,
                Setter = delegate(object _, string _)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tag",
                JsonPropertyName = "tag",
                AttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetProperty("Tag", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(string), Array.Empty<Type>(), null))
            };
            // Tag is an optional string, and the direct writer omits it when it is null.
            array[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues8);
            JsonPropertyInfoValues<int?> jsonPropertyInfoValues9 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RuntimeCaptureRequest),
                Converter = null,
                Getter = (object obj) => ((RuntimeCaptureRequest)obj).SettleFrames,
                Setter = delegate(object _, int? _)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SettleFrames",
                JsonPropertyName = "settleFrames",
                AttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetProperty("SettleFrames", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(int?), Array.Empty<Type>(), null))
            };
            // SettleFrames is a nullable int; a missing value means the property is left out on
            // write rather than written as zero.
            array[8] = JsonMetadataServices.CreatePropertyInfo<int?>(options, jsonPropertyInfoValues9);
            JsonPropertyInfoValues<int?> jsonPropertyInfoValues10 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RuntimeCaptureRequest),
                Converter = null,
                Getter = (object obj) => ((RuntimeCaptureRequest)obj).SettleMilliseconds,
                Setter = delegate(object _, int? _)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SettleMilliseconds",
                JsonPropertyName = "settleMilliseconds",
                AttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetProperty("SettleMilliseconds", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(int?), Array.Empty<Type>(), null))
            };
            // SettleMilliseconds follows the same nullable-int rules as SettleFrames.
            array[9] = JsonMetadataServices.CreatePropertyInfo<int?>(options, jsonPropertyInfoValues10);
            JsonPropertyInfoValues<JsonObject> jsonPropertyInfoValues11 = new JsonPropertyInfoValues<JsonObject>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(RuntimeCaptureRequest),
                Converter = null,
                Getter = (object obj) => ((RuntimeCaptureRequest)obj).Options,
                Setter = delegate(object _, JsonObject _)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Options",
                JsonPropertyName = "options",
                AttributeProviderFactory = (() => typeof(RuntimeCaptureRequest).GetProperty("Options", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(JsonObject), Array.Empty<Type>(), null))
            };
            // Options holds an arbitrary JSON object, so any nested structure is kept as a node
            // tree rather than bound to typed members.
            array[10] = JsonMetadataServices.CreatePropertyInfo<JsonObject>(options, jsonPropertyInfoValues11);
            return array;
        }

        /// <summary>
        /// Writes a request straight to the writer in the same member order as the property table,
        /// using the PropName_ fields for the camelCase names. Reference members that are null and
        /// nullable ints without a value are left out entirely, never written as JSON null. The
        /// three booleans are always written. Example: a request with Mode "x", IncludeLayout true
        /// and everything else default produces
        /// {"mode":"x","includeLayout":true,"includeArtifacts":false,"includeAnnotatedImage":false}.
        /// </summary>
        private void RuntimeCaptureRequestSerializeHandler(Utf8JsonWriter writer, RuntimeCaptureRequest value)
        {
            // A null request becomes a JSON null literal instead of an empty object, and nothing
            // else is written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string protocolVersion = value.ProtocolVersion;
            if (protocolVersion != null)
            {
                // WriteString writes the name and the value together, so no separate property-name
                // call is needed for strings.
                writer.WriteString(PropName_protocolVersion, protocolVersion);
            }

            string mode = value.Mode;
            if (mode != null)
            {
                writer.WriteString(PropName_mode, mode);
            }

            string[] keys = value.Keys;
            if (keys != null)
            {
                // The name is written first because StringArraySerializeHandler writes only the
                // array value.
                writer.WritePropertyName(PropName_keys);
                StringArraySerializeHandler(writer, keys);
            }

            RuntimeRect region = value.Region;
            if (region != null)
            {
                // Same pattern as Keys: RuntimeRectSerializeHandler writes only the value, so the
                // name must come first.
                writer.WritePropertyName(PropName_region);
                RuntimeRectSerializeHandler(writer, region);
            }

            // There is no presence check here, so false is still written for each of the three
            // flags.
            writer.WriteBoolean(PropName_includeLayout, value.IncludeLayout);
            writer.WriteBoolean(PropName_includeArtifacts, value.IncludeArtifacts);
            writer.WriteBoolean(PropName_includeAnnotatedImage, value.IncludeAnnotatedImage);
            string tag = value.Tag;
            if (tag != null)
            {
                writer.WriteString(PropName_tag, tag);
            }

            int? settleFrames = value.SettleFrames;
            if (settleFrames.HasValue)
            {
                writer.WritePropertyName(PropName_settleFrames);
                // This passes the NullableInt32 type info from this context. Because HasValue was
                // checked, it always writes a number here.
                JsonSerializer.Serialize(writer, settleFrames, NullableInt32);
            }

            int? settleMilliseconds = value.SettleMilliseconds;
            if (settleMilliseconds.HasValue)
            {
                writer.WritePropertyName(PropName_settleMilliseconds);
                JsonSerializer.Serialize(writer, settleMilliseconds, NullableInt32);
            }

            JsonObject options = value.Options;
            if (options != null)
            {
                writer.WritePropertyName(PropName_options);
                // This uses the JsonObject type info property of this context, so the node tree is
                // written as a nested object under "options".
                JsonSerializer.Serialize(writer, options, JsonObject);
            }

            // Closes the object opened by WriteStartObject. Every path after the null check
            // reaches this call, so the object is always balanced.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the eleven values that the creator delegate receives. Position is the index
        /// into its argument array. IsMemberInitializer true marks each entry as an init property
        /// set in the object initializer rather than a true constructor parameter. IsNullable is
        /// false for Mode and the three booleans and true for the rest.
        /// </summary>
        private static JsonParameterInfoValues[] RuntimeCaptureRequestCtorParamInit()
        {
            return new JsonParameterInfoValues[11]
            {
                new JsonParameterInfoValues
                {
                    // Name matches the CLR property name, which is how each parameter is paired
                    // with its JsonPropertyInfo entry built in RuntimeCaptureRequestPropInit.
                    Name = "ProtocolVersion",
                    ParameterType = typeof(string),
                    Position = 0,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "Mode",
                    ParameterType = typeof(string),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "Keys",
                    ParameterType = typeof(string[]),
                    Position = 2,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "Region",
                    ParameterType = typeof(RuntimeRect),
                    Position = 3,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "IncludeLayout",
                    ParameterType = typeof(bool),
                    Position = 4,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "IncludeArtifacts",
                    ParameterType = typeof(bool),
                    Position = 5,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "IncludeAnnotatedImage",
                    ParameterType = typeof(bool),
                    Position = 6,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "Tag",
                    ParameterType = typeof(string),
                    Position = 7,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "SettleFrames",
                    ParameterType = typeof(int?),
                    Position = 8,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "SettleMilliseconds",
                    ParameterType = typeof(int?),
                    Position = 9,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "Options",
                    ParameterType = typeof(JsonObject),
                    Position = 10,
                    IsNullable = true,
                    IsMemberInitializer = true
                }
            };
        }

        /// <summary>
        /// Lazily caches the RuntimeCaptureResult type info. The first read resolves it through
        /// Options.GetTypeInfo and stores it in _RuntimeCaptureResult. Later reads return the
        /// stored instance without resolving it again.
        /// </summary>
        public JsonTypeInfo<RuntimeCaptureResult> RuntimeCaptureResult => _RuntimeCaptureResult ?? (_RuntimeCaptureResult = (JsonTypeInfo<RuntimeCaptureResult>)Options.GetTypeInfo(typeof(RuntimeCaptureResult)));
    }
}
