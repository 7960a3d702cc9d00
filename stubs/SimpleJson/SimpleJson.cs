// Stand-in for SimpleJson (the JSON reader Epic Loot ships; it is not on these machines): only what Clans calls.
// DeserializeObject reads JSON into plain objects: an object is a Dictionary<string, object>, an array a
// List<object>, a whole number a long, any other number a double, then string, bool or null. Malformed text
// throws.
using System.Collections.Generic;
using System.Text.Json;

namespace SimpleJson
{
    public static class SimpleJson
    {
        public static object DeserializeObject(string json)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return Read(document.RootElement);
        }

        private static object Read(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var values = new Dictionary<string, object>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        values[property.Name] = Read(property.Value);
                    }
                    return values;
                case JsonValueKind.Array:
                    var items = new List<object>();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        items.Add(Read(item));
                    }
                    return items;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    return element.TryGetInt64(out long whole) ? (object)whole : element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
