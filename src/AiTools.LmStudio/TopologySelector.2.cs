namespace AiTools.LmStudio;

public sealed record TopologyDecision(DeliveryTopology Topology, string? Reasoning)
{
    public string? ReasoningEffort => LmStudioOpenAiToolClient.ToReasoningEffort(Reasoning);
}

public static class TopologySelector
{
    public static TopologyDecision Select(
        LmStudioModelInfo model,
        TaskKind kind,
        bool determinismRequired = false,
        bool? reasoningHelpsPlanning = null)
    {
        // Deterministik rol: en deterministik olan text topolojisi, reasoning kapali.
        if (determinismRequired)
            return new TopologyDecision(DeliveryTopology.Text, ReasoningOff(model));

        return kind switch
        {
            // Rolu kod belirler: strict output sema enforce eder -> dispatcher=tool secmesi
            // imkansiz; write=dusuk gurultuyle JSON. Reasoning kapali (latency+gurultu).
            TaskKind.Dispatcher or TaskKind.Write
                => new TopologyDecision(DeliveryTopology.StructuredOutput, ReasoningOff(model)),

            // Chain: reasoning-capable model planlamaya yardim ediyorsa (varsayilan: evet)
            // function calling + reasoning `on`; aksi halde structured output, reasoning kapali.
            TaskKind.Chain when model.IsReasoningCapable && (reasoningHelpsPlanning ?? true)
                => new TopologyDecision(DeliveryTopology.FunctionCalling, ReasoningOn(model)),
            TaskKind.Chain
                => new TopologyDecision(DeliveryTopology.StructuredOutput, ReasoningOff(model)),

            _ => new TopologyDecision(DeliveryTopology.StructuredOutput, ReasoningOff(model)),
        };
    }

    // Reasoning-capable model icin reasoning'i AÇIKÇA kapat;
    // reasoning capability'si olmayan modele dokunma (null = gonderme).
    private static string? ReasoningOff(LmStudioModelInfo model)
        => model.IsReasoningCapable ? "off" : null;

    // Yalnizca function-calling topolojisinde kullanilir.
    private static string? ReasoningOn(LmStudioModelInfo model)
        => model.IsReasoningCapable ? "on" : null;
}
