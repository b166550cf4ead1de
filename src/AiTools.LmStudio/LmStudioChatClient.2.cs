using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace AiTools.LmStudio;

// Native API tabanli IChatClient. ConversationId = LM Studio previous_response_id:
// onceki turlar sunucuda tutulur, tekrar gonderilmez. Reasoning ciktisi metinden
// ayri gelir (`reasoning` tipli output ogeleri).
public sealed class LmStudioChatClient(HttpClient http, string defaultModelId) : IChatClient
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = http;
    private readonly string _defaultModelId = defaultModelId;
    private readonly ChatClientMetadata _metadata = new("lmstudio-native", http.BaseAddress, defaultModelId);

    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var msgList = messages.ToList();
        var systemPrompt = string.Join("\n\n", msgList.Where(m => m.Role == ChatRole.System).Select(m => m.Text));
        var users = msgList.Where(m => m.Role == ChatRole.User).ToList();

        if (options?.ConversationId is null && (users.Count > 1 || msgList.Any(m => m.Role == ChatRole.Assistant)))
            throw new NotSupportedException(
                "LM Studio native API rol'lu mesaj gecmisi kabul etmez; multi-turn icin ChatOptions.ConversationId (previous_response_id) kullan.");

        var request = new NativeChatRequest
        {
            Model = options?.ModelId ?? _defaultModelId,
            SystemPrompt = string.IsNullOrWhiteSpace(systemPrompt) ? null : systemPrompt,
            Input = users.LastOrDefault()?.Text ?? string.Empty,
            Temperature = options?.Temperature,
            TopP = options?.TopP,
            TopK = options?.TopK,
            MinP = AdditionalFloat(options, "min_p"),
            RepeatPenalty = AdditionalFloat(options, "repeat_penalty"),
            PresencePenalty = AdditionalFloat(options, "presence_penalty"),
            Reasoning = AdditionalString(options, "reasoning"),
            MaxOutputTokens = options?.MaxOutputTokens,
            PreviousResponseId = options?.ConversationId
        };

        using HttpResponseMessage httpResponse = await _http.PostAsJsonAsync("/api/v1/chat", request, JsonOpts, cancellationToken);
        string content = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
        if (!httpResponse.IsSuccessStatusCode)
            throw new HttpRequestException($"LM Studio native API {(int)httpResponse.StatusCode}: {content}");

        var response = JsonSerializer.Deserialize<NativeChatResponse>(content, JsonOpts)
            ?? throw new InvalidOperationException("LM Studio yaniti parse edilemedi.");

        string text = string.Concat(response.Output.Where(o => o.Type == "message").Select(o => o.Content));
        string reasoning = string.Concat(response.Output.Where(o => o.Type == "reasoning").Select(o => o.Content));

        var result = new ChatResponse(new ChatMessage(ChatRole.Assistant, text))
        {
            ResponseId = response.ResponseId,
            ConversationId = response.ResponseId,
            ModelId = response.ModelInstanceId,
            RawRepresentation = content
        };
        if (response.Stats is { } stats)
        {
            result.Usage = new UsageDetails
            {
                InputTokenCount = stats.InputTokens,
                OutputTokenCount = stats.TotalOutputTokens
            };
            result.AdditionalProperties = new AdditionalPropertiesDictionary
            {
                ["tokens_per_second"] = stats.TokensPerSecond,
                ["time_to_first_token_seconds"] = stats.TimeToFirstTokenSeconds,
                ["reasoning_output_tokens"] = stats.ReasoningOutputTokens,
            };
            if (reasoning.Length > 0)
                result.AdditionalProperties["reasoning_text"] = reasoning;
        }
        return result;
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Tek-shot response'i tek update olarak yield ediyoruz.
        var response = await GetResponseAsync(messages, options, cancellationToken);
        yield return new ChatResponseUpdate(
            ChatRole.Assistant, response.Text)
        {
            ResponseId = response.ResponseId,
            ConversationId = response.ConversationId,
            ModelId = response.ModelId
        };
    }

    private static float? AdditionalFloat(ChatOptions? options, string key)
        => options?.AdditionalProperties?.TryGetValue(key, out object? v) == true && v is not null
            ? Convert.ToSingle(v) : null;

    private static string? AdditionalString(ChatOptions? options, string key)
        => options?.AdditionalProperties?.TryGetValue(key, out object? v) == true ? v as string : null;

    public object? GetService(Type serviceType, object? serviceKey = null)
        => serviceKey is null && serviceType == typeof(ChatClientMetadata) ? _metadata
            : serviceKey is null && serviceType.IsInstanceOfType(this) ? this
            : null;

    public void Dispose() { }
}
