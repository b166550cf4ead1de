/*
 * Holds sampling and connection settings for a model profile and converts the sampling part into a
 * ChatOptions, carrying keys that have no ChatOptions property in its additional properties.
 */
using Microsoft.Extensions.AI;

namespace AiTools.LmStudio;

/// <summary>
/// Maps the advanced parameters of the active profile to the request.
/// dict["min_p"|"repeat_penalty"|"presence_penalty"|"reasoning"] are additional LM Studio keys
/// (not ChatOptions standard keys).
/// </summary>
public sealed class LmStudioOptions
{
    public float? Temperature { get; set; }
    public float? TopP { get; set; }
    public int? TopK { get; set; }
    public float? MinP { get; set; }
    public float? RepeatPenalty { get; set; }
    public float? PresencePenalty { get; set; }
    public string? Reasoning { get; set; }
    public int? MaxOutputTokens { get; set; }

    /// <summary>
    /// An explicit modelId wins; otherwise DefaultModel is used unless it is empty, in which case
    /// ModelId stays null.
    /// </summary>
    public ChatOptions ToChatOptions(string? modelId = null, string? conversationId = null)
    {
        var options = new ChatOptions
        {
            ModelId = modelId ?? (string.IsNullOrEmpty(DefaultModel) ? null : DefaultModel),
            Temperature = Temperature,
            TopP = TopP,
            TopK = TopK,
            MaxOutputTokens = MaxOutputTokens,
            ConversationId = conversationId,
        };
        // The dictionary is created only when at least one extra value is set, so with all four
        // null AdditionalProperties stays unset; with only MinP = 0.05 it holds the single entry
        // "min_p" = 0.05.
        if (MinP is not null || RepeatPenalty is not null || PresencePenalty is not null || Reasoning is not null)
        {
            options.AdditionalProperties = new AdditionalPropertiesDictionary();
            if (MinP is { } minP) options.AdditionalProperties["min_p"] = minP;
            if (RepeatPenalty is { } repeat) options.AdditionalProperties["repeat_penalty"] = repeat;
            if (PresencePenalty is { } presence) options.AdditionalProperties["presence_penalty"] = presence;
            if (Reasoning is { } reasoning) options.AdditionalProperties["reasoning"] = reasoning;
        }
        return options;
    }

    /// <summary>
    /// BaseUrl, DefaultModel and TimeoutMinutes are connection settings; only DefaultModel feeds
    /// into ToChatOptions.
    /// </summary>
    public string BaseUrl { get; set; } = "http://localhost:1234";
    public string DefaultModel { get; set; } = "";
    public int TimeoutMinutes { get; set; } = 5;
}
