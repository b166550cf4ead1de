/*
 * Theory table for TopologySelector.Select. Each row gives the model's reasoning capability, the
 * task kind, the determinism flag and the optional planning hint, and then the expected topology,
 * native reasoning value and derived effort.
 */
namespace AiTools.LmStudio.Tests;

public class TopologySelectorTests
{
    /// <summary>
    /// Only the fourth argument varies; every other field is fixed.
    /// </summary>
    private static LmStudioModelInfo Model(bool reasoning) => new("qwen", "llm", true, reasoning, null, true, null);

    [Theory]
    [InlineData(true, TaskKind.Chain, true, null, DeliveryTopology.Text, "off", "none")]
    [InlineData(true, TaskKind.Dispatcher, false, null, DeliveryTopology.StructuredOutput, "off", "none")]
    [InlineData(true, TaskKind.Write, false, null, DeliveryTopology.StructuredOutput, "off", "none")]
    [InlineData(true, TaskKind.Chain, false, null, DeliveryTopology.FunctionCalling, "on", "on")]
    [InlineData(true, TaskKind.Chain, false, false, DeliveryTopology.StructuredOutput, "off", "none")]
    [InlineData(false, TaskKind.Chain, false, null, DeliveryTopology.StructuredOutput, null, null)]
    public void Select_picks_topology_and_reasoning(
        bool reasoningCapable, TaskKind kind, bool determinism, bool? helpsPlanning,
        DeliveryTopology topology, string? reasoning, string? effort)
    {
        var decision = TopologySelector.Select(Model(reasoningCapable), kind, determinism, helpsPlanning);

        // Record equality compares the topology and reasoning together; ReasoningEffort then
        // follows from reasoning: "off" to "none", "on" to "on", null to null.
        Assert.Equal(new TopologyDecision(topology, reasoning), decision);
        Assert.Equal(effort, decision.ReasoningEffort);
    }
}
