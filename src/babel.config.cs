namespace AiTools.LmStudio;

public enum TaskKind
{
    Dispatcher,
    Chain,
    Write
}

public enum DeliveryTopology
{
    Text,
    FunctionCalling,
    StructuredOutput
}
