// A plain stand-in for the LM Studio server: there is no model here. Each reply is computed
// from its request (the input repeated, words counted, times measured), only for the two
// endpoints AiTools.LmStudio calls. Listens on http://localhost:1234 unless --urls says otherwise.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:1234");
var app = builder.Build();

// response_id -> the turn of its thread that it answered.
var turns = new ConcurrentDictionary<string, int>();

app.MapPost("/api/v1/chat", (JsonObject request) =>
{
    var clock = Stopwatch.StartNew();
    var model = Text(request["model"]);
    if (model.Length == 0) return Error("model is required");

    var turn = 1;
    if (request["previous_response_id"] is { } previous)
    {
        if (!turns.TryGetValue(Text(previous), out var prior)) return Error($"unknown previous_response_id '{Text(previous)}'");
        turn = prior + 1;
    }

    var input = Text(request["input"]);
    var reasoning = Text(request["reasoning"]);
    var output = new JsonArray();
    var thought = reasoning is "" or "off" ? "" : $"Reasoning ({reasoning}) about: {input}";
    if (thought.Length > 0) output.Add(new JsonObject { ["type"] = "reasoning", ["content"] = thought });
    var firstToken = clock.Elapsed.TotalSeconds;
    var message = $"Turn {turn} of this thread. You said: {input}";
    output.Add(new JsonObject { ["type"] = "message", ["content"] = message });

    var id = "resp_" + Guid.NewGuid().ToString("N");
    turns[id] = turn;
    // Tokens here are whitespace-separated words, whereas LM Studio counts the tokens of the
    // model's tokenizer.
    var outputTokens = Words(thought) + Words(message);
    return Results.Json(new JsonObject
    {
        ["response_id"] = id,
        ["model_instance_id"] = model,
        ["output"] = output,
        ["stats"] = new JsonObject
        {
            ["input_tokens"] = Words(Text(request["system_prompt"])) + Words(input),
            ["total_output_tokens"] = outputTokens,
            ["reasoning_output_tokens"] = Words(thought),
            ["tokens_per_second"] = outputTokens / clock.Elapsed.TotalSeconds,
            ["time_to_first_token_seconds"] = firstToken,
        },
    });
});

app.MapPost("/v1/chat/completions", (JsonObject request) =>
{
    var model = Text(request["model"]);
    if (model.Length == 0) return Error("model is required");

    var messages = request["messages"] as JsonArray ?? [];
    var last = messages.LastOrDefault();
    var userText = Text(messages.LastOrDefault(m => Text(m?["role"]) == "user")?["content"]);
    var message = new JsonObject { ["role"] = "assistant" };
    var finish = "stop";

    // Whenever tools are offered and the last message is not a tool result, this always calls the
    // first tool and fills every string parameter with the last user text; LM Studio leaves that
    // choice to the model.
    if (request["tools"] is JsonArray { Count: > 0 } tools && Text(last?["role"]) != "tool")
    {
        var function = tools[0]?["function"];
        var arguments = new JsonObject();
        foreach (var (name, property) in function?["parameters"]?["properties"] as JsonObject ?? [])
            if (Text(property?["type"]) == "string") arguments[name] = userText;
        message["content"] = null;
        message["tool_calls"] = new JsonArray(new JsonObject
        {
            ["id"] = "call_" + Guid.NewGuid().ToString("N"),
            ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = Text(function?["name"]), ["arguments"] = arguments.ToJsonString() },
        });
        finish = "tool_calls";
    }
    else if (request["response_format"]?["json_schema"]?["schema"] is { } schema)
    {
        var filled = new JsonObject();
        foreach (var (name, property) in schema["properties"] as JsonObject ?? [])
            filled[name] = Text(property?["type"]) switch
            {
                "string" => userText,
                "integer" or "number" => Words(userText),
                "boolean" => true,
                "array" => new JsonArray(),
                "object" => new JsonObject(),
                _ => null,
            };
        message["content"] = filled.ToJsonString();
    }
    else
    {
        message["content"] = Text(last?["content"]);
    }

    return Results.Json(new JsonObject
    {
        ["id"] = "chatcmpl_" + Guid.NewGuid().ToString("N"),
        ["object"] = "chat.completion",
        ["model"] = model,
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
    });
});

app.Run();

static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

static IResult Error(string message) => Results.Json(new JsonObject { ["error"] = message }, statusCode: 400);
