/*
 * Sends chat requests to an OpenAI-compatible chat completions endpoint through a supplied
 * HttpClient and turns the JSON replies into plain values. CompleteAsync posts messages plus tool
 * definitions and returns an FcTurn with the finish reason, text and normalised tool calls.
 * CompleteStructuredAsync posts messages plus a JSON schema and returns only the message text.
 * Both build a fresh request body from copies of the caller's nodes, throw HttpRequestException
 * carrying the status code and raw reply on a non-success status, and read only the first choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AiTools.LmStudio;

/// <summary>One normalised tool call from a model turn.</summary>
public sealed record FcToolCall(string Id, string Name, string ArgumentsJson);

/// <summary>One model turn: the reason we stopped, free text, and any tool calls.</summary>
public sealed record FcTurn(
    string? FinishReason,
    string Content,
    IReadOnlyList<FcToolCall> ToolCalls,
    JsonObject? RawAssistantMessage);

/// <summary>
///   Non-streaming chat against the OpenAI-compatible <c>/v1/chat/completions</c> endpoint.
///   Tool calls are read from the <c>tool_calls</c> of the returned assistant message.
/// </summary>
public sealed class LmStudioOpenAiToolClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// One shared static instance is reused by every request instead of building options per call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Requests below use a relative path, so the injected client must already have its base
    /// address set.
    /// </summary>
    public LmStudioOpenAiToolClient(HttpClient http) => _http = http;

    public async Task<FcTurn> CompleteAsync(
        IReadOnlyList<JsonObject> messages,
        IReadOnlyList<JsonObject> tools,
        string model,
        int maxTokens,
        CancellationToken ct = default)
    {
        // Each message and tool is deep-cloned because a JsonNode can belong to only one parent,
        // so inserting the caller's nodes directly would fail for nodes already in another tree;
        // cloning also leaves the caller's objects untouched.
        var body = new JsonObject
        {
            ["model"]       = model,
            ["max_tokens"]  = maxTokens,
            ["tool_choice"] = "auto",
            ["messages"]    = new JsonArray(messages.Select(m => (JsonNode?)m.DeepClone()).ToArray()),
            ["tools"]       = new JsonArray(tools.Select(t => (JsonNode?)t.DeepClone()).ToArray()),
        };
        using var response = await _http.PostAsJsonAsync("/v1/chat/completions", body, JsonOpts, ct);
        // The body is read before the status check so the thrown error can include the server's
        // reply text.
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"OpenAI-compat {(int)response.StatusCode}: {text}");

        var root = JsonNode.Parse(text);
        // Only the first choice is used; a missing choices, message or finish_reason yields null
        // through the ?. chain instead of throwing.
        var choice = root?["choices"]?[0];
        var message = choice?["message"];
        var finish = choice?["finish_reason"]?.GetValue<string>();
        // Missing or JSON-null content becomes an empty string, so Content is never null.
        var content = message?["content"]?.GetValue<string>() ?? "";

        var toolCalls = new List<FcToolCall>();
        if (message?["tool_calls"] is JsonArray arr)
        {
            foreach (var c in arr)
            {
                var fn = c?["function"];
                // Fallbacks keep each entry usable from a partial reply: no id gives a fresh
                // 32-hex-digit GUID, no name gives "", and no arguments gives "{}".
                toolCalls.Add(new FcToolCall(
                    c?["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N"),
                    fn?["name"]?.GetValue<string>() ?? "",
                    fn?["arguments"]?.GetValue<string>() ?? "{}"));
            }
        }

        // The assistant message is handed back as a JsonObject so callers can keep the model's
        // turn; it is null when the reply had no message.
        return new FcTurn(finish, content, toolCalls, message?.AsObject());
    }

    /// <summary>
    ///   Schema-constrained completion without tool calling, using a <c>json_schema</c>
    ///   response_format. Returns the message content (the schema-conformant JSON).
    /// </summary>
    public async Task<string> CompleteStructuredAsync(
        IReadOnlyList<JsonObject> messages,
        JsonObject jsonSchema,
        string schemaName,
        string model,
        int maxTokens,
        bool strict = true,
        string? reasoningEffort = null,
        CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = maxTokens,
            ["messages"] = new JsonArray(messages.Select(m => (JsonNode?)m.DeepClone()).ToArray()),
            ["response_format"] = new JsonObject
            {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject
                {
                    ["name"] = schemaName,
                    ["strict"] = strict,
                    ["schema"] = jsonSchema.DeepClone(),
                },
            },
        };
        // A null effort leaves the field out rather than sending null; ToReasoningEffort turns
        // "off" into "none" and passes "high" through unchanged.
        if (reasoningEffort is not null)
            body["reasoning_effort"] = reasoningEffort;
        using var response = await _http.PostAsJsonAsync("/v1/chat/completions", body, JsonOpts, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"OpenAI-compat SO {(int)response.StatusCode}: {text}");

        var root = JsonNode.Parse(text);
        // Returns the first choice's content as-is with no check against the schema; a missing
        // content gives "".
        return root?["choices"]?[0]?["message"]?["content"]?.GetValue<string>() ?? "";

    }

    /// <summary>
    ///   Maps the native reasoning setting to <c>reasoning_effort</c>:
    ///   "off"→"none", anything else passes through.
    /// </summary>
    public static string? ToReasoningEffort(string? nativeReasoning) => nativeReasoning switch
    {
        "off" => "none",
        var v => v,
    };
}
