/*
 * Outcomes that LoadConfigProbe reports for a config lookup.
 */
namespace AiTools.LmStudio;

public enum LoadConfigState { Resolved, Missing, Unreadable, Ambiguous }
