using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Clans;

/// <summary>
/// Writes the API's JSON in one pass: Object/Array open a container, End closes the innermost one,
/// and commas are placed as values are added.
/// </summary>
internal sealed class JsonOut
{
    private static readonly JsonSerializerOptions Strings = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly StringBuilder text = new();
    // One entry per open container: its closing bracket, and whether it holds a value yet.
    private readonly Stack<char> closers = new();
    private readonly Stack<bool> filled = new();

    internal JsonOut Object() => Open('{', '}');
    internal JsonOut Array() => Open('[', ']');
    internal JsonOut Array(string name) => Name(name).Open('[', ']', false);

    internal JsonOut Field(string name, string value) => Name(name).Raw(Quote(value));
    internal JsonOut Field(string name, long value) => Name(name).Raw(value.ToString(CultureInfo.InvariantCulture));
    internal JsonOut Field(string name, bool value) => Name(name).Raw(value ? "true" : "false");

    internal JsonOut Value(string value) => Comma().Raw(Quote(value));
    internal JsonOut Value(long value) => Comma().Raw(value.ToString(CultureInfo.InvariantCulture));

    internal JsonOut End()
    {
        if (closers.Count == 0) return this;
        filled.Pop();
        return Raw(closers.Pop().ToString());
    }

    public override string ToString() => text.ToString();

    /// <summary>
    /// Reads a JSON object of item prefab to amount, e.g. {"Wood": 20}. Null when the text is no
    /// such object or an amount is not a whole number above zero.
    /// </summary>
    internal static Dictionary<string, int> ParseItems(string json)
    {
        Dictionary<string, int> items;
        try { items = JsonSerializer.Deserialize<Dictionary<string, int>>(json ?? ""); }
        catch (JsonException) { return null; }
        if (items == null) return null;
        foreach (var item in items)
            if (string.IsNullOrEmpty(item.Key) || item.Value <= 0) return null;
        return items;
    }

    private JsonOut Open(char bracket, char closer, bool comma = true)
    {
        if (comma) Comma();
        text.Append(bracket);
        closers.Push(closer);
        filled.Push(false);
        return this;
    }

    private JsonOut Name(string name) => Comma().Raw(Quote(name) + ":");

    private JsonOut Comma()
    {
        if (filled.Count == 0) return this;
        if (filled.Pop()) text.Append(',');
        filled.Push(true);
        return this;
    }

    private JsonOut Raw(string value)
    {
        text.Append(value);
        return this;
    }

    private static string Quote(string value) => JsonSerializer.Serialize(value ?? "", Strings);
}
