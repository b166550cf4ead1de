/*
 * Maps the bodies of the native chat endpoint to snake_case JSON through JsonPropertyName, so
 * renaming a C# property leaves the wire format unchanged while editing an attribute changes it. A
 * request is built once with init-only properties, and a reply is read into output items plus
 * optional stats.
 */
using System.Text.Json.Serialization;

namespace AiTools.LmStudio;

/// <summary>
/// LM Studio native chat istegi (POST /api/v1/chat).
/// null alan JSON'a yazilmaz: talimat gitmez, model varsayilani gecer.
/// </summary>
public sealed class NativeChatRequest
{
    [JsonPropertyName("model")] public string Model { get; init; } = "";
    [JsonPropertyName("system_prompt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SystemPrompt { get; init; }
    [JsonPropertyName("input")] public string Input { get; init; } = "";
    [JsonPropertyName("temperature"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public float? Temperature { get; init; }
    [JsonPropertyName("top_p"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public float? TopP { get; init; }
    [JsonPropertyName("top_k"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? TopK { get; init; }
    [JsonPropertyName("min_p"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public float? MinP { get; init; }
    [JsonPropertyName("repeat_penalty"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public float? RepeatPenalty { get; init; }
    [JsonPropertyName("presence_penalty"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public float? PresencePenalty { get; init; }
    [JsonPropertyName("reasoning"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Reasoning { get; init; }
    [JsonPropertyName("max_output_tokens"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? MaxOutputTokens { get; init; }
    [JsonPropertyName("previous_response_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PreviousResponseId { get; init; }
}

/// <summary>
/// LM Studio native chat yaniti. Output yanitta yoksa bos liste.
/// </summary>
public sealed class NativeChatResponse
{
    /// <summary>
    /// This is the value a later request passes as previous_response_id to continue the same
    /// thread.
    /// </summary>
    [JsonPropertyName("response_id")] public string? ResponseId { get; init; }
    [JsonPropertyName("model_instance_id")] public string? ModelInstanceId { get; init; }
    [JsonPropertyName("output")] public IReadOnlyList<NativeOutputItem> Output { get; init; } = [];
    /// <summary>
    /// Stats is left null when the reply carries no stats object.
    /// </summary>
    [JsonPropertyName("stats")] public NativeStats? Stats { get; init; }
}

/// <summary>
/// Native yanitin bir cikti ogesi: "message", "reasoning" veya digerleri (orn. "tool_call").
/// </summary>
public sealed class NativeOutputItem
{
    [JsonPropertyName("type")] public string? Type { get; init; }
    [JsonPropertyName("content")] public string? Content { get; init; }
}
