/*
 * Reads typed values from parsed LM Studio JSON. A missing node, including a JSON null, gives
 * null. A node of the wrong kind throws LmStudioResponseFormatException carrying its JSON path and
 * a message naming the expected and actual kinds.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiTools.LmStudio;

/// <summary>
/// LM Studio JSON yanıtlarından tip denetimli okuma. Beklenen tipte olmayan
/// düğüm <see cref="LmStudioResponseFormatException"/> üretir (düğümün yoluyla);
/// eksik düğüm <see langword="null"/> döner.
/// </summary>
internal static class LmStudioJson
{
    /// <summary>
    /// Text that is the JSON literal null gives null; malformed text throws from JsonNode.Parse.
    /// </summary>
    public static JsonObject? ParseObject(string json)
        => Object(JsonNode.Parse(json));

    public static JsonObject? Object(JsonNode? node) => node switch
    {
        null => null,
        JsonObject obj => obj,
        _ => throw Mismatch(node, "nesne"),
    };

    public static JsonArray? Array(JsonNode? node) => node switch
    {
        null => null,
        JsonArray array => array,
        _ => throw Mismatch(node, "dizi"),
    };

    /// <summary>
    /// Uses the root path "$" because the empty value is not tied to one node.
    /// </summary>
    public static LmStudioResponseFormatException Empty(string what)
        => new("LM Studio yaniti beklenen bicimde degil: " + what + " bos.", "$");

    public static string? String(JsonNode? node)
        => Scalar<string>(node, "metin");

    /// <summary>
    /// The null check comes first because Scalar&lt;bool&gt; returns plain bool, so a missing node
    /// would otherwise read as false instead of null; Long and Double do the same.
    /// </summary>
    public static bool? Bool(JsonNode? node)
        => node is null ? null : Scalar<bool>(node, "bool");

    public static long? Long(JsonNode? node)
        => node is null ? null : Scalar<long>(node, "tamsayi");

    public static double? Double(JsonNode? node)
        => node is null ? null : Scalar<double>(node, "sayi");

    private static T? Scalar<T>(JsonNode? node, string expected)
    {
        if (node is null)
        {
            return default;
        }

        // No conversion between kinds: reading {"n":1.5} or {"n":"5"} with Long fails here and
        // throws with path "$.n".
        if (node is JsonValue value && value.TryGetValue<T>(out var result))
        {
            return result;
        }

        throw Mismatch(node, expected);
    }

    private static LmStudioResponseFormatException Mismatch(JsonNode node, string expected)
    {
        var path = node.GetPath();
        return new LmStudioResponseFormatException(
            $"LM Studio yaniti beklenen bicimde degil: '{path}' {expected} bekleniyordu, {Kind(node)} geldi.",
            path);
    }

    private static string Kind(JsonNode node)
    {
        // Kinds outside the mapped cases are shown by their enum name.
        var kind = node.GetValueKind();
        return kind switch
        {
            JsonValueKind.Object => "nesne",
            JsonValueKind.Array => "dizi",
            JsonValueKind.String => "metin",
            JsonValueKind.Number => "sayi",
            JsonValueKind.True or JsonValueKind.False => "bool",
            _ => kind.ToString(),
        };
    }
}
