using System.Text.Json.Serialization;

namespace AiTools.LmStudio;

/// <summary>
/// LM Studio native chat yanitindaki token olcumleri.
/// null = sunucu o degeri dondurmedi.
/// </summary>
public sealed class NativeStats
{
    /// <summary>
    /// These are nullable so a field the server omits deserializes as null, keeping "not returned"
    /// apart from a real 0.
    /// </summary>
    [JsonPropertyName("input_tokens")] public long? InputTokens { get; init; }
    [JsonPropertyName("total_output_tokens")] public long? TotalOutputTokens { get; init; }
    [JsonPropertyName("reasoning_output_tokens")] public long? ReasoningOutputTokens { get; init; }
    [JsonPropertyName("tokens_per_second")] public double? TokensPerSecond { get; init; }
    [JsonPropertyName("time_to_first_token_seconds")] public double? TimeToFirstTokenSeconds { get; init; }
}
