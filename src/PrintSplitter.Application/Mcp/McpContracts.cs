/*
 * Defines the coded failure used for local AI tool access (the status summary is in McpFacadeResults.cs).
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

/// <summary>A typed, stable failure that can be mapped to every interface without string matching.</summary>
public sealed class McpOperationException : Exception
{
    /// <summary>
    /// The caller-chosen code is kept apart from the message so that handlers can branch on it.
    /// </summary>
    public McpOperationException(string code, string message, Exception? inner = null) : base(message, inner) => Code = code;
    public string Code { get; }
}
