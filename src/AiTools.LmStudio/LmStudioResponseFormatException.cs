using System.Text.Json;

namespace AiTools.LmStudio;

/// <summary>
/// LM Studio response_format sozlesme ihlalini belirten JSON hatasi.
/// </summary>
public sealed class LmStudioResponseFormatException : JsonException
{
    /// <summary>
    /// Line and byte position stay null; only path locates the violation.
    /// </summary>
    public LmStudioResponseFormatException(string message, string? path)
        : base(message, path, lineNumber: null, bytePositionInLine: null)
    {
    }
}
