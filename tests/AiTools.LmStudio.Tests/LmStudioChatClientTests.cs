/*
 * Tests for LmStudioChatClient that run against RecordingHandler instead of a server. The handler
 * records each request path and body and returns a fixed reply. They check that a chat call
 * becomes one POST to /api/v1/chat carrying only the fields that were set, and that the reply's
 * output items and stats map onto ChatResponse. They also check that prior history is refused
 * unless a conversation id is given, that an error status throws, and how
 * LmStudioOptions.ToChatOptions fills ChatOptions.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.AI;

namespace AiTools.LmStudio.Tests;

public class LmStudioChatClientTests
{
    /// <summary>
    /// The output array mixes item types: two message items whose contents join into the expected
    /// text, one reasoning item that surfaces as reasoning_text, and a tool_call item with no
    /// content that adds nothing to the text.
    /// </summary>
    private const string Reply = """
        {"response_id":"resp-1","model_instance_id":"qwen-inst","output":[
          {"type":"reasoning","content":"dusun"},{"type":"message","content":"Mer"},
          {"type":"tool_call"},{"type":"message","content":"haba"}],
         "stats":{"input_tokens":5,"total_output_tokens":9,"reasoning_output_tokens":2,
          "tokens_per_second":42.5,"time_to_first_token_seconds":0.25}}
        """;

    [Fact]
    public async Task Chat_posts_native_request_and_maps_reply()
    {
        var handler = new RecordingHandler(Reply);
        // The second argument is the fallback model; the options below set DefaultModel, which the
        // model assertion shows takes precedence.
        var client = new LmStudioChatClient(handler.Client(), "fallback");
        // MinP and Reasoning are not standard ChatOptions members, yet they must still reach the
        // body as min_p and reasoning.
        var options = new LmStudioOptions { DefaultModel = "qwen", MinP = 0.05f, Reasoning = "off" }.ToChatOptions();

        var response = await client.GetResponseAsync(
            [new(ChatRole.System, "Kisa cevap ver."), new(ChatRole.User, "Selam")], options);

        var (path, body) = Assert.Single(handler.Requests);
        Assert.Equal("/api/v1/chat", path);
        var json = JsonNode.Parse(body)!.AsObject();
        // Comparing the sorted key list proves nothing unset is sent, such as temperature or
        // previous_response_id; the system message goes to system_prompt and the user text to
        // input.
        Assert.Equal(["input", "min_p", "model", "reasoning", "system_prompt"], json.Select(p => p.Key).Order());
        Assert.Equal("qwen", (string?)json["model"]);
        Assert.Equal("Kisa cevap ver.", (string?)json["system_prompt"]);
        Assert.Equal("Selam", (string?)json["input"]);
        // Compared to 6 digits because the float 0.05 widened to double is not exactly 0.05.
        Assert.Equal(0.05, (double)json["min_p"]!, 6);
        Assert.Equal("off", (string?)json["reasoning"]);

        // "Mer" + "haba" from the two message items; the reasoning content stays out of Text.
        Assert.Equal("Merhaba", response.Text);
        Assert.Equal("dusun", response.AdditionalProperties!["reasoning_text"]);
        Assert.Equal(42.5, response.AdditionalProperties["tokens_per_second"]);
        // input_tokens 5 maps to InputTokenCount and total_output_tokens 9 to OutputTokenCount.
        Assert.Equal(5, response.Usage!.InputTokenCount);
        Assert.Equal(9, response.Usage.OutputTokenCount);
        // response_id becomes ConversationId, so it can be passed back on the next call;
        // model_instance_id becomes ModelId.
        Assert.Equal("resp-1", response.ConversationId);
        Assert.Equal("qwen-inst", response.ModelId);
    }

    [Fact]
    public async Task History_needs_conversation_id_which_goes_out_as_previous_response_id()
    {
        var handler = new RecordingHandler(Reply);
        var client = new LmStudioChatClient(handler.Client(), "fallback");
        ChatMessage[] twoUsers = [new(ChatRole.User, "bir"), new(ChatRole.User, "iki")];

        // Both histories throw NotSupportedException without a ConversationId, and they throw
        // before any request is sent, as the empty Requests check confirms.
        await Assert.ThrowsAsync<NotSupportedException>(() => client.GetResponseAsync(twoUsers));
        await Assert.ThrowsAsync<NotSupportedException>(() => client.GetResponseAsync(
            [new(ChatRole.User, "bir"), new(ChatRole.Assistant, "cevap")]));
        Assert.Empty(handler.Requests);

        // With ConversationId set, the same two messages are accepted: the id goes out as
        // previous_response_id and only the last user text is sent as input.
        await client.GetResponseAsync(twoUsers, new ChatOptions { ConversationId = "resp-1" });
        var json = JsonNode.Parse(Assert.Single(handler.Requests).Body)!;
        Assert.Equal("resp-1", (string?)json["previous_response_id"]);
        Assert.Equal("iki", (string?)json["input"]);
        // No options means no ModelId, so the constructor's fallback model is used.
        Assert.Equal("fallback", (string?)json["model"]);
    }

    [Fact]
    public async Task Error_status_throws_with_status_and_body()
    {
        var handler = new RecordingHandler("""{"error":"model yok"}""", HttpStatusCode.BadRequest);
        var client = new LmStudioChatClient(handler.Client(), "");

        // The message must contain both the status code and the response body.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetResponseAsync([new(ChatRole.User, "x")]));

        Assert.Contains("400", ex.Message);
        Assert.Contains("model yok", ex.Message);
    }

    [Fact]
    public void Options_carry_only_the_extras_that_are_set()
    {
        // Temperature maps to the standard property, so with no extras AdditionalProperties stays
        // null rather than an empty dictionary.
        var none = new LmStudioOptions { DefaultModel = "qwen", Temperature = 0.2f }.ToChatOptions();
        Assert.Null(none.AdditionalProperties);
        Assert.Equal("qwen", none.ModelId);
        Assert.Equal(0.2f, none.Temperature);

        // The arguments override the model and set the conversation id; RepeatPenalty is the only
        // extra set, so it is the only key.
        var some = new LmStudioOptions { DefaultModel = "qwen", RepeatPenalty = 1.1f }.ToChatOptions("other", "conv");
        Assert.Equal(["repeat_penalty"], some.AdditionalProperties!.Keys);
        Assert.Equal("other", some.ModelId);
        Assert.Equal("conv", some.ConversationId);

        // With no DefaultModel and no override, ModelId stays null and the client falls back to
        // its constructor model.
        Assert.Null(new LmStudioOptions().ToChatOptions().ModelId);
    }
}
