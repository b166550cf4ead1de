// Runs every job of AiTools.LmStudio against the server at LmStudioOptions.BaseUrl
// (LM Studio, or the stand-in in stubs/LmStudioStandIn).
using System.Text.Json.Nodes;
using AiTools.LmStudio;
using Microsoft.Extensions.AI;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/LmStudioExample -- <model-key> \"<prompt>\"");
    return 2;
}
var (modelKey, prompt) = (args[0], args[1]);

var options = new LmStudioOptions { DefaultModel = modelKey };
// The same client, with this base address and timeout, serves both the native chat client and the
// OpenAI-style tool client below.
using var http = new HttpClient { BaseAddress = new Uri(options.BaseUrl), Timeout = TimeSpan.FromMinutes(options.TimeoutMinutes) };

// This only reads and prints the saved load configuration before any request is sent; a null
// Source prints no parenthesis.
var config = LoadConfigProbe.Locate(modelKey);
Console.WriteLine($"Saved load config: {config.Summary}{(config.Source is null ? "" : $" ({config.Source})")}");
foreach (var warning in config.Warnings) Console.WriteLine($"  warning: {warning}");
foreach (var note in config.Notes ?? []) Console.WriteLine($"  note: {note.Text}");

// The model description is built by hand as loaded, reasoning-capable and trained for tool use, so
// TopologySelector decides from these fixed flags rather than from anything the server reports.
var model = new LmStudioModelInfo(modelKey, "llm", Loaded: true, IsReasoningCapable: true, null, TrainedForToolUse: true, null);
var chat = new LmStudioChatClient(http, options.DefaultModel);
var tools = new LmStudioOpenAiToolClient(http);
JsonObject[] messages = [new() { ["role"] = "user", ["content"] = prompt }];
var schema = JsonNode.Parse("""
    {"type":"object","properties":{"topic":{"type":"string"},"word_count":{"type":"integer"}},"required":["topic","word_count"]}
    """)!.AsObject();
var wordCountTool = JsonNode.Parse("""
    {"type":"function","function":{"name":"count_words","description":"Counts the words of a text.",
     "parameters":{"type":"object","properties":{"text":{"type":"string"}},"required":["text"]}}}
    """)!.AsObject();

try
{
    // Every TaskKind is run once without the determinism requirement, and Write is then run a
    // second time with it, so Write is printed twice.
    foreach (var (kind, determinism) in Enum.GetValues<TaskKind>().Select(k => (k, false)).Append((TaskKind.Write, true)))
    {
        var decision = TopologySelector.Select(model, kind, determinism);
        Console.WriteLine($"\n{kind}{(determinism ? ", determinism required" : "")}: {decision.Topology}, reasoning {decision.Reasoning ?? "-"}");
        switch (decision.Topology)
        {
            case DeliveryTopology.Text:
                // Reasoning is set on the shared options before ToChatOptions reads it, and each
                // Text case overwrites whatever an earlier iteration left there.
                options.Reasoning = decision.Reasoning;
                var first = await chat.GetResponseAsync(
                    [new(ChatRole.System, "Answer in one sentence."), new(ChatRole.User, prompt)], options.ToChatOptions());
                Console.WriteLine($"  {first.Text}");
                // The format 0.# prints tokens per second with at most one decimal, for example
                // 12.5.
                Console.WriteLine($"  tokens in {first.Usage?.InputTokenCount}, out {first.Usage?.OutputTokenCount}, "
                    + $"{first.AdditionalProperties?["tokens_per_second"]:0.#} tokens/s");
                // The second turn sends only the new user message and relies on the ConversationId
                // of the first reply to carry the earlier exchange.
                var second = await chat.GetResponseAsync(
                    [new(ChatRole.User, "Now say it in fewer words.")], options.ToChatOptions(conversationId: first.ConversationId));
                Console.WriteLine($"  second turn: {second.Text}");
                break;

            case DeliveryTopology.StructuredOutput:
                var json = await tools.CompleteStructuredAsync(messages, schema, "topic", modelKey, 256, reasoningEffort: decision.ReasoningEffort);
                Console.WriteLine($"  {json}");
                break;

            case DeliveryTopology.FunctionCalling:
                var turn = await tools.CompleteAsync(messages, [wordCountTool], modelKey, 256);
                var results = new List<JsonObject>();
                foreach (var call in turn.ToolCalls)
                {
                    Console.WriteLine($"  tool call {call.Id}: {call.Name}({call.ArgumentsJson})");
                    // A missing or null text argument counts as zero words; for example "one two
                    // three" splits into three words because empty entries are dropped.
                    var text = JsonNode.Parse(call.ArgumentsJson)?["text"]?.GetValue<string>() ?? "";
                    var count = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                    // Each result echoes the call's Id as tool_call_id, which is how the server
                    // matches a result to its request.
                    results.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = call.Id, ["content"] = $"{count} words" });
                }
                // The follow-up request is only sent when the raw assistant message is available
                // and at least one call was answered. It puts that message ahead of the tool
                // results so they follow the turn that asked for them. Otherwise the first turn's
                // content is printed.
                if (turn.RawAssistantMessage is { } assistant && results.Count > 0)
                    turn = await tools.CompleteAsync([.. messages, assistant, .. results], [wordCountTool], modelKey, 256);
                Console.WriteLine($"  answer ({turn.FinishReason}): {turn.Content}");
                break;
        }
    }
}
catch (HttpRequestException ex)
{
    // Only HTTP failures end the run with exit code 1; other exceptions are not caught here.
    Console.Error.WriteLine(ex.Message);
    return 1;
}
return 0;
