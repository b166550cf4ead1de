using Microsoft.Extensions.AI;

namespace AiTools.LmStudio;

/// <summary>
/// Bir topoloji kararı — <see cref="TopologySelector"/>'ın dönüş değeri. Record
/// (değer eşitliği istenir: testlerde beklenen karar ile gerçek karar
/// karşılaştırılır).
/// </summary>
/// <param name="Topology">
/// <see cref="DeliveryTopology.Text"/>, <see cref="DeliveryTopology.StructuredOutput"/>
/// veya <see cref="DeliveryTopology.FunctionCalling"/>.
/// </param>
/// <param name="Reasoning">
/// Bu çağrı için reasoning talimatı: reasoning-capable modelde <c>on</c>/<c>off</c>,
/// değilse <see langword="null"/> — talimat çağrıdan çıkar, model varsayılanı geçer.
/// </param>
public sealed record TopologyDecision(DeliveryTopology Topology, string? Reasoning)
{
    /// <summary>
    /// <see cref="Reasoning"/> talimatının <c>reasoning_effort</c> karşılığı
    /// (bkz. <see cref="LmStudioOpenAiToolClient"/>).
    /// </summary>
    public string? ReasoningEffort => LmStudioOpenAiToolClient.ToReasoningEffort(Reasoning);
}

/// <summary>
/// Task bağlamı + model profilinden teslimat topolojisini seçen saf, durumsuz
/// yardımcı. Tüm mantık (reasoning kararı, capability gate, determinism override)
/// tek yerde, saf fonksiyon. Ağ yok.
/// </summary>
public static class TopologySelector
{
    /// <summary>
    /// Topolojiyi ve reasoning talimatını seçer. determinism_required her şeyden
    /// önce gelir ve Text seçer; Dispatcher/Write structured output'a gider;
    /// Chain yalnız reasoning-capable modelde ve reasoning planlamaya yardım
    /// ediyorsa function calling'e, aksi halde structured output'a gider.
    /// </summary>
    /// <param name="model">Hedef model profili.</param>
    /// <param name="kind">Task bağlamı.</param>
    /// <param name="determinismRequired">
    /// Tekrarlanabilirlik/parse-hatası idempotent yeniden denemesi zorunluluğu
    /// (task sözleşmesi context_needs.determinism_required / idempotent_retry).
    /// </param>
    /// <param name="reasoningHelpsPlanning">
    /// Chain task'inde reasoning planlama kalitesini artırır mı (task sözleşmesi
    /// context_needs.reasoning_helps_planning; varsayılan true).
    /// </param>
    public static TopologyDecision Select(
        LmStudioModelInfo model,
        TaskKind kind,
        bool determinismRequired = false,
        bool? reasoningHelpsPlanning = null)
    {
        // Determinism zorunluluğu task türünden ve kapasiteden önce gelir: her
        // modelde Text.
        if (determinismRequired)
        {
            // This ignores kind entirely. Even a Chain task on a reasoning-capable model gets Text
            // with "off". A model that is not reasoning-capable gets null here.
            return new TopologyDecision(DeliveryTopology.Text, ReasoningOff(model));
        }

        // reasoningHelpsPlanning null counts as true; only an explicit false turns function
        // calling off. The guarded Chain arm must stay above the plain Chain arm, or it would
        // never match. FunctionCalling is only chosen for a reasoning-capable model, so its
        // reasoning is always "on". Any other kind, including kinds added to TaskKind later, falls
        // to StructuredOutput.
        return kind switch
        {
            // Planlayıcı/atama: tek structured JSON nesnesi.
            TaskKind.Dispatcher or TaskKind.Write
                => new TopologyDecision(DeliveryTopology.StructuredOutput, ReasoningOff(model)),

            // Function calling yalnız "chain" + reasoning-capable modelde ve
            // reasoning planlamaya yardım ediyorsa; aksi halde structured output.
            TaskKind.Chain when model.IsReasoningCapable && reasoningHelpsPlanning != false
                => new TopologyDecision(DeliveryTopology.FunctionCalling, ReasoningOn(model)),
            TaskKind.Chain
                => new TopologyDecision(DeliveryTopology.StructuredOutput, ReasoningOff(model)),

            _ => new TopologyDecision(DeliveryTopology.StructuredOutput, ReasoningOff(model)),
        };
    }

    /// <summary>
    /// "off" talimatı — yalnız reasoning-capable modele; değilse talimat
    /// gönderilmez (<see langword="null"/>, model varsayılanı geçer).
    /// </summary>
    private static string? ReasoningOff(LmStudioModelInfo model)
        => model.IsReasoningCapable ? "off" : null;

    /// <summary>"on" talimatı — yalnız reasoning-capable modele (bkz. ReasoningOff).</summary>
    private static string? ReasoningOn(LmStudioModelInfo model)
        => model.IsReasoningCapable ? "on" : null;
}
