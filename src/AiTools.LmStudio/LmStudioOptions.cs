/*
 * Holds the connection and sampling settings for an LM Studio model and turns them into a
 * Microsoft.Extensions.AI ChatOptions. ToChatOptions maps the standard sampling fields directly.
 * It adds the server-specific ones only when they are set. Unset (null) values are left out, so
 * the server's own defaults apply.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.AI;

namespace AiTools.LmStudio;

/// <summary>
/// LM Studio sampling / reasoning ayarlari:
/// - Temperature, TopP, TopK, MaxOutputTokens dogrudan <see cref="ChatOptions"/> alanlarina yazilir.
/// - <c>min_p</c>, <c>repeat_penalty</c>, <c>presence_penalty</c> ve <c>reasoning</c> <c>ChatOptions.AdditionalProperties</c> icinde gonderilir.
/// </summary>
public sealed class LmStudioOptions
{
    public string BaseUrl { get; set; } = "http://localhost:1234";

    /// <summary>Varsayilan model id — <see cref="ToChatOptions"/>'a model verilmezse kullanilir.</summary>
    public string DefaultModel { get; set; } = "";
    /// <summary>
    /// Nothing shown here reads this setting.
    /// </summary>
    public int TimeoutMinutes { get; set; } = 5;

    public float? Temperature { get; set; }
    public float? TopP { get; set; }
    public int? TopK { get; set; }
    public float? MinP { get; set; }
    public float? RepeatPenalty { get; set; }
    public float? PresencePenalty { get; set; }

    public string? Reasoning { get; set; }
    public int? MaxOutputTokens { get; set; }

    /// <summary>Bu sinifin ayarlarini genel <see cref="ChatOptions"/> olarak yayar.</summary>
    public ChatOptions ToChatOptions(string? modelId = null, string? conversationId = null)
    {
        // An explicit modelId wins, even "". Otherwise DefaultModel is used, and an empty
        // DefaultModel becomes a null ModelId.
        var options = new ChatOptions
        {
            ModelId = modelId ?? (string.IsNullOrEmpty(DefaultModel) ? null : DefaultModel),
            Temperature = Temperature,
            TopP = TopP,
            TopK = TopK,
            MaxOutputTokens = MaxOutputTokens,
            ConversationId = conversationId,
        };

        // The dictionary is created only when at least one extra is set, so with none set
        // AdditionalProperties stays null.
        if (MinP is not null || RepeatPenalty is not null || PresencePenalty is not null || Reasoning is not null)
        {
            options.AdditionalProperties = new AdditionalPropertiesDictionary();
            if (MinP is { } minP) options.AdditionalProperties["min_p"] = minP;
            if (RepeatPenalty is { } repeatPenalty) options.AdditionalProperties["repeat_penalty"] = repeatPenalty;
            if (PresencePenalty is { } presencePenalty) options.AdditionalProperties["presence_penalty"] = presencePenalty;
            // The native value is passed through unchanged here, so "off" stays "off". It is not
            // mapped by ToReasoningEffort.
            if (Reasoning is not null) options.AdditionalProperties["reasoning"] = Reasoning;
        }

        return options;
    }
}
