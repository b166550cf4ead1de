/*
 * Tests for LoadConfigProbe, which finds a saved per-model config under a configs root and parses
 * its load and operation field lists into a LoadConfigSnapshot. The snapshot carries a state
 * (Resolved, Missing, Ambiguous or Unreadable), a summary, warnings and notes. Fixture files go
 * into temporary directories that are deleted in finally blocks, and one test points HOME at a
 * temp folder to reach the default root. The Parse tests cover both value shapes and show that
 * unchecked wrapped values count as unset.
 */
namespace AiTools.LmStudio.Tests;

public class LoadConfigProbeTests
{
    /// <summary>
    /// A field value is either bare or wrapped as checked/value. The K cache and seed are checked,
    /// so they count as set. topKSampling and toolCallStopStrings are unchecked, and the assertions
    /// show them treated as absent.
    /// </summary>
    private const string Config = """
        {"load":{"fields":[
          {"key":"llm.load.llama.kCacheQuantizationType","value":{"checked":true,"value":"q8_0"}},
          {"key":"llm.load.llama.vCacheQuantizationType","value":"f16"},
          {"key":"llm.load.seed","value":{"checked":true,"value":42}},
          {"key":"llm.load.llama.acceleration.offloadRatio","value":0.5},
          {"key":"llm.load.contextLength","value":8192},
          {"key":"llm.load.numParallelSessions","value":2},
          {"key":"llm.load.llama.evalBatchSize","value":512}]},
         "operation":{"fields":[
          {"key":"llm.prediction.temperature","value":0.7},
          {"key":"llm.prediction.topKSampling","value":{"checked":false,"value":40}},
          {"key":"llm.prediction.reasoning.budgetTokens","value":1024},
          {"key":"llm.prediction.stopStrings","value":["</s>"]},
          {"key":"llm.prediction.toolCallStopStrings","value":{"checked":false,"value":[]}}]}}
        """;

    [Fact]
    public void Locate_matches_key_checks_gguf_weights_and_notes()
    {
        // A fresh temp subdirectory keeps these files apart from other runs.
        var dir = Directory.CreateTempSubdirectory("lmstudio-probe").FullName;
        try
        {
            var root = Path.Combine(dir, "configs");
            var models = Path.Combine(dir, "models");
            // alpha is one flat file; beta has two quantization variant configs in a -GGUF folder,
            // but only the Q4_K_M weight file exists under models.
            Write(Path.Combine(root, "pub", "alpha.json"), Config);
            Write(Path.Combine(root, "pub", "beta-GGUF", "beta-Q4_K_M.gguf.json"), "{}");
            Write(Path.Combine(root, "pub", "beta-GGUF", "beta-Q8_0.gguf.json"), "{}");
            Write(Path.Combine(models, "pub", "beta-GGUF", "beta-Q4_K_M.gguf"), "");

            // Source is the path relative to the config root, with forward slashes.
            var alpha = LoadConfigProbe.Locate("pub/alpha", root, models);
            Assert.Equal(LoadConfigState.Resolved, alpha.State);
            Assert.Equal("pub/alpha.json", alpha.Source);
            Assert.Equal("q8_0", alpha.KCacheQuantization);
            Assert.Null(alpha.Notes);

            Assert.Equal(LoadConfigState.Missing, LoadConfigProbe.Locate("pub/gamma", root, models).State);
            // The publisher part must match too: the same name under another publisher is Missing.
            Assert.Equal(LoadConfigState.Missing, LoadConfigProbe.Locate("other/alpha", root, models).State);

            // With a models root, the variant whose gguf exists wins (Q4_K_M). The other variant
            // becomes a GgufMissing note, with its relative gguf path in Params.
            var beta = LoadConfigProbe.Locate("pub/beta", root, models);
            Assert.Equal(LoadConfigState.Resolved, beta.State);
            Assert.Equal("pub/beta-GGUF/beta-Q4_K_M.gguf.json", beta.Source);
            var missing = Assert.Single(beta.Notes!);
            Assert.Equal(LoadConfigNotes.GgufMissing, missing.Code);
            Assert.Equal("pub/beta-GGUF/beta-Q8_0.gguf", missing.Params["gguf"]);

            // With no models root the two variants can't be told apart: the state is Ambiguous,
            // Source mentions the Q8_0 config, and a GgufCheckSkipped note is added.
            var unchecked_ = LoadConfigProbe.Locate("pub/beta", root, modelsRoot: null);
            Assert.Equal(LoadConfigState.Ambiguous, unchecked_.State);
            Assert.Contains("beta-Q8_0.gguf.json", unchecked_.Source);
            var skipped = Assert.Single(unchecked_.Notes!);
            Assert.Equal(LoadConfigNotes.GgufCheckSkipped, skipped.Code);
            Assert.Contains("verilmedi", skipped.Text);

            // A suffix after @ picks the quantization variant, so this resolves without any gguf
            // check.
            Assert.Equal(LoadConfigState.Resolved, LoadConfigProbe.Locate("pub/beta@Q4_K_M", root, modelsRoot: null).State);
            // A config root that does not exist gives Unreadable, not Missing.
            Assert.Equal(LoadConfigState.Unreadable, LoadConfigProbe.Locate("pub/alpha", Path.Combine(dir, "yok")).State);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Locate_without_root_reads_the_default_root_under_home()
    {
        var home = Directory.CreateTempSubdirectory("lmstudio-home").FullName;
        // HOME is saved so that finally can restore it; the variable is process-wide.
        var saved = Environment.GetEnvironmentVariable("HOME");
        try
        {
            // The default root sits under HOME at
            // .lmstudio/.internal/user-concrete-model-default-config, as this path shows.
            Write(Path.Combine(home, ".lmstudio", ".internal", "user-concrete-model-default-config", "pub", "alpha.json"), Config);
            Environment.SetEnvironmentVariable("HOME", home);

            var snapshot = LoadConfigProbe.Locate("pub/alpha");

            Assert.Equal(LoadConfigState.Resolved, snapshot.State);
            Assert.Equal("pub/alpha.json", snapshot.Source);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", saved);
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public void Parse_reads_load_and_operation_fields()
    {
        // The second argument is only the label returned as Source.
        var snapshot = LoadConfigProbe.Parse(Config, "src.json");

        Assert.Equal(LoadConfigState.Resolved, snapshot.State);
        Assert.Equal("src.json", snapshot.Source);
        Assert.Equal(("q8_0", "f16"), (snapshot.KCacheQuantization, snapshot.VCacheQuantization));
        Assert.Equal(42, snapshot.Seed);
        Assert.Equal(0.5, snapshot.OffloadRatio);
        Assert.Equal(8192, snapshot.ContextLength);
        Assert.Equal(2, snapshot.ParallelSessions);
        Assert.Equal(512, snapshot.EvalBatchSize);
        // ContentHash is 64 lowercase hex digits. One appended space changes it, so it hashes the
        // text as given, not the parsed JSON.
        Assert.Matches("^[0-9a-f]{64}$", snapshot.ContentHash);
        Assert.NotEqual(snapshot.ContentHash, LoadConfigProbe.Parse(Config + " ").ContentHash);

        var prediction = snapshot.Prediction!;
        Assert.Equal(0.7, prediction.Temperature);
        // TopK is null even though 40 is present, because the wrapper is unchecked.
        Assert.Null(prediction.TopK);
        Assert.Equal(1024, prediction.ReasoningBudgetTokens);
        // Prediction fields without their own property land in Other as raw JSON text. Fields that
        // have a property, like temperature, are not repeated there, and unchecked fields are left
        // out.
        Assert.Equal("""["</s>"]""", Assert.Single(prediction.Other, kv => kv.Key == "llm.prediction.stopStrings").Value);
        Assert.DoesNotContain("llm.prediction.toolCallStopStrings", prediction.Other.Keys);
        Assert.DoesNotContain("llm.prediction.temperature", prediction.Other.Keys);
    }

    [Fact]
    public void Summary_and_warnings_follow_the_evidence()
    {
        var snapshot = LoadConfigProbe.Parse(Config);
        Assert.Equal("kayitli config okundu", snapshot.Summary);
        // Warnings come in this order for this config: K q8_0 with V f16, seed 42 checked, and
        // offload ratio 0.5.
        Assert.Collection(snapshot.Warnings,
            w => Assert.Contains("KV cache quantization ACIK (K=q8_0, V=f16)", w),
            w => Assert.Contains("seed PINLI (42)", w),
            w => Assert.Contains("GPU offload KISMI (0.5)", w));

        // A K cache of f16 alone raises no warning.
        Assert.Empty(LoadConfigProbe.Parse("""{"load":{"fields":[{"key":"llm.load.llama.kCacheQuantizationType","value":"f16"}]}}""").Warnings);

        // Unresolved builds a snapshot from a state alone. Missing and Ambiguous each get exactly
        // one warning, and Ambiguous's warning repeats its summary.
        var missing = LoadConfigSnapshot.Unresolved(LoadConfigState.Missing);
        Assert.Equal("kayitli config YOK (LM Studio varsayilanlari)", missing.Summary);
        Assert.Contains("BILINMIYOR", Assert.Single(missing.Warnings));
        var ambiguous = LoadConfigSnapshot.Unresolved(LoadConfigState.Ambiguous);
        Assert.Equal("BELIRSIZ -- birden fazla config anahtara uyuyor", ambiguous.Summary);
        Assert.Contains(ambiguous.Summary, Assert.Single(ambiguous.Warnings));

        // Malformed JSON gives Unreadable with an empty warning list.
        var unreadable = LoadConfigProbe.Parse("{ bozuk");
        Assert.Equal(LoadConfigState.Unreadable, unreadable.State);
        Assert.Equal("OKUNAMADI", unreadable.Summary);
        Assert.Empty(unreadable.Warnings);
    }

    private static void Write(string path, string text)
    {
        // Creates the parent folders first so that the file write has a directory to go into.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
