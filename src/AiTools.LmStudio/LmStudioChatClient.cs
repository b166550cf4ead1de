/*
 * Sends a chat to LM Studio's native chat endpoint as a single non-streaming request and maps the
 * reply onto the Microsoft.Extensions.AI chat types. GetResponseAsync folds the messages into one
 * system prompt plus the last user text, and takes sampling settings from ChatOptions and from its
 * AdditionalProperties. It posts the request, fails on a non-success status and deserializes the
 * body. It then splits the output items into answer text and reasoning text and copies the stats
 * into usage and extra properties. The returned ConversationId is the response id, so passing it
 * back in ChatOptions chains the next turn. GetStreamingResponseAsync wraps that same call.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.AI;

namespace AiTools.LmStudio;

/// <summary>
/// POST /api/v1/chat üzerinden <see cref="IChatClient"/> — tool sormadan tek
/// metin cevabı. Native yanıtın ek alanları <see cref="ChatResponse.RawRepresentation"/>
/// (ham native JSON string'i) ve <see cref="ChatResponse.AdditionalProperties"/>
/// (reasoning_text, tokens_per_second, time_to_first_token_seconds,
/// reasoning_output_tokens) üzerinden okunur.
/// </summary>
public sealed class LmStudioChatClient : IChatClient
{
    /// <summary>
    /// Shared by the request serializer and the response deserializer; the Web defaults make
    /// reading property names case-insensitive.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _defaultModelId;
    private readonly ChatClientMetadata _metadata;

    public LmStudioChatClient(HttpClient http, string defaultModelId)
    {
        _http = http;
        _defaultModelId = defaultModelId;
        // Reports the provider name, the HttpClient's BaseAddress and the default model through
        // GetService.
        _metadata = new ChatClientMetadata("lmstudio-native", http.BaseAddress, defaultModelId);
    }

    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var messageList = messages.ToList();
        // System texts are joined with a blank line, e.g. "A" and "B" become "A\n\nB"; with no
        // system message the result is empty and the request sends no system prompt.
        var systemPrompt = string.Join("\n\n", messageList.Where(m => m.Role == ChatRole.System).Select(m => m.Text));
        var userMessages = messageList.Where(m => m.Role == ChatRole.User).ToList();

        // System prompt'lar → SystemPrompt, son user mesajı → Input, ConversationId →
        // PreviousResponseId (previous_response_id). Multi-turn yalnız ChatOptions.ConversationId
        // üzerinden desteklenir; ConversationId yokken rol'lu mesaj geçmişi sessizce yutulmak
        // yerine reddedilir.
        if (options?.ConversationId is null && (userMessages.Count > 1 || messageList.Any(m => m.Role == ChatRole.Assistant)))
        {
            // Example: user, assistant, user with no ConversationId throws here; with a
            // ConversationId set, only the last user message's text is sent and earlier messages
            // are dropped.
            throw new NotSupportedException(
                "LM Studio native API rol'lu mesaj gecmisi kabul etmez; multi-turn icin ChatOptions.ConversationId (previous_response_id) kullan.");
        }

        // With no user message, Input is an empty string. min_p, repeat_penalty, presence_penalty
        // and reasoning come only from ChatOptions.AdditionalProperties.
        var request = new NativeChatRequest
        {
            Model = options?.ModelId ?? _defaultModelId,
            SystemPrompt = string.IsNullOrWhiteSpace(systemPrompt) ? null : systemPrompt,
            Input = userMessages.LastOrDefault()?.Text ?? string.Empty,
            Temperature = options?.Temperature,
            TopP = options?.TopP,
            TopK = options?.TopK,
            MinP = AdditionalFloat(options, "min_p"),
            RepeatPenalty = AdditionalFloat(options, "repeat_penalty"),
            PresencePenalty = AdditionalFloat(options, "presence_penalty"),
            Reasoning = AdditionalString(options, "reasoning"),
            MaxOutputTokens = options?.MaxOutputTokens,
            PreviousResponseId = options?.ConversationId,
        };

        // The leading slash makes the path replace any path part of the HttpClient's BaseAddress
        // under standard URI resolution.
        using var httpResponse = await _http.PostAsJsonAsync("/api/v1/chat", request, JsonOpts, cancellationToken);
        // The body is read before the status check so the error message can carry the server's own
        // text.
        var body = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
        if (!httpResponse.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"LM Studio native API {(int)httpResponse.StatusCode}: {body}");
        }

        // A body of the literal null gives null here and raises InvalidOperationException;
        // malformed JSON throws from the deserializer instead.
        var nativeResponse = JsonSerializer.Deserialize<NativeChatResponse>(body, JsonOpts)
            ?? throw new InvalidOperationException("LM Studio yaniti parse edilemedi.");

        // Teslimat message item'larından; reasoning item'ları ayrı bir
        // additional property'ye (reasoning_text) gider.
        var text = string.Concat(nativeResponse.Output.Where(o => o.Type == "message").Select(o => o.Content));
        // Output items whose type is neither "message" nor "reasoning" are left out of both
        // strings.
        var reasoning = string.Concat(nativeResponse.Output.Where(o => o.Type == "reasoning").Select(o => o.Content));

        // ConversationId is set to the response id so the caller can feed it back as
        // previous_response_id on the next call.
        var response = new ChatResponse(new ChatMessage(ChatRole.Assistant, text))
        {
            ResponseId = nativeResponse.ResponseId,
            ConversationId = nativeResponse.ResponseId,
            ModelId = nativeResponse.ModelInstanceId,
            RawRepresentation = body,
        };

        // When the response has no stats, Usage and AdditionalProperties stay unset, and
        // reasoning_text is not attached even if reasoning items exist.
        if (nativeResponse.Stats is { } stats)
        {
            response.Usage = new UsageDetails
            {
                InputTokenCount = stats.InputTokens,
                OutputTokenCount = stats.TotalOutputTokens,
            };
            response.AdditionalProperties = new AdditionalPropertiesDictionary
            {
                ["tokens_per_second"] = stats.TokensPerSecond,
                ["time_to_first_token_seconds"] = stats.TimeToFirstTokenSeconds,
                ["reasoning_output_tokens"] = stats.ReasoningOutputTokens,
            };
            if (reasoning.Length > 0)
            {
                response.AdditionalProperties["reasoning_text"] = reasoning;
            }
        }

        return response;
    }

    /// <summary>
    /// Gerçek akış yok — tek seferlik yanıtı tek güncelleme olarak yayar
    /// (interface yüzeyi).
    /// </summary>
    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The whole request finishes before the one update is yielded; the token reaches it
        // through EnumeratorCancellation.
        var result = await GetResponseAsync(messages, options, cancellationToken);
        yield return new ChatResponseUpdate(ChatRole.Assistant, result.Text)
        {
            ResponseId = result.ResponseId,
            ConversationId = result.ConversationId,
            ModelId = result.ModelId,
        };
    }

    /// <summary>
    /// A missing key or a null value gives null. A number or numeric string is converted, and a
    /// value Convert cannot turn into a float throws.
    /// </summary>
    private static float? AdditionalFloat(ChatOptions? options, string key)
        => options?.AdditionalProperties?.TryGetValue(key, out var raw) == true && raw is not null
            ? Convert.ToSingle(raw)
            : null;

    /// <summary>
    /// A present but non-string value gives null instead of throwing.
    /// </summary>
    private static string? AdditionalString(ChatOptions? options, string key)
        => options?.AdditionalProperties?.TryGetValue(key, out var raw) == true
            ? raw as string
            : null;

    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        // Metadata is returned only for an unkeyed request; any keyed request gets null.
        if (serviceKey is null && serviceType == typeof(ChatClientMetadata))
        {
            return _metadata;
        }

        return serviceKey is null && serviceType.IsInstanceOfType(this) ? this : null;
    }

    /// <summary>
    /// Does nothing, so the client can be disposed without closing the HttpClient it was given.
    /// </summary>
    public void Dispose()
    {
        // HttpClient yaşam döngüsü çağıranın elinde.
    }
}
