/*
 * Finds the single JSON config file under a per-user settings folder whose relative path matches a
 * model key, and turns it into a snapshot. Locate picks the root and lists every .json file
 * beneath it. It keeps the files that Matches accepts, and it reports Missing, Ambiguous or
 * Unreadable unless exactly one file is left. Parse then flattens the "fields" arrays of the
 * "load" and "operation" blocks into case-insensitive dictionaries and reads typed values through
 * Unwrap. It keeps untyped operation fields as short strings and adds a lowercase SHA-256 hex of
 * the raw JSON text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AiTools.LmStudio;

public static class LoadConfigProbe
{
    /// <summary>
    /// Uses backslash separators and is appended to the user profile path.
    /// </summary>
    private const string ConfigRootRelative = @".lmstudio\.internal\user-concrete-model-default-config";

    /// <summary>
    /// Returns null when the profile path is empty or the folder is absent, so Locate reports
    /// Unreadable instead of scanning a path that does not exist.
    /// </summary>
    public static string? DefaultRoot
    {
        get
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(profile)) return null;
            var path = Path.Combine(profile, ConfigRootRelative);
            return Directory.Exists(path) ? path : null;
        }
    }

    /// <summary>
    /// An explicit root overrides DefaultRoot. IO and access errors while listing or reading become
    /// Unreadable with the exception message, and malformed JSON is handled inside Parse.
    /// </summary>
    public static LoadConfigSnapshot Locate(string modelKey, string? root = null)
    {
        root ??= DefaultRoot;
        if (root == null || !Directory.Exists(root)) return LoadConfigSnapshot.Unresolved(LoadConfigState.Unreadable, "config koku bulunamadi");

        string[] all;
        try
        {
            all = Directory.GetFiles(root, "*.json", SearchOption.AllDirectories);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return LoadConfigSnapshot.Unresolved(LoadConfigState.Unreadable, e.Message);
        }

        // Every file is tested, and two or more hits are never resolved by choosing one. They are
        // reported as Ambiguous, with their relative paths joined by " | ".
        var matches = all.Where(f => Matches(root, f, modelKey)).ToList();
        if (matches.Count == 0) return LoadConfigSnapshot.Unresolved(LoadConfigState.Missing);
        if (matches.Count > 1) return LoadConfigSnapshot.Unresolved(LoadConfigState.Ambiguous,
            string.Join(" | ", matches.Select(m => Path.GetRelativePath(root, m))));

        try
        {
            return Parse(File.ReadAllText(matches[0]), Path.GetRelativePath(root, matches[0]));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return LoadConfigSnapshot.Unresolved(LoadConfigState.Unreadable, e.Message);
        }
    }

    /// <summary>
    /// Example: key "pub/model@Q4_K_M" and file "pub/model-GGUF/model-Q4_K_M.gguf.json" give rel
    /// "pub/model-GGUF/model-Q4_K_M", key "pub/model" and quant "Q4_K_M". The publishers agree, and
    /// the segment above the leaf equals "model-GGUF". The leaf contains the quant, so the file
    /// matches.
    /// </summary>
    private static bool Matches(string root, string file, string modelKey)
    {
        var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
        if (rel.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) rel = rel[..^5];
        if (rel.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)) rel = rel[..^5];

        var key = modelKey.Replace('\\', '/');
        string? quant = null;
        var at = key.LastIndexOf('@');
        if (at >= 0) { quant = key[(at + 1)..]; key = key[..at]; }

        // (1)
        if (quant == null && rel.Equals(key, StringComparison.OrdinalIgnoreCase)) return true;

        // (2) 'publisher/' öneki hem key'de hem rel'de gerektirse (aksi soneklik yalandan geçebilir)
        var slash = key.IndexOf('/');
        // A key without a slash skips the publisher check entirely.
        if (slash >= 0)
        {
            var publisher = key[..slash];
            var relSlash = rel.IndexOf('/');
            var relPub = relSlash >= 0 ? rel[..relSlash] : string.Empty;
            if (!relPub.Equals(publisher, StringComparison.OrdinalIgnoreCase)) return false;
        }
        var keyLeaf = key[(key.LastIndexOf('/') + 1)..];
        var relLeaf = rel[(rel.LastIndexOf('/') + 1)..];
        var relParentDir = rel.Split('/');
        // This is the path segment just above the leaf. Only a single-segment rel falls back to
        // the prefix test, so key "model" matches rel "model-Q8_0".
        var grandparent = relParentDir.Length >= 2 ? relParentDir[^2] : null;
        bool leafMatches = relLeaf.Equals(keyLeaf, StringComparison.OrdinalIgnoreCase)
            || (grandparent != null
                ? grandparent.Equals(keyLeaf + "-GGUF", StringComparison.OrdinalIgnoreCase)
                : relLeaf.StartsWith(keyLeaf + "-", StringComparison.OrdinalIgnoreCase));
        if (!leafMatches) return false;

        // (3)
        if (quant != null && !relLeaf.Contains(quant, StringComparison.OrdinalIgnoreCase)) return false;
        // Reached only when the publisher check (if any), the leaf check and the quant check all
        // pass. So key "pub/model" also matches rel "pub/x/model".
        return true;
    }

    public static LoadConfigSnapshot Parse(string json, string? source = null)
    {
        JsonElement root;
        try
        {
            // Clone is needed because the document's memory is released when this using block
            // ends.
            using var doc = JsonDocument.Parse(json);
            root = doc.RootElement.Clone();
        }
        catch (JsonException e)
        {
            return LoadConfigSnapshot.Unresolved(LoadConfigState.Unreadable, e.Message);
        }

        var load = ReadFields(root, "load");
        var prediction = ReadPrediction(ReadFields(root, "operation"));
        // The hash covers the exact text, so a change in whitespace alone gives a different hash.
        string jsonHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
        // The long casts truncate toward zero, so a stored 4096.7 becomes 4096. A missing block or
        // key leaves that field null.
        return new LoadConfigSnapshot(
            LoadConfigState.Resolved, source,
            Str(load, "llm.load.llama.kCacheQuantizationType"),
            Str(load, "llm.load.llama.vCacheQuantizationType"),
            (long?)Num(load, "llm.load.seed"),
            Num(load, "llm.load.llama.acceleration.offloadRatio"),
            (long?)Num(load, "llm.load.contextLength"),
            (long?)Num(load, "llm.load.numParallelSessions"),
            jsonHash,
            (long?)Num(load, "llm.load.llama.evalBatchSize"),
            prediction);
    }

    /// <summary>
    /// Entries without "key", with a null key, or without "value" are skipped. A later duplicate
    /// key, compared case-insensitively, overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, JsonElement> ReadFields(JsonElement root, string block)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty(block, out var b) && b.TryGetProperty("fields", out var fields)
            && fields.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in fields.EnumerateArray())
                if (f.TryGetProperty("key", out var k))
                {
                    var key = k.GetString();
                    if (key != null && f.TryGetProperty("value", out var v))
                        result[key] = v.Clone();
                }
        }
        return result;
    }

    private static PredictionConfigSnapshot ReadPrediction(Dictionary<string, JsonElement> fields)
    {
        var other = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in fields.Keys)
        {
            // Fields that do not have a typed slot are kept in other, so unknown prediction
            // settings are not lost.
            if (!PredictionConfigSnapshot.TypedKeys.Contains(key))
            {
                var value = UnwrapOpen(fields[key]);
                if (value != null) other[key] = Stringify(value.Value);
            }
        }

        return new PredictionConfigSnapshot(
            Str(fields, "llm.prediction.contextOverflowPolicy"),
            Num(fields, "llm.prediction.temperature"),
            (long?)Num(fields, "llm.prediction.topKSampling"),
            Num(fields, "llm.prediction.topPSampling"),
            Num(fields, "llm.prediction.minPSampling"),
            Num(fields, "llm.prediction.repeatPenalty"),
            (long?)Num(fields, "llm.prediction.reasoning.budgetTokens"),
            other);
    }

    /// <summary>
    /// Unlike Unwrap, an object without a "checked" property is kept whole rather than reduced to
    /// its "value". A "checked": false entry is dropped.
    /// </summary>
    private static JsonElement? UnwrapOpen(JsonElement value) =>
        value.ValueKind != JsonValueKind.Object ? value
        : value.TryGetProperty("checked", out var c) ? (c.ValueKind == JsonValueKind.False ? (JsonElement?)null : value.TryGetProperty("value", out var v) ? v : null)
        : value;

    private static string Stringify(JsonElement value)
    {
        var s = value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText();
        // Non-string values keep their raw JSON text. A 250-character value becomes 200 characters
        // plus "...".
        return s.Length > 200 ? s[..200] + "..." : s;
    }

    private static JsonElement? Unwrap(Dictionary<string, JsonElement> fields, string key)
    {
        if (!fields.TryGetValue(key, out var f)) return null;
        // A plain value is returned as is. An object needs a "value" property, and "checked":
        // false hides it.
        if (f.ValueKind != JsonValueKind.Object) return f;
        if (f.TryGetProperty("checked", out var c) && c.ValueKind == JsonValueKind.False) return null;
        return f.TryGetProperty("value", out var v) ? v : null;
    }

    private static string? Str(Dictionary<string, JsonElement> fields, string key) =>
        Unwrap(fields, key) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    private static double? Num(Dictionary<string, JsonElement> fields, string key) =>
        Unwrap(fields, key) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;
}
