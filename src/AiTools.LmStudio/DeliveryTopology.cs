/*
 * Lists three delivery modes: plain text, function calling and structured output.
 */
namespace AiTools.LmStudio;

public enum DeliveryTopology
{
    Text,
    FunctionCalling,
    StructuredOutput
}
