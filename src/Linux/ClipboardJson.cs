/*
 * Serializes and deserializes clipboard offer JSON within size and depth limits, and turns parse
 * failures into InvalidDataException. Only ClipboardFileOffer, or a dictionary handled by
 * ContentJson, may be deserialized.
 */
using System.Text;
using System.Text.Json;
using SoldeLin.Client;

namespace SoldeLin.Linux;

/// <summary>Bounded JSON for clipboard file offers.</summary>
internal sealed class ClipboardJson
{
    public int MaxJsonLength { get; set; } = 131072;
    public int RecursionLimit { get; set; } = 12;

    public string Serialize(object value)
    {
        string text = JsonSerializer.Serialize<object>(value);
        // The limit is checked on character length only after the whole string has been built.
        if (text.Length > MaxJsonLength) throw new InvalidDataException("Clipboard JSON bounds");
        return text;
    }

    public T Deserialize<T>(string text)
    {
        // Both character and UTF-8 byte counts are checked, so 131,072 Cyrillic characters, which
        // take two bytes each, fail the byte check.
        if (text == null || text.Length > MaxJsonLength || Encoding.UTF8.GetByteCount(text) > MaxJsonLength || RecursionLimit < 1 || RecursionLimit > 16)
            throw new InvalidDataException("Clipboard JSON bounds");
        if (typeof(T) == typeof(Dictionary<string, object>))
            return new ContentJson { MaxJsonLength = MaxJsonLength, RecursionLimit = RecursionLimit }.Deserialize<T>(text);
        if (typeof(T) != typeof(ClipboardFileOffer)) throw new InvalidDataException("Clipboard JSON type");
        // Depth is capped at RecursionLimit, which was checked above to lie in 1..16.
        try { return JsonSerializer.Deserialize<T>(text, new JsonSerializerOptions { MaxDepth = RecursionLimit })!; }
        catch (JsonException exception) { throw new InvalidDataException("Clipboard JSON", exception); }
    }
}
