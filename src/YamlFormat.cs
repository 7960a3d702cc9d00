using System;
using System.Collections.Generic;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Clans
{
    /// <summary>
    /// The YAML serializer and deserializer every config file uses, built once with the added
    /// type converters. Property names are written as in the settings classes.
    /// </summary>
    internal sealed class YamlFormat
    {
        private static readonly List<IYamlTypeConverter> Converters = new List<IYamlTypeConverter>();
        private static YamlFormat shared;

        internal static YamlFormat Default => shared ??= new YamlFormat();

        internal readonly ISerializer Serializer;
        internal readonly IDeserializer Deserializer;

        private YamlFormat()
        {
            // No aliases: an object used twice is written out twice, not as an &anchor.
            var serializer = new SerializerBuilder().DisableAliases();
            // Unknown keys (e.g. from another version of the mod) are skipped.
            var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties();
            foreach (IYamlTypeConverter converter in Converters)
            {
                serializer.WithTypeConverter(converter);
                deserializer.WithTypeConverter(converter);
            }
            Serializer = serializer.Build();
            Deserializer = deserializer.Build();
        }

        // A converter added after the first use rebuilds the format on its next use.
        internal static void AddTypeConverter(IYamlTypeConverter converter)
        {
            Converters.Add(converter);
            shared = null;
        }
    }

    /// <summary>
    /// Reads enum values by name ignoring case, or by number. An unknown value is logged and read
    /// as the enum's zero value instead of failing the whole file.
    /// </summary>
    internal sealed class TolerantEnumConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type) => type.IsEnum;

        public object ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
        {
            Scalar scalar = parser.Consume<Scalar>();
            string text = scalar.Value.Trim();
            // TryParse takes names in any case, "A, B" for flags, and numbers.
            if (Enum.TryParse(type, text, true, out object value)) return value;
            Logger.LogWarning($"'{text}' (line {scalar.Start.Line}) is no {type.Name}; "
                + $"using {Enum.ToObject(type, 0)}.");
            return Enum.ToObject(type, 0);
        }

        public void WriteYaml(IEmitter emitter, object value, Type type, ObjectSerializer serializer)
        {
            emitter.Emit(new Scalar(value.ToString()));
        }
    }
}
