/*
 * Sends one chat-completion request that asks the server to constrain the reply with a JSON
 * schema, and returns the assistant's reply text without parsing it. It shares the HttpClient and
 * JsonOpts defined in the other part of this class. ToReasoningEffort translates a native
 * reasoning setting into the value this request's reasoning_effort field expects.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiTools.LmStudio;

public sealed partial class LmStudioOpenAiToolClient
{
    /// <summary>
    /// OpenAI-compat structured output (<c>response_format: json_schema</c>); asistan mesajinin icerigini ham metin olarak dondurur.
    /// </summary>
    public async Task<string> CompleteStructuredAsync(
        IReadOnlyList<JsonObject> messages, JsonObject jsonSchema, string schemaName, string model, int maxTokens,
        bool strict = true, string? reasoningEffort = null, CancellationToken ct = default)
    {
        // Messages and the schema are deep-cloned because a System.Text.Json node can belong to
        // only one parent, and the caller's objects may already belong to one.
        var body = new JsonObject {
            ["model"] = model,
            ["max_tokens"] = maxTokens,
            ["messages"] = new JsonArray(messages.Select(m => m.DeepClone()).ToArray()),
            ["response_format"] = new JsonObject {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject { ["name"] = schemaName, ["strict"] = strict, ["schema"] = jsonSchema.DeepClone() },
            },
        };
        // The field is added only when a value is given. Callers can pass ToReasoningEffort
        // output, so native "off" arrives here as "none".
        if (reasoningEffort is not null) body["reasoning_effort"] = reasoningEffort;

        using var response = await http.PostAsJsonAsync("/v1/chat/completions", body, JsonOpts, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        // A failed call throws with the numeric status and the raw response body, so server-side
        // schema errors stay visible.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"OpenAI-compat SO {(int)response.StatusCode}: {text}");

        // If there is no choice, message or content, the result is an empty string rather than an
        // exception. The caller must still parse and validate the JSON text.
        return JsonNode.Parse(text)!["choices"]?[0]?["message"]?["content"]?.GetValue<string>() ?? "";
    }

    /// <summary>
    /// Native <c>reasoning</c> degerini OpenAI-compat <c>reasoning_effort</c> degerine cevirir: <c>off</c> => <c>none</c>, digerleri aynen.
    /// </summary>
    public static string? ToReasoningEffort(string? nativeReasoning) => nativeReasoning switch
    {
        "off" => "none",
        _ => nativeReasoning,
    };
}
