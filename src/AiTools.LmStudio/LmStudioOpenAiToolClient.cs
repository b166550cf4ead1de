/*
 * Runs one tool-calling round against the OpenAI-compatible chat endpoint and turns the reply into
 * an FcTurn. CompleteAsync clones the caller's messages and tool definitions into the request,
 * posts it through the injected HttpClient, and reads the first choice. That choice supplies the
 * finish reason, the text content and each tool call.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiTools.LmStudio;

/// <summary>Bir function-calling turunun normalize ozeti.</summary>
public sealed record FcToolCall(string Id, string Name, string ArgumentsJson);

/// <summary>
/// FinishReason is null when the server omits it. RawAssistantMessage keeps the message object so a
/// caller can put it back into the conversation history.
/// </summary>
public sealed record FcTurn(string? FinishReason, string Content, IReadOnlyList<FcToolCall> ToolCalls, JsonObject? RawAssistantMessage);

/// <summary>
/// LM Studio OpenAI-compat <c>/v1/chat/completions</c> istemcisi — <b>tools</b> ile function-calling.
/// </summary>
public sealed partial class LmStudioOpenAiToolClient
{
    /// <summary>
    /// Uses web defaults and is shared with the structured-output method of the same class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;
    /// <summary>
    /// The request paths are relative, so the injected HttpClient needs a BaseAddress.
    /// </summary>
    public LmStudioOpenAiToolClient(HttpClient http) => this.http = http;

    public async Task<FcTurn> CompleteAsync(
        IReadOnlyList<JsonObject> messages, IReadOnlyList<JsonObject> tools, string model, int maxTokens, CancellationToken ct = default)
    {
        var body = new JsonObject {
            ["model"] = model,
            ["max_tokens"] = maxTokens,
            ["tool_choice"] = "auto",
            ["messages"] = new JsonArray(messages.Select(m => m.DeepClone()).ToArray()),
            ["tools"] = new JsonArray(tools.Select(t => t.DeepClone()).ToArray()),
        };
        using var response = await http.PostAsJsonAsync("/v1/chat/completions", body, JsonOpts, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"OpenAI-compat {(int)response.StatusCode}: {text}");

        var node = JsonNode.Parse(text);
        var choice = node!["choices"]?[0];
        var msg = choice?["message"];
        var finish = choice?["finish_reason"]?.GetValue<string>();
        var content = msg?["content"]?.GetValue<string>() ?? "";

        var calls = new List<FcToolCall>();
        // When tool_calls is missing or is not an array, the turn has no calls, and a caller can
        // treat it as a plain text answer.
        if (msg?["tool_calls"] is JsonArray arr)
            foreach (var tc in arr)
            {
                var fn = tc?["function"];
                // Missing parts get fallbacks: a missing id becomes a 32-hex-digit Guid, a missing
                // name becomes "", and missing arguments become "{}". Downstream code always
                // receives parseable argument JSON.
                calls.Add(new FcToolCall(
                    tc?["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N"),
                    fn?["name"]?.GetValue<string>() ?? "",
                    fn?["arguments"]?.GetValue<string>() ?? "{}"));
            }

        return new FcTurn(finish, content, calls, msg?.AsObject());
    }
}
