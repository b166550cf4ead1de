/*
 * Defines structured findings for checking load configs. Each note pairs a stable code with string
 * parameters and a readable text. The internal factories build the two kinds: a config whose GGUF
 * file is absent, and a check that could not run because no models root was available.
 */
namespace AiTools.LmStudio;

/// <summary>
/// Load-config bulgusu: makine-okunabilir <c>Code</c>, parametreleri ve okunabilir <c>Text</c>.
/// </summary>
public sealed record LoadConfigNote(string Code, IReadOnlyDictionary<string, string> Params, string Text);

public static class LoadConfigNotes
{
    /// <summary>Config icin GGUF bulunamadi — config aday sayilmadi.</summary>
    public const string GgufMissing = "lmstudio.loadconfig.gguf-missing";

    /// <summary>Models koku verilmedi/bulunamadi — GGUF varligi sinanmadi.</summary>
    public const string GgufCheckSkipped = "lmstudio.loadconfig.gguf-check-skipped";

    /// <summary>
    /// The parameters repeat the values embedded in Text, so consumers can match on Code and read
    /// fields without parsing the message.
    /// </summary>
    internal static LoadConfigNote Missing(string config, string gguf, string modelsRoot) => new(
        GgufMissing,
        new Dictionary<string, string> { ["config"] = config, ["gguf"] = gguf, ["modelsRoot"] = modelsRoot },
        $"config '{config}' icin GGUF yok ('{gguf}', kok '{modelsRoot}') -- config aday sayilmadi");

    /// <summary>
    /// Text separates a root that was not supplied (null) from one that was supplied but not found.
    /// Only the second case quotes the path.
    /// </summary>
    internal static LoadConfigNote Skipped(string modelsRoot) => new(
        GgufCheckSkipped,
        new Dictionary<string, string> { ["modelsRoot"] = modelsRoot },
        $"GGUF varligi sinanamadi (models koku {(modelsRoot is null ? "verilmedi" : $"'{modelsRoot}' bulunamadi")}) -- olu config adaylara karismis olabilir");
}
