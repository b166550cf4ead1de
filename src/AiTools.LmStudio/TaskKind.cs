/*
 * Lists three task kinds: Dispatcher, Chain and Write.
 */
namespace AiTools.LmStudio;

public enum TaskKind { Dispatcher, Chain, Write }
