/*
 * Finds the per-model default config JSON under the user's .lmstudio folder that matches a model
 * key, and turns it into a LoadConfigSnapshot. Locate lists every JSON file under the root and
 * filters them with Matches. WithWeights then drops GGUF configs whose weight file is absent and
 * records notes about them. Locate reports Missing, Ambiguous or Unreadable, or parses the single
 * match. Parse reads the "load" and "operation" field arrays into maps and pulls typed load and
 * prediction settings from them. It also fingerprints the raw text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AiTools.LmStudio;

public static class LoadConfigProbe
{
    private const string ConfigRootRelative = ".lmstudio/.internal/user-concrete-model-default-config";

    /// <summary>
    /// Null when the profile path is unknown or the folder does not exist, unlike
    /// DefaultModelsRoot, which never checks existence; WithWeights does that check.
    /// </summary>
    public static string? DefaultRoot
    {
        get
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(profile)) return null;
            var root = Path.Combine(profile, ConfigRootRelative);
            return Directory.Exists(root) ? root : null;
        }
    }

    public static string? DefaultModelsRoot
    {
        get
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return string.IsNullOrEmpty(profile)
                ? null
                : Path.Combine(profile, ".lmstudio", "models");
        }
    }

    public static LoadConfigSnapshot Locate(string modelKey, string? root = null, string? modelsRoot = null)
    {
        // Defaults apply only when root is omitted. A caller that passes root but no modelsRoot
        // leaves modelsRoot null, so GGUF configs are kept and a Skipped note is added.
        if (root is null)
        {
            root = DefaultRoot;
            modelsRoot ??= DefaultModelsRoot;
        }
        if (root is null || !Directory.Exists(root))
            return LoadConfigSnapshot.Unresolved(LoadConfigState.Unreadable, "config koku bulunamadi");

        string[] files;
        // Searches recursively. Filesystem errors become Unreadable instead of being thrown.
        try { files = Directory.GetFiles(root, "*.json", SearchOption.AllDirectories); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return LoadConfigSnapshot.Unresolved(LoadConfigState.Unreadable, ex.Message);
        }

        var notes = new List<LoadConfigNote>();
        var matches = WithWeights(root, files.Where(f => Matches(root, f, modelKey)).ToList(), modelsRoot, notes);
        // Null rather than an empty list, so results without notes carry Notes = null.
        var annotated = notes.Count > 0 ? notes : null;

        if (matches.Count == 0)
            return LoadConfigSnapshot.Unresolved(LoadConfigState.Missing, null) with { Notes = annotated };
        // The message lists each matching path relative to root, joined with " | ".
        if (matches.Count > 1)
            return LoadConfigSnapshot.Unresolved(
                LoadConfigState.Ambiguous,
                string.Join(" | ", matches.Select(m => Path.GetRelativePath(root, m)))) with { Notes = annotated };

        try
        {
            return Parse(File.ReadAllText(matches[0]), Path.GetRelativePath(root, matches[0])) with { Notes = annotated };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return LoadConfigSnapshot.Unresolved(LoadConfigState.Unreadable, ex.Message) with { Notes = annotated };
        }
    }

    /// <summary>
    /// If no match is a .gguf.json config, returns the list unchanged with no note. If the models
    /// root is missing, adds one Skipped note and keeps everything. Otherwise it keeps a GGUF
    /// config only when its weight file exists, e.g. "pub/Foo-GGUF/foo-Q4.gguf.json" needs
    /// modelsRoot/"pub/Foo-GGUF/foo-Q4.gguf".
    /// </summary>
    private static List<string> WithWeights(
        string root, List<string> matches, string? modelsRoot, List<LoadConfigNote> notes)
    {
        static bool IsGgufConfig(string f) => f.EndsWith(".gguf.json", StringComparison.OrdinalIgnoreCase);
        if (!matches.Any(IsGgufConfig)) return matches;

        if (modelsRoot is null || !Directory.Exists(modelsRoot))
        {
            notes.Add(LoadConfigNotes.Skipped(modelsRoot));
            return matches;
        }

        var resolved = new List<string>();
        foreach (var file in matches)
        {
            if (!IsGgufConfig(file)) { resolved.Add(file); continue; }
            var rel = Path.GetRelativePath(root, file);
            // Strips ".json" so the config's relative path mirrors the weight file's path under
            // modelsRoot.
            var weight = rel[..^".json".Length];
            if (File.Exists(Path.Combine(modelsRoot, weight))) resolved.Add(file);
            else notes.Add(LoadConfigNotes.Missing(rel, weight, modelsRoot));
        }
        return resolved;
    }

    /// <summary>
    /// Example: key "pub/Foo-7B@q4_k_m" against "pub/Foo-7B-GGUF/Foo-7B-Q4_K_M.gguf.json". The stem
    /// is "pub/Foo-7B-GGUF/Foo-7B-Q4_K_M", the quant is "q4_k_m" and the publisher "pub" matches.
    /// The parent "Foo-7B-GGUF" equals tail + "-GGUF", and the config tail contains the quant, so
    /// the result is true.
    /// </summary>
    private static bool Matches(string root, string file, string modelKey)
    {
        var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
        // Both ".json" and ".gguf" are five characters, hence [..^5].
        var configStem = (rel.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? rel[..^5] : rel);
        if (configStem.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
            configStem = configStem[..^5];

        var key = modelKey.Replace('\\', '/');
        string? quant = null;
        var q = key.LastIndexOf('@');
        if (q >= 0) { quant = key[(q + 1)..]; key = key[..q]; }

        // An exact whole-path match counts only when the key has no "@quant" part.
        if (quant is null && configStem.Equals(key, StringComparison.OrdinalIgnoreCase)) return true;

        var slash = key.IndexOf('/');
        // When the key names a publisher, the config's first path segment must equal it. Top-level
        // configs have an empty publisher and fail.
        if (slash >= 0)
        {
            var publisher = key[..slash];
            var configSlash = configStem.IndexOf('/');
            var configPublisher = configSlash >= 0 ? configStem[..configSlash] : string.Empty;
            if (!configPublisher.Equals(publisher, StringComparison.OrdinalIgnoreCase)) return false;
        }

        var modelKeyTail = key[(key.LastIndexOf('/') + 1)..];
        var configTail = configStem[(configStem.LastIndexOf('/') + 1)..];
        var configParts = configStem.Split('/');
        // Null for a single-segment stem; only such top-level stems may match by prefix, e.g. key
        // "foo" matches "foo-q8" but not "dir/foo-q8".
        var parent = configParts.Length >= 2 ? configParts[^2] : null;
        var enclosed = parent is not null
            && parent.Equals(modelKeyTail + "-GGUF", StringComparison.OrdinalIgnoreCase);
        var sameTail = configTail.Equals(modelKeyTail, StringComparison.OrdinalIgnoreCase)
            || enclosed
            || (parent is null && configTail.StartsWith(modelKeyTail + "-", StringComparison.OrdinalIgnoreCase));
        if (!sameTail) return false;
        // The quant is checked by case-insensitive substring on the config's last segment only.
        return quant is null || configTail.Contains(quant, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Malformed JSON yields Unreadable with no source. Clone detaches the root element from the
    /// parsed document. Numeric fields cast to long drop any fraction.
    /// </summary>
    public static LoadConfigSnapshot Parse(string json, string? source = null)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(json).RootElement.Clone(); }
        catch (JsonException ex) { return LoadConfigSnapshot.Unresolved(LoadConfigState.Unreadable, ex.Message); }

        var load = ReadFields(root, "load");

        return new LoadConfigSnapshot(
            LoadConfigState.Resolved,
            source,
            Str(load, "llm.load.llama.kCacheQuantizationType"),
            Str(load, "llm.load.llama.vCacheQuantizationType"),
            Num(load, "llm.load.seed") is { } seed ? (long)seed : null,
            Num(load, "llm.load.llama.acceleration.offloadRatio"),
            Num(load, "llm.load.contextLength") is { } ctx ? (long)ctx : null,
            Num(load, "llm.load.numParallelSessions") is { } par ? (long)par : null,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant(),
            Num(load, "llm.load.llama.evalBatchSize") is { } batch ? (long)batch : null,
            ReadPrediction(ReadFields(root, "operation")),
            null);
    }

    /// <summary>
    /// Expects root[block].fields to be an array of {key, value} objects. A missing block or a
    /// non-array yields an empty map. A later duplicate key overwrites an earlier one, and keys
    /// compare case-insensitively.
    /// </summary>
    private static Dictionary<string, JsonElement> ReadFields(JsonElement root, string block)
    {
        var map = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty(block, out var config) &&
            config.TryGetProperty("fields", out var fields) &&
            fields.ValueKind == JsonValueKind.Array)
        {
            foreach (var field in fields.EnumerateArray())
            {
                if (field.TryGetProperty("key", out var keyEl) &&
                    keyEl.GetString() is { } key &&
                    field.TryGetProperty("value", out var value))
                    map[key] = value.Clone();
            }
        }
        return map;
    }

    private static PredictionConfigSnapshot ReadPrediction(Dictionary<string, JsonElement> fields)
    {
        var untyped = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys without a typed slot are kept as text, skipping disabled ones, so no setting
        // silently disappears.
        foreach (var key in fields.Keys.Where(k => !PredictionConfigSnapshot.TypedKeys.Contains(k)))
            if (UnwrapOpen(fields[key]) is { } value)
                untyped[key] = Stringify(value);

        // These local helpers shadow the static Str and Num but do the same unwrapping.
        string? Str(string key) => Unwrap(fields, key) is { ValueKind: JsonValueKind.String } e ? e.GetString() : null;
        double? Num(string key) => Unwrap(fields, key) is { ValueKind: JsonValueKind.Number } e ? e.GetDouble() : null;

        return new PredictionConfigSnapshot(
            Str("llm.prediction.contextOverflowPolicy"),
            Num("llm.prediction.temperature"),
            Num("llm.prediction.topKSampling") is { } topK ? (long)topK : null,
            Num("llm.prediction.topPSampling"),
            Num("llm.prediction.minPSampling"),
            Num("llm.prediction.repeatPenalty"),
            Num("llm.prediction.reasoning.budgetTokens") is { } budget ? (long)budget : null,
            untyped);
    }

    /// <summary>
    /// Differs from Unwrap: an object without "checked" is returned whole, not reduced to its
    /// "value" member. {"checked":false,...} gives null, and {"checked":true,"value":0.7} gives
    /// 0.7.
    /// </summary>
    private static JsonElement? UnwrapOpen(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            return value;
        if (!value.TryGetProperty("checked", out var chk))
            return value;
        if (chk.ValueKind == JsonValueKind.False)
            return null;
        return value.TryGetProperty("value", out var v) ? v : null;
    }

    private static string Stringify(JsonElement value)
    {
        // Strings lose their quotes; other kinds keep their raw JSON text.
        var text = value.ValueKind == JsonValueKind.String ? (value.GetString() ?? string.Empty) : value.GetRawText();
        // Truncated text gets "..." appended, so the result can be up to OtherValueMaxChars + 3
        // characters.
        return text.Length > PredictionConfigSnapshot.OtherValueMaxChars
            ? text[..PredictionConfigSnapshot.OtherValueMaxChars] + "..."
            : text;
    }

    /// <summary>
    /// Any object is reduced to its "value" member, or null if it has none or is marked "checked":
    /// false.
    /// </summary>
    private static JsonElement? Unwrap(Dictionary<string, JsonElement> fields, string key)
    {
        if (!fields.TryGetValue(key, out var value)) return null;
        if (value.ValueKind != JsonValueKind.Object) return value;
        if (value.TryGetProperty("checked", out var chk) && chk.ValueKind == JsonValueKind.False) return null;
        return value.TryGetProperty("value", out var v) ? v : null;
    }

    /// <summary>
    /// A value of the wrong kind, such as a number stored as a string, yields null rather than an
    /// error.
    /// </summary>
    private static string? Str(Dictionary<string, JsonElement> fields, string key) =>
        Unwrap(fields, key) is { ValueKind: JsonValueKind.String } e ? e.GetString() : null;

    private static double? Num(Dictionary<string, JsonElement> fields, string key) =>
        Unwrap(fields, key) is { ValueKind: JsonValueKind.Number } e ? e.GetDouble() : null;
}
