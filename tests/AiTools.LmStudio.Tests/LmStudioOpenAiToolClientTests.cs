/*
 * Tests for LmStudioOpenAiToolClient on the /v1/chat/completions route, using RecordingHandler.
 * One test checks a function-calling turn: tools go out with tool_choice "auto", and the reply's
 * tool calls are parsed into FcToolCall records. Another checks structured output sent as a
 * json_schema response_format, with strict and reasoning_effort as switches. A theory checks how
 * the native reasoning setting maps to reasoning_effort.
 */
using System.Text.Json.Nodes;

namespace AiTools.LmStudio.Tests;

public class LmStudioOpenAiToolClientTests
{
    private static readonly JsonObject[] Messages = [new() { ["role"] = "user", ["content"] = "Ankara'da hava?" }];

    [Fact]
    public async Task Function_calling_posts_tools_and_reads_tool_calls()
    {
        // Reply with null content and two tool calls, the second without an id.
        var handler = new RecordingHandler("""
            {"choices":[{"finish_reason":"tool_calls","message":{"role":"assistant","content":null,"tool_calls":[
              {"id":"call-1","type":"function","function":{"name":"hava","arguments":"{\"sehir\":\"Ankara\"}"}},
              {"type":"function","function":{"name":"saat","arguments":"{}"}}]}}]}
            """);
        JsonObject tool = new() { ["type"] = "function", ["function"] = new JsonObject { ["name"] = "hava" } };

        // Arguments after the tools are the model and a token limit.
        var turn = await new LmStudioOpenAiToolClient(handler.Client()).CompleteAsync(Messages, [tool], "qwen", 256);

        var (path, body) = Assert.Single(handler.Requests);
        Assert.Equal("/v1/chat/completions", path);
        var json = JsonNode.Parse(body)!;
        Assert.Equal("auto", (string?)json["tool_choice"]);
        Assert.Equal("hava", (string?)json["tools"]![0]!["function"]!["name"]);
        Assert.Equal("Ankara'da hava?", (string?)json["messages"]![0]!["content"]);

        Assert.Equal("tool_calls", turn.FinishReason);
        // Null assistant content comes back as an empty string, not null.
        Assert.Equal("", turn.Content);
        Assert.Equal(2, turn.ToolCalls.Count);
        // Arguments stay as the raw JSON string from the reply; they are not parsed.
        Assert.Equal(new FcToolCall("call-1", "hava", """{"sehir":"Ankara"}"""), turn.ToolCalls[0]);
        Assert.Equal("saat", turn.ToolCalls[1].Name);
        // A missing id is replaced by some non-empty value; the test does not fix its form.
        Assert.False(string.IsNullOrEmpty(turn.ToolCalls[1].Id));
        // RawAssistantMessage keeps the assistant message JSON, tool_calls included.
        Assert.NotNull(turn.RawAssistantMessage!["tool_calls"]);
    }

    [Fact]
    public async Task Structured_output_posts_json_schema_and_returns_content()
    {
        var handler = new RecordingHandler("""{"choices":[{"finish_reason":"stop","message":{"content":"{\"sehir\":\"Ankara\"}"}}]}""");
        var client = new LmStudioOpenAiToolClient(handler.Client());
        JsonObject schema = new() { ["type"] = "object" };

        // The first call sends effort "none" and leaves strict at its default; the second sets
        // strict to false and gives no effort. Both get the same canned reply.
        var content = await client.CompleteStructuredAsync(Messages, schema, "cevap", "qwen", 128, reasoningEffort: "none");
        await client.CompleteStructuredAsync(Messages, schema, "cevap", "qwen", 128, strict: false);

        Assert.Equal("""{"sehir":"Ankara"}""", content);
        var withEffort = JsonNode.Parse(handler.Requests[0].Body)!;
        var format = withEffort["response_format"]!;
        Assert.Equal("json_schema", (string?)format["type"]);
        Assert.Equal("cevap", (string?)format["json_schema"]!["name"]);
        // strict is true when the caller does not pass it.
        Assert.True((bool)format["json_schema"]!["strict"]!);
        Assert.Equal("object", (string?)format["json_schema"]!["schema"]!["type"]);
        Assert.Equal("none", (string?)withEffort["reasoning_effort"]);
        var without = JsonNode.Parse(handler.Requests[1].Body)!.AsObject();
        // With no effort given, the key is left out entirely rather than sent as null.
        Assert.False(without.ContainsKey("reasoning_effort"));
        Assert.False((bool)without["response_format"]!["json_schema"]!["strict"]!);
    }

    /// <summary>
    /// Only "off" is rewritten, to "none"; other values such as "on" pass through, and null stays
    /// null.
    /// </summary>
    [Theory]
    [InlineData("off", "none")]
    [InlineData("on", "on")]
    [InlineData(null, null)]
    public void ToReasoningEffort_maps_off_to_none(string? native, string? effort)
        => Assert.Equal(effort, LmStudioOpenAiToolClient.ToReasoningEffort(native));
}
