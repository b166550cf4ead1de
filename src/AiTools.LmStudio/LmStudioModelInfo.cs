/*
 * Immutable record describing one model's key, type, load state, capabilities and optional context
 * limit.
 */
namespace AiTools.LmStudio;

/// <summary>
/// Equality compares all seven members by value; null means no default or no limit.
/// </summary>
public sealed record LmStudioModelInfo(
    string Key,
    string Type,
    bool Loaded,
    bool IsReasoningCapable,
    string? ReasoningDefault,
    bool TrainedForToolUse,
    long? MaxContextLength);
