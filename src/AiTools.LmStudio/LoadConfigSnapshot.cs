namespace AiTools.LmStudio;

/// <summary>
/// LM Studio yukleme config'inin kanit anligi.
/// <para><see cref="Unresolved"/> hicbir alani doldurulmamis anlik uretir;
/// <see cref="Summary"/> durumun tek satirlik ozetidir, <see cref="Warnings"/> kanittan turetilen uyarilardir.</para>
/// </summary>
/// <param name="State">Kanitin niteligi.</param>
/// <param name="Source">Config'in okundugu kaynak.</param>
/// <param name="KCacheQuantization">K cache quantization tipi ("f16"/"q8_0"/"q4_0"...).</param>
/// <param name="VCacheQuantization">V cache quantization tipi -- K/V ASIMETRIK olabilir.</param>
/// <param name="Seed">Yuklemede sabitlenmis seed.</param>
/// <param name="OffloadRatio">GPU offload orani (0..1).</param>
/// <param name="ContextLength">Baglam uzunlugu.</param>
/// <param name="ParallelSessions">Paralel oturum sayisi.</param>
/// <param name="ContentHash">Bu degerlerin icerik kimligi.</param>
/// <param name="EvalBatchSize">Eval batch boyutu.</param>
/// <param name="Prediction">Tahmin config'inin anligi.</param>
/// <param name="Notes">Config aranirken dusulen bulgular (GGUF yok / sinanamadi).</param>
public sealed record LoadConfigSnapshot(
    LoadConfigState State,
    string? Source,
    string? KCacheQuantization,
    string? VCacheQuantization,
    long? Seed,
    double? OffloadRatio,
    long? ContextLength,
    long? ParallelSessions,
    string? ContentHash = null,
    long? EvalBatchSize = null,
    PredictionConfigSnapshot? Prediction = null,
    IReadOnlyList<LoadConfigNote>? Notes = null)
{
    /// <summary>Hicbir kayit yolu bulunmadiysa KANIT YOK anligi (alanlar hep bos).</summary>
    public static LoadConfigSnapshot Unresolved(LoadConfigState state, string? source = null) =>
        new(state, source, null, null, null, null, null, null, null, null, null);

    /// <summary>Tek satir derlenmis durum (rapor/uyari gosterimi).</summary>
    public string Summary => State switch
    {
        LoadConfigState.Resolved => "kayitli config okundu",
        LoadConfigState.Missing => "kayitli config YOK (LM Studio varsayilanlari)",
        LoadConfigState.Ambiguous => "BELIRSIZ -- birden fazla config anahtara uyuyor",
        _ => "OKUNAMADI",
    };

    /// <summary>Kanittan DOGRUDAN turetilen uyarilar; her okumada yeniden hesaplanir, tutulmaz.</summary>
    public IReadOnlyList<string> Warnings
    {
        // The warning order is fixed: state, KV quantization, seed, offload. Tests assert this
        // order.
        get
        {
            var w = new List<string>();
            // Unreadable adds no state warning; only Missing and Ambiguous do.
            if (State is LoadConfigState.Missing or LoadConfigState.Ambiguous)
            {
                // Summary is embedded, so the Ambiguous warning contains the Summary text.
                w.Add($"kayitli yukleme config'i {Summary} -- bu kosumun gizli ayarlari BILINMIYOR; 'varsayilan' varsayma");
            }
            // Either side alone triggers the warning. The "-" placeholder stands for an unset
            // side.
            if (IsQuantized(KCacheQuantization) || IsQuantized(VCacheQuantization))
            {
                w.Add(
                    $"KV cache quantization ACIK (K={KCacheQuantization ?? "-"}, V={VCacheQuantization ?? "-"}). " +
                    "LM Studio bunu deneysel isaretler; bazi mimarilerde (orn. linear-attention) model HIC yuklenmez, " +
                    "digerlerinde cikti degisebilir. Karsilastirma icin F16 tercih edilir");
            }
            // Any pinned seed warns, including 0.
            if (Seed is { } s)
            {
                w.Add($"seed PINLI ({s}) -- determinizm modelin degil ayarin sonucu olabilir; " +
                    "temp0-determinism kontrolu bu kosumda zayif kanit");
            }
            // Absent, or exactly 1.0, means no warning. The "0.##" format prints 0.5 as "0.5".
            if (OffloadRatio is { } r && r < 1.0)
            {
                w.Add($"GPU offload KISMI ({r:0.##}) -- agirliklar degismez ama kosum yavaslar; " +
                    "sure zaten karsilastirmaya girmez, yine de kayda gecer");
            }
            return w;
        }
    }

    /// <summary>
    /// Any non-empty value other than "f16" (case-insensitive) counts as quantized. Null and empty
    /// do not.
    /// </summary>
    private static bool IsQuantized(string? v) =>
        v is { Length: > 0 } && !v.Equals("f16", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Tahmin config'inin kanit anligi.</summary>
/// <param name="ContextOverflowPolicy">"llm.prediction.contextOverflowPolicy".</param>
/// <param name="Temperature">"llm.prediction.temperature".</param>
/// <param name="TopK">"llm.prediction.topKSampling".</param>
/// <param name="TopP">"llm.prediction.topPSampling".</param>
/// <param name="MinP">"llm.prediction.minPSampling".</param>
/// <param name="RepeatPenalty">"llm.prediction.repeatPenalty".</param>
/// <param name="ReasoningBudgetTokens">"llm.prediction.reasoning.budgetTokens".</param>
/// <param name="Other"><see cref="TypedKeys"/> disindaki anahtarlar ve deger metinleri.</param>
public sealed record PredictionConfigSnapshot(
    string? ContextOverflowPolicy,
    double? Temperature,
    long? TopK,
    double? TopP,
    double? MinP,
    double? RepeatPenalty,
    long? ReasoningBudgetTokens,
    IReadOnlyDictionary<string, string> Other)
{
    /// <summary><see cref="Other"/> degerleri icin azami karakter sayisi.</summary>
    public const int OtherValueMaxChars = 200;

    /// <summary>Tipli alanlara karsilik gelen anahtarlar (<see cref="Other"/> bunlari ICERMEZ).</summary>
    public static readonly IReadOnlySet<string> TypedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "llm.prediction.contextOverflowPolicy",
        "llm.prediction.temperature",
        "llm.prediction.topKSampling",
        "llm.prediction.topPSampling",
        "llm.prediction.minPSampling",
        "llm.prediction.repeatPenalty",
        "llm.prediction.reasoning.budgetTokens",
    };

    /// <summary>Hicbir anahtari okunmamis bos anlik.</summary>
    public static PredictionConfigSnapshot Empty { get; } =
        new(null, null, null, null, null, null, null, new Dictionary<string, string>());
}
